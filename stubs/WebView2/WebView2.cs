// Заглушка пакета Microsoft.Web.WebView2 (элемент WinForms и Core) для сборки вне Windows, где его
// среда выполнения (браузер Windows) не запускается. Только то, что вызывает лаунчер, с теми же
// пространствами имён и сигнатурами. Ничего не рисует: каждая строка из stdin приходит в
// WebMessageReceived как сообщение страницы, каждый PostWebMessageAsJson печатает JSON строкой в stdout.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    public sealed class CoreWebView2Environment {
        /// <summary>
        /// This stub returns a fixed version string even with no runtime present, unlike the real
        /// call, which fails without one, so WebView2Setup always sees the runtime as installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) {
            return "0.0.0.0 (заглушка)";
        }

        public static void SetLoaderDllFolderPath(string folderPath) {
        }

        /// <summary>
        /// Both folder arguments are ignored here.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) {
            _message = message;
        }

        public string TryGetWebMessageAsString() {
            return _message;
        }
    }

    public sealed class CoreWebView2 {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The HTML is ignored here, unlike the real control, which loads it.
        /// </summary>
        public void NavigateToString(string htmlContent) {
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            lock (Console.Out) {
                Console.Out.WriteLine(webMessageAsJson);
                Console.Out.Flush();
            }
        }

        internal void Deliver(string message) {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2();
                new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stdin" }.Start();
            }
            return Task.CompletedTask;
        }

        private void ReadInput() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                var message = line;
                try {
                    BeginInvoke(new Action(() => CoreWebView2.Deliver(message)));
                } catch (InvalidOperationException) {
                    return; // окно уже закрыто
                }
            }
        }
    }
}
