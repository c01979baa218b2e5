/*
 * Hosts the launcher's whole interface as one embedded HTML page in a borderless WebView2 window
 * and carries messages both ways. Strings the page posts are raised through MessageReceived. Post
 * wraps a type and data as JSON and sends them to the page only after PageReady, and always
 * through OnUi on the window's thread. Static helpers bring an already open launcher window
 * forward and open links in the default handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Homesickness.Launcher.Ui {
    // Окно без рамки с одной страницей в WebView2: заголовок, кнопки и всё остальное рисует страница.
    internal sealed class MainForm : Form {
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;
        private const int SW_RESTORE = 9;

        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        private readonly bool _devTools;
        private volatile bool _pageReady;
        private volatile bool _closed;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string title);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public event Action<string> MessageReceived;

        public MainForm(bool devTools) {
            _devTools = devTools;
            Text = AppInfo.Title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 620);
            Controls.Add(_web);
            // Setup starts when the form loads and runs asynchronously; CoreWebView2 stays null
            // until it completes.
            Load += async (s, e) => await InitWebViewAsync();
            FormClosed += (s, e) => _closed = true;
        }

        private async Task InitWebViewAsync() {
            // Browser data is kept under the launcher's local data folder rather than in the
            // default location.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppInfo.LocalDataDir, "WebView2"));
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.Settings.AreDevToolsEnabled = _devTools;
            // Settings and the handler are touched only after EnsureCoreWebView2Async completes,
            // because CoreWebView2 does not exist before that.
            _web.CoreWebView2.WebMessageReceived += (s, e) => MessageReceived?.Invoke(e.TryGetWebMessageAsString());
            // The page comes from the embedded resource named index.html, not from disk or the
            // network.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html"))
            using (var reader = new StreamReader(stream)) {
                _web.CoreWebView2.NavigateToString(reader.ReadToEnd());
            }
        }

        // До «ready» страница ещё не слушает: сообщения отбрасываются, по «ready» контроллер шлёт всё заново.
        public void PageReady() {
            _pageReady = true;
        }

        public void Post(string type, object data) {
            if (!_pageReady) {
                return;
            }
            var json = Json.Stringify(new Dictionary<string, object> { { "type", type }, { "data", data } });
            // The JSON is built on the calling thread; only the post itself is queued to the UI
            // thread.
            OnUi(() => _web.CoreWebView2.PostWebMessageAsJson(json));
        }

        public void OnUi(Action action) {
            // Calls made after the window has closed are dropped silently.
            if (_closed || IsDisposed) {
                return;
            }
            try {
                BeginInvoke(action); // всегда в очередь: сообщения странице уходят в том порядке, в каком их отправили
            } catch (InvalidOperationException) {
                // окно закрылось между проверкой и вызовом
            }
        }

        /// <summary>
        /// Releasing the mouse capture and sending a left-button press on the caption hands the
        /// drag to the Windows move loop, so the borderless window moves as if dragged by its title
        /// bar.
        /// </summary>
        public void BeginDrag() {
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        public void RestoreAndFocus() {
            // Show covers a hidden window, and a minimized one is restored before Activate so
            // focus lands on a visible window.
            Show();
            if (WindowState == FormWindowState.Minimized) {
                WindowState = FormWindowState.Normal;
            }
            Activate();
        }

        public static void ActivateExisting() {
            // Looks up a top-level window whose title equals the launcher title, so it works
            // without a MainForm in this process.
            var window = FindWindow(null, AppInfo.Title);
            if (window != IntPtr.Zero) {
                ShowWindow(window, SW_RESTORE);
                SetForegroundWindow(window);
            }
        }

        public static void OpenExternal(string url) {
            try {
                // The URL is handed to the shell, which opens it with its default handler;
                // failures are logged, not thrown.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            } catch (Exception ex) {
                Log.Error("Не удалось открыть ссылку " + url, ex);
            }
        }
    }
}
