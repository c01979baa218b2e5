/*
 * Registers the launcher in the per-user Windows uninstall list and removes what it installed. Run
 * deletes only the files LocalState lists, then the shortcuts that point to this launcher, the
 * registry entry, the state folder, the launcher itself, and the game folder if it is left empty.
 * Each step goes through Try, so a failure is logged and the remaining steps still run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Homesickness.Launcher.Patching;
using Microsoft.Win32;

namespace Homesickness.Launcher {
    // Запись в «Приложения и возможности» и удаление того, что положил лаунчер.
    internal static class Uninstaller {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Homesickness";

        public static void Register(string gameDir, long totalSize) {
            try {
                var exe = AppInfo.ExePath;
                // The key sits under the current user, so writing and removing it needs no
                // administrator rights.
                using (var key = Registry.CurrentUser.CreateSubKey(Key)) {
                    key.SetValue("DisplayName", AppInfo.Title);
                    key.SetValue("DisplayVersion", AppInfo.Version);
                    key.SetValue("Publisher", AppInfo.Title);
                    key.SetValue("InstallLocation", gameDir);
                    key.SetValue("DisplayIcon", exe);
                    key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    key.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                    // Windows reads EstimatedSize in kilobytes: 2 147 483 648 bytes gives 2 097
                    // 152.
                    key.SetValue("EstimatedSize", (int)(totalSize / 1024), RegistryValueKind.DWord);
                    // These hide the Modify and Repair buttons, leaving only Uninstall.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            } catch (Exception ex) {
                Log.Error("Не удалось записать сведения для удаления", ex);
            }
        }

        public static void Run(string gameDir, bool interactive, bool reopen) {
            // In interactive mode, any answer but Yes cancels and nothing is deleted.
            if (interactive && MessageBox.Show("Удалить Homesickness?\n\nБудут удалены файлы игры, настройки и лаунчер из папки\n" + gameDir + "\n\nФайлы, которые лаунчер не загружал, останутся.",
                    AppInfo.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                if (reopen) {
                    Try("Лаунчер не запущен повторно", () => {
                        Program.ReleaseSingleInstance();
                        Process.Start(new ProcessStartInfo(AppInfo.ExePath) { UseShellExecute = false, WorkingDirectory = gameDir });
                    });
                }
                return;
            }

            Log.Info("Удаление из " + gameDir);
            var exe = AppInfo.ExePath;
            var stateDir = Path.Combine(gameDir, AppInfo.StateDirName);
            // LocalState is built from the state folder, which is deleted further down, so this
            // list must be taken first. Files that are not on it are left alone.
            foreach (var rel in new LocalState(stateDir).KnownPaths()) {
                Try("Не удалён " + rel, () => {
                    var path = Manifest.Resolve(gameDir, rel);
                    if (File.Exists(path)) {
                        File.Delete(path);
                    }
                    // This also runs when the file was already gone, so empty folders left behind
                    // are still pruned.
                    RemoveEmptyParents(gameDir, path);
                });
            }

            RemoveShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe);
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // An empty Programs path skips the Start menu step.
            if (programs.Length > 0) {
                var menu = Path.Combine(programs, "Homesickness");
                RemoveShortcut(menu, exe);
                Try("Не удалена папка " + menu, () => RemoveIfEmpty(menu));
            }
            // With false, DeleteSubKeyTree does not throw when the key is missing.
            Try("Не удалены сведения для удаления", () => Registry.CurrentUser.DeleteSubKeyTree(Key, false));

            Try("Не удалена папка " + stateDir, () => {
                if (Directory.Exists(stateDir)) {
                    Directory.Delete(stateDir, true);
                }
            });
            // A failure here is remembered rather than logged, and it is handled below.
            var exeLeft = false;
            try {
                File.Delete(exe);
            } catch {
                exeLeft = true;
            }
            // The game folder is removed only if it is empty, so any file the launcher did not
            // install keeps it in place.
            Try("Не удалена папка " + gameDir, () => RemoveIfEmpty(gameDir));

            if (interactive) {
                MessageBox.Show("Homesickness удалён.", AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Запущенный exe Windows не удаляет: его и пустую папку игры убирает cmd после выхода лаунчера.
            if (exeLeft) {
                // cmd waits about three seconds for this process to exit, deletes the exe, then
                // runs rmdir, which removes the game folder only if it is empty.
                Try("Не удалён " + exe, () => Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c timeout /t 3 /nobreak >nul & del /f /q \"" + exe + "\" & rmdir \"" + gameDir + "\"") {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath()
                }));
            }
        }

        private static void RemoveShortcut(string dir, string exe) {
            var lnk = Path.Combine(dir, "Homesickness.lnk");
            Try("Не удалён ярлык " + lnk, () => {
                var target = Shortcuts.Target(lnk);
                // Paths are compared in full form, ignoring case; a shortcut with no readable
                // target, or one pointing elsewhere, is kept.
                if (target != null && string.Equals(Path.GetFullPath(target), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) {
                    File.Delete(lnk);
                }
            });
        }

        private static void RemoveEmptyParents(string gameDir, string path) {
            var root = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar);
            var dir = Path.GetDirectoryName(path);
            // Climbs from the file's folder toward the game folder, stops at the first folder that
            // is not empty, and never removes the game folder itself: for
            // C:\Games\H\data\maps\a.dat it tries maps, then data, and stops at C:\Games\H.
            while (dir.Length > root.Length && dir.StartsWith(root, StringComparison.OrdinalIgnoreCase) && RemoveIfEmpty(dir)) {
                dir = Path.GetDirectoryName(dir);
            }
        }

        private static bool RemoveIfEmpty(string dir) {
            // Returns false when the folder is missing or has any entry; Directory.Delete without
            // recursion removes only an empty folder.
            if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) {
                return false;
            }
            Directory.Delete(dir);
            return true;
        }

        /// <summary>
        /// Logs a failure under the given label and swallows it, so the uninstall goes on.
        /// </summary>
        private static void Try(string what, Action action) {
            try {
                action();
            } catch (Exception ex) {
                Log.Error(what, ex);
            }
        }
    }
}
