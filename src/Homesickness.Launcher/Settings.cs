/*
 * Holds the launcher's user settings, read from settings.json in a state folder and written back
 * as a flat JSON object. Load starts from the field defaults and Apply overlays only values that
 * pass its checks, so a missing or bad file leaves defaults in place; read and write errors are
 * logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Homesickness.Launcher {
    internal sealed class Settings {
        public string AfterLaunch = "minimize";
        public bool RestoreAfterExit = true;
        public bool MultiClient = true;
        public int SpeedLimitMb;
        public bool Music;
        public string NotesSeen;
        private string _file;

        public static Settings Load(string stateDir) {
            var s = new Settings { _file = Path.Combine(stateDir, "settings.json") };
            try {
                if (File.Exists(s._file)) {
                    s.Apply(Json.ParseObject(File.ReadAllText(s._file, Encoding.UTF8)));
                }
            } catch (Exception ex) {
                Log.Error("settings.json не прочитан, используются значения по умолчанию", ex);
            }
            return s;
        }

        public void Apply(Dictionary<string, object> d) {
            var after = Json.Str(d, "afterLaunch");
            // An unknown value keeps the current one, e.g. "hide" leaves "minimize".
            if (after == "minimize" || after == "close" || after == "none") {
                AfterLaunch = after;
            }
            RestoreAfterExit = Json.Bool(d, "restoreAfterExit", RestoreAfterExit);
            MultiClient = Json.Bool(d, "multiClient", MultiClient);
            // Clamped to 0..1000: 5000 becomes 1000 and -3 becomes 0.
            SpeedLimitMb = (int)Math.Max(0, Math.Min(1000, Json.Long(d, "speedLimitMb", SpeedLimitMb)));
            Music = Json.Bool(d, "music", Music);
            // A missing notesSeen keeps the previous value instead of clearing it.
            NotesSeen = Json.Str(d, "notesSeen") ?? NotesSeen;
        }

        public Dictionary<string, object> ToJson() {
            return new Dictionary<string, object> {
                { "afterLaunch", AfterLaunch },
                { "restoreAfterExit", RestoreAfterExit },
                { "multiClient", MultiClient },
                { "speedLimitMb", SpeedLimitMb },
                { "music", Music },
                { "notesSeen", NotesSeen }
            };
        }

        public void Save() {
            // _file is set only by Load, so a Settings created directly never writes to disk.
            if (_file == null) {
                return;
            }
            try {
                File.WriteAllText(_file, Json.Stringify(ToJson()), new UTF8Encoding(false));
            } catch (Exception ex) {
                Log.Error("Не удалось сохранить settings.json", ex);
            }
        }
    }
}
