/*
 * Makes sure the WebView2 runtime is present before the window needs it, and installs it silently
 * when it is missing. EnsureInstalled returns true once the runtime is found, either at once or
 * after the install; otherwise it shows a message with the download link and returns false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Homesickness.Launcher.Patching;
using Microsoft.Web.WebView2.Core;

namespace Homesickness.Launcher.Ui {
    // Окно лаунчера — страница в WebView2: без его среды выполнения лаунчер не откроется.
    internal static class WebView2Setup {
        public static bool EnsureInstalled() {
            if (IsInstalled()) {
                return true;
            }
            try {
                Log.Info("WebView2 не найден — устанавливаем");
                var setup = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
                // The installer is downloaded synchronously with a five-minute limit and replaces
                // any earlier copy in the temp folder. Download or install errors are only logged,
                // and the second check decides the result.
                File.WriteAllBytes(setup, Http.GetBytesAsync(AppInfo.Links["webview2"], TimeSpan.FromMinutes(5), CancellationToken.None).GetAwaiter().GetResult());
                using (var process = Process.Start(setup, "/silent /install")) {
                    process.WaitForExit();
                }
            } catch (Exception ex) {
                Log.Error("WebView2 не установлен", ex);
            }
            if (IsInstalled()) {
                return true;
            }
            MessageBox.Show("Для работы лаунчера нужен Microsoft Edge WebView2 Runtime. Установите его по ссылке и запустите лаунчер снова:\n\n" + AppInfo.Links["webview2"], "Homesickness", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        private static bool IsInstalled() {
            try {
                // An empty version string, or any exception, counts as not installed.
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            } catch (Exception) {
                return false;
            }
        }
    }
}
