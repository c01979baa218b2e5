/*
 * Creates and reads Windows .lnk shortcuts through the WScript.Shell COM object, late-bound by
 * ProgID and reflection. Create writes a desktop shortcut, a Start Menu shortcut or both, pointing
 * at the given executable; Target reads a shortcut's target path back. COM objects obtained are
 * released in finally blocks, and errors end as log entries or null instead of exceptions.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Homesickness.Launcher {
    internal static class Shortcuts {
        public static void Create(string exePath, bool desktop, bool startMenu) {
            try {
                // Catches what escapes Make, such as a missing WScript.Shell, and logs it instead
                // of throwing.
                CreateUnsafe(exePath, desktop, startMenu);
            } catch (Exception ex) {
                Log.Error("Ярлыки не созданы", ex);
            }
        }

        private static void CreateUnsafe(string exePath, bool desktop, bool startMenu) {
            if (desktop) {
                Make(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Homesickness.lnk"), exePath);
            }
            if (startMenu) {
                // The Start Menu shortcut sits in its own subfolder under the user's Programs
                // folder, created when missing.
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Homesickness");
                System.IO.Directory.CreateDirectory(dir);
                Make(System.IO.Path.Combine(dir, "Homesickness.lnk"), exePath);
            }
        }

        /// <summary>
        /// Returns null for a missing file, an unavailable COM class or any error while reading, so
        /// callers only learn that the target is unknown.
        /// </summary>
        public static string Target(string lnk) {
            if (!System.IO.File.Exists(lnk)) {
                return null;
            }
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) {
                return null;
            }
            object shell;
            try {
                shell = Activator.CreateInstance(type);
            } catch {
                return null;
            }
            object sc = null;
            try {
                sc = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string;
            } catch {
                return null;
            } finally {
                // sc stays null when CreateShortcut fails, so only objects actually obtained are
                // released.
                if (sc != null) {
                    Marshal.ReleaseComObject(sc);
                }
                Marshal.ReleaseComObject(shell);
            }
        }

        private static void Make(string lnk, string target) {
            var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell недоступен");
            object shell = Activator.CreateInstance(type);
            object sc = null;
            try {
                sc = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var scType = sc.GetType();
                scType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                scType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { System.IO.Path.GetDirectoryName(target) });
                // ",0" selects the first icon embedded in the target executable.
                scType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                scType.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Homesickness — FlyFF" });
                scType.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                Log.Info("Ярлык создан: " + lnk);
            } catch (Exception ex) {
                Log.Error("Ярлык не создан: " + lnk, ex);
            } finally {
                if (sc != null) {
                    Marshal.ReleaseComObject(sc);
                }
                Marshal.ReleaseComObject(shell);
            }
        }
    }
}
