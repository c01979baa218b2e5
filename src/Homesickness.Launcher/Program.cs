/*
 * Starts the launcher: narrows DLL search, refuses Windows before 10, and in install mode, when
 * the exe's folder holds neither the game executable nor a launcher subfolder, copies itself to a
 * per-user setup folder and restarts from there. Embedded assemblies are served from manifest
 * resources through an AssemblyResolve handler attached before Run. Run sets up logging and crash
 * handling, keeps one instance per session with a named mutex, handles uninstall, extracts the
 * WebView2 loader, checks the runtime, then runs the main form with its controller and releases
 * the mutex when the form closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Homesickness.Launcher.Ui;
using Microsoft.Web.WebView2.Core;

namespace Homesickness.Launcher {
    internal sealed class LaunchOptions {
        public string GameDir;
        public bool InstallMode;
        public bool JustUpdated;
        public bool NoSelfUpdate;
        public bool DevTools;
    }

    internal static class Program {
        private const string MutexName = @"Local\Homesickness.Launcher";
        private static Mutex _instance;

        // В GUI-процессе не должно быть каталога поиска из CWD/PATH — иначе WebView может подхватить чужой WebView2Loader.dll
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);

        private static string SetupDir {
            get {
                return Path.Combine(AppInfo.LocalDataDir, "setup");
            }
        }

        [STAThread]
        private static void Main(string[] args) {
            try {
                SetDefaultDllDirectories(0x00000400 | 0x00000800); // USER_DIRS | SYSTEM32
                // An empty string removes the current directory from the DLL search order; both
                // calls are skipped if kernel32 lacks the entry points.
                SetDllDirectory("");
            } catch (EntryPointNotFoundException) {
            }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major < 10) {
                MessageBox.Show("Лаунчеру нужна Windows 10 или новее.", "Homesickness", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // If this process already is the setup copy, or copying fails, startup continues in
            // place.
            if (IsInstallMode(AppInfo.ExeDir) && RelaunchFromSetupDir(args)) {
                return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
            Run(args);
        }

        private static bool IsInstallMode(string dir) {
            return !File.Exists(Path.Combine(dir, "Neuz.exe")) && !Directory.Exists(Path.Combine(dir, "launcher"));
        }

        private static bool RelaunchFromSetupDir(string[] args) {
            // Returning false here stops the setup copy from relaunching itself again and again.
            if (SamePath(AppInfo.ExeDir, SetupDir)) {
                return false;
            }
            try {
                Directory.CreateDirectory(SetupDir);
                var target = Path.Combine(SetupDir, "Homesickness.exe");
                File.WriteAllBytes(target, File.ReadAllBytes(AppInfo.ExePath));
                Process.Start(new ProcessStartInfo(target, string.Join(" ", args.Select(Quote))) { UseShellExecute = false, WorkingDirectory = SetupDir });
                return true;
            } catch {
                return false;
            }
        }

        private static string Quote(string arg) {
            // Leaves non-empty arguments without spaces, tabs or quotes untouched; others are
            // wrapped in quotes with inner quotes escaped, so a b becomes "a b".
            return arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        private static bool SamePath(string a, string b) {
            // Compares full paths case-insensitively and ignores trailing backslashes, so C:\Dir\
            // and c:\dir match.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // JIT не должен подгружать вшитые сборки раньше, чем установлен их резолвер.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] args) {
            var installMode = IsInstallMode(AppInfo.ExeDir);
            var opts = new LaunchOptions {
                GameDir = AppInfo.ExeDir,
                JustUpdated = args.Contains("--updated"),
                NoSelfUpdate = args.Contains("--no-self-update"),
                DevTools = args.Contains("--devtools"),
                InstallMode = installMode
            };

            Log.Init(installMode ? Path.Combine(AppInfo.LocalDataDir, "logs") : Path.Combine(opts.GameDir, "launcher"));
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crash(e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These flags allow up to 15 seconds for another process to free the mutex; a normal
            // start tests once without waiting.
            var timeout = opts.JustUpdated || args.Contains("--installed") || args.Contains("--elevated") || args.Contains("--uninstall") ? TimeSpan.FromSeconds(15) : TimeSpan.Zero;
            _instance = new Mutex(false, MutexName);
            bool first;
            try {
                first = _instance.WaitOne(timeout);
            } catch (AbandonedMutexException) {
                first = true;
            }
            if (!first && args.Contains("--uninstall")) {
                MessageBox.Show("Сначала закройте лаунчер Homesickness, затем повторите удаление.", "Homesickness", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!first) {
                Log.Info("Лаунчер уже открыт — показываем существующее окно");
                MainForm.ActivateExisting();
                return;
            }
            if (args.Contains("--uninstall")) {
                if (opts.InstallMode) {
                    MessageBox.Show("Игра в этой папке не установлена.", "Homesickness");
                } else {
                    Uninstaller.Run(opts.GameDir, !args.Contains("--quiet"), args.Contains("--reopen"));
                }
                ReleaseSingleInstance();
                return;
            }
            if (!opts.InstallMode) {
                AppInfo.LoadOverrides(opts.GameDir);
                try {
                    // Once the game is installed, a leftover setup copy is removed unless this
                    // process runs from it; failures are ignored.
                    if (Directory.Exists(SetupDir) && !SamePath(AppInfo.ExeDir, SetupDir)) {
                        Directory.Delete(SetupDir, true);
                    }
                } catch {
                }
            }
            var patchIndex = Array.IndexOf(args, "--patch-url");
            // --patch-url takes the next argument as its value; the flag with nothing after it is
            // ignored.
            if (patchIndex >= 0 && patchIndex + 1 < args.Length) {
                AppInfo.OverridePatchUrl(args[patchIndex + 1]);
            }

            // Runs before WebView2Setup and MainForm, so the loader folder is already set when
            // they use WebView2.
            PrepareWebView2Loader();
            if (!WebView2Setup.EnsureInstalled()) {
                ReleaseSingleInstance();
                return;
            }

            var form = new MainForm(opts.DevTools);
            var controller = new Controller(form, opts);
            Application.Run(form);
            GC.KeepAlive(controller);
            ReleaseSingleInstance();
        }

        public static void ReleaseSingleInstance() {
            try {
                // ReleaseMutex throws when the calling thread does not own the mutex; that is
                // swallowed, and the handle is still disposed and cleared, so later calls do
                // nothing.
                _instance?.ReleaseMutex();
            } catch {
            }
            _instance?.Dispose();
            _instance = null;
        }

        // ——— Вшитые сборки (csc не умеет паковать сборки прямо в PE) ———
        private static byte[] Resource(string name) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (stream == null) {
                    return null;
                }
                using (var ms = new MemoryStream()) {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static Assembly ResolveEmbedded(object sender, ResolveEventArgs e) {
            // Maps a requested assembly to a resource named lib/<name>.dll; returning null leaves
            // resolution to fail as it normally would.
            var dll = Resource("lib/" + new AssemblyName(e.Name).Name + ".dll");
            return dll == null ? null : Assembly.Load(dll);
        }

        // WebView2Loader.dll распаковывается в LocalAppData; loader не грузится из рабочей папки игры.
        private static void PrepareWebView2Loader() {
            try {
                var dll = Resource("lib/WebView2Loader.dll");
                if (dll == null) {
                    return;
                }
                string digest;
                using (var sha = SHA256.Create()) {
                    // The first 16 hex characters of the SHA-256 name a per-content folder, so a
                    // changed loader lands in a new folder.
                    digest = BitConverter.ToString(sha.ComputeHash(dll)).Replace("-", "").Substring(0, 16);
                }
                var dir = Path.Combine(AppInfo.LocalDataDir, "runtime", digest);
                var target = Path.Combine(dir, "WebView2Loader.dll");
                // Rewrites only when missing or different; the bytes go to a unique temp name
                // first and are then moved, so the target name never holds a partly written file.
                if (!File.Exists(target) || !File.ReadAllBytes(target).SequenceEqual(dll)) {
                    Directory.CreateDirectory(dir);
                    var temp = target + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(temp, dll);
                    if (File.Exists(target)) {
                        File.Delete(target);
                    }
                    File.Move(temp, target);
                }
                SetLoaderFolder(dir);
            } catch (Exception ex) {
                Log.Error("Не удалось подготовить WebView2Loader.dll", ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetLoaderFolder(string dir) {
            CoreWebView2Environment.SetLoaderDllFolderPath(dir);
        }

        private static void Crash(Exception ex) {
            Log.Error("Необработанная ошибка", ex);
            // Logs, shows the message and log path, then ends the process with exit code 1.
            MessageBox.Show("Лаунчер столкнулся с ошибкой и будет закрыт.\n\n" + (ex != null ? ex.Message : null) + "\n\nЖурнал: " + Log.FilePath, "Homesickness", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.Exit(1);
        }
    }
}
