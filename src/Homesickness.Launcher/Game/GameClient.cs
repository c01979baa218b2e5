using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Homesickness.Launcher.Game {
    internal sealed class GameClient {
        public string Exe = AppInfo.GameExe;   // относительно папки игры
        public string Args = AppInfo.GameArgs;
        private readonly string _gameDir;

        // Код выхода и сколько секунд игра проработала.
        public event Action<int, double> Exited;

        public GameClient(string gameDir) {
            _gameDir = gameDir;
        }

        private string ExePath {
            get {
                return Path.GetFullPath(Path.Combine(_gameDir, Exe));
            }
        }

        public bool IsInstalled {
            get {
                return File.Exists(ExePath);
            }
        }

        // Запущенные клиенты этой папки, в том числе открытые раньше или другим лаунчером.
        public int RunningCount() {
            var exe = ExePath;
            var count = 0;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) {
                using (p) {
                    try {
                        if (string.Equals(Path.GetFullPath(p.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase)) {
                            count++;
                        }
                    } catch {
                        count++; // путь не прочитать (например, игра запущена от администратора) — считаем своей
                    }
                }
            }
            return count;
        }

        // Через ShellExecute: клиенту может понадобиться повышение прав (окно UAC).
        public void Start() {
            var exe = ExePath;
            var p = new Process {
                StartInfo = new ProcessStartInfo(exe, Args) { UseShellExecute = true, WorkingDirectory = _gameDir },
                EnableRaisingEvents = true
            };
            var clock = Stopwatch.StartNew();
            p.Exited += (s, e) => {
                var seconds = clock.Elapsed.TotalSeconds;
                var code = p.ExitCode;
                p.Dispose();
                Log.Info(string.Format("Игра завершилась с кодом {0} через {1:0.0} с", code, seconds));
                Exited?.Invoke(code, seconds);
            };
            p.Start();
            Log.Info("Игра запущена: " + exe + (Args.Length > 0 ? " " + Args : ""));
        }

        // Отчёты о сбое (*.dmp в папке игры), записанные после since (UTC).
        public IEnumerable<string> DumpsSince(DateTime since) {
            return Directory.EnumerateFiles(_gameDir, "*.dmp").Where(f => File.GetLastWriteTimeUtc(f) >= since);
        }
    }
}
