using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Homesickness.Launcher;
using Homesickness.Launcher.Game;
using Homesickness.Launcher.Patching;
using Homesickness.Tests.Support;
using Xunit;

namespace Homesickness.Tests {
    public class RulesTests {
        [Fact]
        public void LocalStateRemembersVerifiedFilesUntilOneChanges() {
            var dir = Temp.Dir();
            Log.Init(dir);
            // Shaped like a SHA-256 in lowercase hex: 64 characters.
            var sha = "ab" + new string('0', 62);
            var file = Path.Combine(dir, "a.dat");
            var mtime = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            File.SetLastWriteTimeUtc(file, mtime);
            var state = new LocalState(dir) { Version = "v1", Serial = 7 };
            state.Remember("data/a.dat", new FileInfo(file), sha);
            Assert.True(state.IsVerified("data/a.dat", new FileInfo(file), sha));
            Assert.False(state.IsVerified("data/a.dat", new FileInfo(file), "cd" + new string('0', 62)));
            state.Save();

            state = new LocalState(dir);
            Assert.Equal("v1", state.Version);
            Assert.Equal(7, state.Serial);
            // Paths are looked up without regard to case.
            Assert.True(state.IsVerified("DATA/a.dat", new FileInfo(file), sha));
            // A changed write time alone invalidates the entry, even with the same content.
            File.SetLastWriteTimeUtc(file, mtime.AddSeconds(5));
            Assert.False(state.IsVerified("data/a.dat", new FileInfo(file), sha));
            // The size changes by one byte while the time is put back, so a size change alone also
            // invalidates.
            File.AppendAllText(file, "x");
            File.SetLastWriteTimeUtc(file, mtime);
            Assert.False(state.IsVerified("data/a.dat", new FileInfo(file), sha));
        }

        [Fact]
        public void SettingsApplyKeepsValuesInBounds() {
            var s = new Settings();
            // 5000 is clamped to 1000 and -3 to 0. An unknown afterLaunch value is ignored, and
            // the previous "close" stays.
            s.Apply(Json.ParseObject("{\"speedLimitMb\":5000,\"afterLaunch\":\"close\"}"));
            Assert.Equal(1000, s.SpeedLimitMb);
            Assert.Equal("close", s.AfterLaunch);
            s.Apply(Json.ParseObject("{\"speedLimitMb\":-3,\"afterLaunch\":\"explode\"}"));
            Assert.Equal(0, s.SpeedLimitMb);
            Assert.Equal("close", s.AfterLaunch);
        }

        [Fact]
        public void LogTailJoinsLinesToTheirEntryAndKeepsTheLast() {
            // Региональные настройки не меняют формат записи: в fi-FI время пишется через точку.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
            Log.Init(Temp.Dir());
            Log.Info("первая");
            Log.Warn("строка 1\r\nстрока 2");
            Log.Error("сбой");
            Thread.CurrentThread.CurrentCulture = culture;
            var all = Log.Tail();
            // Init writes a header entry first, so three messages give four entries.
            Assert.Equal(4, all.Count);
            Assert.StartsWith("--- Homesickness Launcher", (string)all[0]["m"]);
            var mine = all.Skip(1).ToList();
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)mine[0]["t"]);
            Assert.Equal(new[] { "INFO", "WARN", "ERROR" }, mine.Select(e => e["l"]));
            // A CRLF inside one message becomes "\n" and stays in the same entry.
            Assert.Equal(new[] { "первая", "строка 1\nстрока 2", "сбой" }, mine.Select(e => e["m"]));
            // maxEntries keeps the newest entries.
            Assert.Equal(new[] { "строка 1\nстрока 2", "сбой" }, Log.Tail(maxEntries: 2).Select(e => e["m"]));
        }

        [Fact]
        public void NeuzIniWriteKeepsTheLinesItDoesNotOwn() {
            var dir = Temp.Dir();
            // Writing and reading as Latin-1 maps every byte to one char, so lines in any other
            // code page round-trip unchanged.
            var latin1 = Encoding.GetEncoding(28591);
            var foreign = latin1.GetString(new byte[] { 0x2F, 0x2F, 0x20, 0xCF, 0xF0, 0xE8 }); // «// При» в cp1251
            File.WriteAllText(Path.Combine(dir, "neuz.ini"), "LANGUAGE 7\r\nresolution 800 600\r\n" + foreign + "\r\nSHADOW 1\r\n", latin1);
            NeuzIni.Write(dir, new GameSettings {
                Width = 1920, Height = 1080, Fullscreen = true, Texture = 2, Detail = 1, Distant = 3, Shadow = 2, Weather = false
            });
            var lines = File.ReadAllLines(Path.Combine(dir, "neuz.ini"), latin1);
            // Lines the writer does not own keep their place. Owned keys are rewritten where they
            // stand, and further lines may follow the first four.
            Assert.Equal(new[] { "LANGUAGE 7", "resolution 1920 1080", foreign, "SHADOW 2" }, lines.Take(4));
            var g = NeuzIni.Read(dir);
            Assert.Equal(new object[] { 1920, 1080, true, 2, 1, 3, 2, false },
                         new object[] { g.Width, g.Height, g.Fullscreen, g.Texture, g.Detail, g.Distant, g.Shadow, g.Weather });
        }
    }
}
