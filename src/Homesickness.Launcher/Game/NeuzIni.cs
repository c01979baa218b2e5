/*
 * Reads and writes the client's graphics settings in neuz.ini inside the game folder, and lists
 * screen sizes the page can offer. Read starts from GameSettings defaults and overwrites a field
 * only for a line whose key it knows and whose numbers parse. Write rewrites known keys in place,
 * appends missing ones and keeps every other line. Both cut lines up through Split, so a line Read
 * understands is a line Write replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Homesickness.Launcher.Game {
    // neuz.ini клиента: строки «ключ значение…». Чужие строки не трогаем.
    internal static class NeuzIni {
        private const string FileName = "neuz.ini";
        // Latin-1 переводит любой байт в символ и обратно без потерь: файл в ANSI, чужие строки сохраняются байт в байт.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// Candidate resolutions as width-height pairs; DisplayModes filters them by the primary
        /// screen.
        /// </summary>
        private static readonly int[][] CommonSizes = {
            new[] { 800, 600 }, new[] { 1024, 768 }, new[] { 1280, 720 }, new[] { 1280, 800 }, new[] { 1280, 1024 },
            new[] { 1366, 768 }, new[] { 1440, 900 }, new[] { 1600, 900 }, new[] { 1680, 1050 }, new[] { 1920, 1080 },
            new[] { 1920, 1200 }, new[] { 2560, 1440 }, new[] { 3840, 2160 }
        };

        public static GameSettings Read(string gameDir) {
            var g = new GameSettings();
            var file = Path.Combine(gameDir, FileName);
            if (!File.Exists(file)) {
                return g;
            }
            // Lines are taken in order, so when a key repeats, the last valid line wins.
            foreach (var line in File.ReadAllLines(file, Latin1)) {
                var parts = Split(line);
                int n;
                // A line needs a key and an integer first value; blank lines and lines whose first
                // value is not an integer leave the defaults untouched.
                if (parts.Length < 2 || !int.TryParse(parts[1], out n)) {
                    continue;
                }
                int h;
                switch (parts[0].ToLowerInvariant()) {
                    case "resolution":
                        // Resolution needs both numbers: «resolution 1600 900» sets 1600×900,
                        // while «resolution 1600» is ignored and keeps 1280×720 or an earlier
                        // valid line.
                        if (parts.Length > 2 && int.TryParse(parts[2], out h)) {
                            g.Width = n;
                            g.Height = h;
                        }
                        break;
                    case "fullscreen": g.Fullscreen = n != 0; break;
                    case "texture": g.Texture = n; break;
                    case "detail": g.Detail = n; break;
                    case "distant": g.Distant = n; break;
                    case "shadow": g.Shadow = n; break;
                    case "weathereffect": g.Weather = n != 0; break;
                }
            }
            return g;
        }

        public static void Write(string gameDir, GameSettings g) {
            // Keys match case-insensitively, and the spelling here is used only for keys the file
            // lacks, so a missing weather line is appended as WEATHEREFFECT.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "resolution", g.Width + " " + g.Height },
                { "fullscreen", g.Fullscreen ? "1" : "0" },
                { "texture", g.Texture.ToString() },
                { "detail", g.Detail.ToString() },
                { "distant", g.Distant.ToString() },
                { "shadow", g.Shadow.ToString() },
                { "WEATHEREFFECT", g.Weather ? "1" : "0" }
            };
            var file = Path.Combine(gameDir, FileName);
            var lines = File.Exists(file) ? File.ReadAllLines(file, Latin1).ToList() : new List<string>();
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < lines.Count; i++) {
                var parts = Split(lines[i]);
                string value;
                if (parts.Length > 0 && values.TryGetValue(parts[0], out value)) {
                    // The file's own key spelling is kept but everything after it is replaced:
                    // «Resolution  1024 768 x» becomes «Resolution 1920 1080» for a 1920×1080
                    // setting, and every repeat of a key is rewritten.
                    lines[i] = parts[0] + " " + value;
                    found.Add(parts[0]);
                }
            }
            // Keys not seen in the file are appended at the end; when the file does not exist, all
            // seven are written.
            lines.AddRange(values.Where(v => !found.Contains(v.Key)).Select(v => v.Key + " " + v.Value));
            // Lines are joined with CRLF and end with one, whatever line endings the file used
            // before.
            File.WriteAllText(file, string.Join("\r\n", lines) + "\r\n", Latin1);
        }

        // Разрешения для выбора на странице: привычные, не больше основного экрана, и сам экран.
        public static List<Dictionary<string, object>> DisplayModes() {
            var screen = Screen.PrimaryScreen.Bounds;
            // Example: on a 1366×768 screen this keeps 800×600, 1024×768, 1280×720 and 1366×768;
            // 1280×800 is dropped because 800 exceeds 768.
            var sizes = CommonSizes.Where(s => s[0] <= screen.Width && s[1] <= screen.Height).ToList();
            // A screen size missing from the table, such as 1536×864, is added so the native size
            // is always offered.
            if (!sizes.Any(s => s[0] == screen.Width && s[1] == screen.Height)) {
                sizes.Add(new[] { screen.Width, screen.Height });
            }
            // Sorted by width, then by height; each mode becomes a dictionary with width and
            // height keys.
            return sizes.OrderBy(s => s[0]).ThenBy(s => s[1])
                .Select(s => new Dictionary<string, object> { { "width", s[0] }, { "height", s[1] } })
                .ToList();
        }

        /// <summary>
        /// Splits on spaces and tabs and drops empty pieces, so a blank line gives an empty array.
        /// </summary>
        private static string[] Split(string line) {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
