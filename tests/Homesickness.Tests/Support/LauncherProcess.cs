/*
 * Runs the built launcher under mono in a given folder, copying the exe there first if it is
 * missing, with HOME pointed at a directory private to this instance. Every stdout line that
 * starts with "{" is parsed as JSON and queued, and Send writes one JSON message per line to
 * stdin. WaitFor takes the first matching message off that queue, blocking on the queue's monitor
 * until the output handler pulses it or the deadline passes. Because HOME is unique, WaitForExit
 * and Dispose find this launcher and any copies it started by scanning /proc environments for that
 * HOME entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Homesickness.Launcher;
using Homesickness.Launcher.Patching;

namespace Homesickness.Tests.Support {
    // Лаунчер как отдельный процесс mono с заглушкой WebView2: в stdin — сообщения страницы, из stdout — ответы.
    // HOME своя у каждого запуска: LocalAppData, реестр Mono и ярлыки не смешиваются.
    internal sealed class LauncherProcess : IDisposable {
        private readonly Process _process;
        /// <summary>
        /// Messages not yet taken by WaitFor. Also the lock and monitor object shared by the
        /// output-reader thread and waiting test code.
        /// </summary>
        private readonly List<Dictionary<string, object>> _posts = new List<Dictionary<string, object>>();
        public readonly string Dir;
        public readonly string Home;

        /// <summary>
        /// The launcher assembly built with the test project, located through the assembly that
        /// holds Manifest.
        /// </summary>
        public static string BuiltExe => typeof(Manifest).Assembly.Location;

        public LauncherProcess(string dir, string args = "", string home = null, IDictionary<string, string> env = null) {
            Dir = dir;
            Home = home ?? Temp.Dir();
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, "Homesickness.exe");
            // An exe already in dir is reused, not overwritten.
            if (!File.Exists(exe)) {
                File.Copy(BuiltExe, exe);
            }
            // args is appended raw after the exe name, so several flags go in one space-separated
            // string.
            var psi = new ProcessStartInfo("mono", "Homesickness.exe " + args) {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Set before the extra variables, so an env entry named HOME would replace it.
            psi.EnvironmentVariables["HOME"] = Home;
            foreach (var v in env ?? new Dictionary<string, string>()) {
                psi.EnvironmentVariables[v.Key] = v.Value;
            }
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) => {
                // Non-JSON lines and the null that ends the stream are ignored.
                if (e.Data != null && e.Data.StartsWith("{")) {
                    lock (_posts) {
                        _posts.Add(Json.ParseObject(e.Data));
                        // Wakes every WaitFor blocked in Monitor.Wait so it rescans the queue.
                        Monitor.PulseAll(_posts);
                    }
                }
            };
            _process.BeginOutputReadLine();
        }

        public void Send(string type, object data = null) {
            // Wire shape is {"type": ..., "data": ...}, with data null when the caller passes
            // none.
            _process.StandardInput.WriteLine(Json.Stringify(new Dictionary<string, object> { { "type", type }, { "data", data } }));
            // Flushing pushes the line to the child now instead of leaving it in the writer's
            // buffer.
            _process.StandardInput.Flush();
        }

        // Данные первого сообщения этого типа (после skip уже виденных), подходящего под условие.
        public Dictionary<string, object> WaitFor(string type, Func<Dictionary<string, object>, bool> match = null, int seconds = 60) {
            // The deadline is fixed once, so wakeups for non-matching messages don't extend the
            // total wait.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            lock (_posts) {
                while (true) {
                    // match sees only the data object. The earliest matching message wins, and the
                    // others stay queued for later calls, so the order in which messages arrived
                    // is not checked.
                    var found = _posts.FirstOrDefault(p => Json.Str(p, "type") == type && (match == null || match(Json.Obj(p, "data"))));
                    if (found != null) {
                        // Consuming the message keeps one message from satisfying two waits.
                        _posts.Remove(found);
                        return Json.Obj(found, "data") ?? new Dictionary<string, object>();
                    }
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) {
                        // Lists the messages still queued, to show what the launcher did send.
                        throw new TimeoutException("Нет сообщения " + type + "; пришли: " + string.Join(", ", _posts.Select(p => Json.Stringify(p))));
                    }
                    // Releases the lock while waiting, so the output handler can add messages.
                    // Returns on a pulse or when the remaining time runs out.
                    Monitor.Wait(_posts, left);
                }
            }
        }

        public Dictionary<string, object> WaitForPhase(string phase, int seconds = 60) {
            return WaitFor("status", d => Json.Str(d, "phase") == phase, seconds);
        }

        // Ждёт, пока не завершатся этот процесс и запущенные им копии лаунчера (общий stdout).
        public bool WaitForExit(int seconds = 30) {
            // Each step gets the full timeout, so seconds = 30 can mean up to 60 s in all.
            return _process.WaitForExit(seconds * 1000) && SpinWait.SpinUntil(() => !Running(), seconds * 1000);
        }

        private bool Running() {
            return Process.GetProcesses().Any(p => {
                try {
                    // Matches the exact NUL-terminated HOME entry, so a HOME that is a prefix of
                    // another does not match. A process whose environ can't be read counts as not
                    // running.
                    return p.ProcessName.StartsWith("mono") && File.ReadAllText("/proc/" + p.Id + "/environ").Contains("HOME=" + Home + "\0");
                } catch (Exception) {
                    return false;
                }
            });
        }

        public void Dispose() {
            // Kills any process with this HOME, mono or not, and does not wait for it to end.
            foreach (var p in Process.GetProcesses()) {
                try {
                    if (File.ReadAllText("/proc/" + p.Id + "/environ").Contains("HOME=" + Home + "\0")) {
                        p.Kill();
                    }
                } catch (Exception) {
                }
            }
        }
    }
}
