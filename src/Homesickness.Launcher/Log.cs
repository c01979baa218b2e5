/*
 * Appends timestamped, levelled lines to launcher.log and reads recent ones back as entries with
 * t, l and m keys. Init must run first: it picks the file, moves it to a single .1 copy once it
 * exceeds 1 MB, and on any failure leaves the path null, after which writes are dropped and Tail
 * returns nothing. Writes and tail reads take the same lock. Error logs network-type exceptions as
 * WARN with only their message, and others as ERROR with type and stack trace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Homesickness.Launcher {
    internal static class Log {
        private const long MaxSize = 1024L * 1024;
        private static readonly object Gate = new object();
        /// <summary>
        /// Matches the shape Write produces: date-time, level, padding, message. Lines that do not
        /// match are treated as continuations.
        /// </summary>
        private static readonly Regex Entry = new Regex(@"^(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d) (INFO|WARN|ERROR)\s+(.*)$", RegexOptions.CultureInvariant);
        private static string _file;

        public static string FilePath {
            get {
                return _file;
            }
        }

        public static void Init(string dir) {
            try {
                Directory.CreateDirectory(dir);
                _file = Path.Combine(dir, "launcher.log");
                // Size is checked only at start-up; any older .1 copy is deleted first because
                // File.Move will not overwrite an existing file.
                if (File.Exists(_file) && new FileInfo(_file).Length > MaxSize) {
                    var old = _file + ".1";
                    if (File.Exists(old)) {
                        File.Delete(old);
                    }
                    File.Move(_file, old);
                }
            } catch {
                _file = null;
            }
            Info(string.Format("--- Homesickness Launcher {0}, Windows {1}, {2}", AppInfo.Version, Environment.OSVersion.Version, Environment.Is64BitOperatingSystem ? "x64" : "x86"));
        }

        public static List<Dictionary<string, object>> Tail(int maxBytes = 256 * 1024, int maxEntries = 400) {
            var result = new List<Dictionary<string, object>>();
            if (_file == null || !File.Exists(_file)) {
                return result;
            }
            string text;
            lock (Gate) {
                using (var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                    var start = Math.Max(0L, stream.Length - maxBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    var buffer = new byte[stream.Length - start];
                    var offset = 0;
                    while (offset < buffer.Length) {
                        var read = stream.Read(buffer, offset, buffer.Length - offset);
                        if (read <= 0) {
                            break;
                        }
                        offset += read;
                    }
                    text = Encoding.UTF8.GetString(buffer, 0, offset);
                    // Reading from mid-file likely cuts the first line, so text up to the first
                    // newline is dropped; with no newline IndexOf gives -1, Math.Max yields 0 and
                    // the whole text is kept.
                    if (start > 0) {
                        text = text.Substring(Math.Max(0, text.IndexOf('\n') + 1));
                    }
                }
            }
            foreach (var raw in text.Split('\n')) {
                var line = raw.TrimEnd('\r');
                var m = Entry.Match(line);
                if (m.Success) {
                    result.Add(new Dictionary<string, object> {
                        { "t", m.Groups[1].Value },
                        { "l", m.Groups[2].Value },
                        { "m", m.Groups[3].Value }
                    });
                } else if (result.Count > 0 && line.Length > 0) {
                    var last = result[result.Count - 1];
                    last["m"] = last["m"] + "\n" + line;
                }
            }
            // Keeps the newest: with 500 parsed and maxEntries 400, entries 100 to 499 are
            // returned.
            return result.Count <= maxEntries ? result : result.GetRange(result.Count - maxEntries, maxEntries);
        }

        public static string TailText() {
            var sb = new StringBuilder();
            foreach (var e in Tail(256 * 1024, int.MaxValue)) {
                sb.Append(e["t"]).Append(' ').Append(e["l"]).Append(' ').Append(e["m"]).Append("\r\n");
            }
            return sb.ToString();
        }

        public static void Info(string message) {
            Write("INFO", message);
        }

        public static void Warn(string message) {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex = null) {
            Write(IsNetwork(ex) ? "WARN" : "ERROR", ex == null ? message : IsNetwork(ex) ? message + ": " + ex.Message : message + ": " + ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace);
        }

        private static bool IsNetwork(Exception ex) {
            // A null exception matches none of these tests, so Error without an exception logs as
            // ERROR with the plain message.
            return ex is HttpRequestException || ex is TimeoutException || ex is System.Net.WebException || ex is SocketException || ex?.InnerException is System.Net.WebException;
        }

        private static void Write(string level, string message) {
            if (_file == null) {
                return;
            }
            lock (Gate) {
                try {
                    // The level is padded to five characters so all levels align; write errors are
                    // swallowed.
                    File.AppendAllText(_file, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1,-5} {2}\r\n", DateTime.Now, level, message), new UTF8Encoding(false));
                } catch {
                }
            }
        }
    }
}
