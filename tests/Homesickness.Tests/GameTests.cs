using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Homesickness.Launcher;
using Homesickness.Launcher.Game;
using Homesickness.Tests.Support;
using Xunit;

namespace Homesickness.Tests {
    public class GameTests {
        private const string NoServer = "http://127.0.0.1:9/";

        internal static void Chmod(string file) {
            Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
        }

        private static LauncherProcess Start(string dir) {
            var launcher = new LauncherProcess(dir, "--no-self-update");
            launcher.Send("ready");
            launcher.WaitFor("init");
            return launcher;
        }

        [Fact]
        public void PlayStartsTheGameAndSeesItsQuickExit() {
            using (var site = new PatchSite()) {
                var dir = Temp.GameDir(site.Url);
                var neuz = Path.Combine(dir, "Neuz.exe");
                File.Copy("/bin/sleep", neuz);
                Chmod(neuz);
                File.WriteAllBytes(Path.Combine(dir, "d3dx9_43.dll"), new byte[0]);
                site.Publish(1, "1.0", new Dictionary<string, byte[]> { { "Neuz.exe", File.ReadAllBytes(neuz) } }, args: "2");
                using (var launcher = Start(dir)) {
                    launcher.WaitForPhase("ready");
                    launcher.WaitFor("game", d => Json.Long(d, "running") == 0);
                    launcher.Send("play");
                    launcher.WaitFor("game", d => Json.Long(d, "running") == 1);
                    Assert.Equal("verify", Json.Str(launcher.WaitFor("toast"), "action"));
                    launcher.WaitFor("game", d => Json.Long(d, "running") == 0, 1);
                }
            }
        }

        [Fact]
        public void SaveSettingsStoresAndPostsThem() {
            var dir = Temp.GameDir(NoServer);
            using (var launcher = Start(dir)) {
                launcher.Send("saveSettings", new Dictionary<string, object> {
                    { "afterLaunch", "close" }, { "restoreAfterExit", false }, { "multiClient", false }, { "speedLimitMb", 5 }, { "music", true }
                });
                var posted = launcher.WaitFor("settings");
                Assert.Equal("close", Json.Str(posted, "afterLaunch"));
                Assert.False(Json.Bool(posted, "restoreAfterExit", true) || Json.Bool(posted, "multiClient", true));
                Assert.Equal(5, Json.Long(posted, "speedLimitMb"));
                Assert.True(Json.Bool(posted, "music"));
                Assert.Equal(Json.Stringify(posted), Json.Stringify(Settings.Load(Path.Combine(dir, "launcher")).ToJson()));
            }
        }

        [Fact]
        public void SaveGameRewritesNeuzIniAndRejectsBadResolution() {
            var dir = Temp.GameDir(NoServer);
            var ini = Path.Combine(dir, "neuz.ini");
            File.WriteAllText(ini, "LANG 7\r\nresolution 800 600\r\n");
            using (var launcher = Start(dir)) {
                var game = new Dictionary<string, object> {
                    { "width", 1024 }, { "height", 768 }, { "fullscreen", true }, { "texture", 1 }, { "detail", 2 }, { "distant", 1 }, { "shadow", 2 }, { "weather", false }
                };
                launcher.Send("saveGame", game);
                Assert.Equal("success", Json.Str(launcher.WaitFor("toast"), "kind"));
                var g = NeuzIni.Read(dir);
                Assert.Equal(new object[] { 1024, 768, true, 1, 2, 1, 2, false }, new object[] { g.Width, g.Height, g.Fullscreen, g.Texture, g.Detail, g.Distant, g.Shadow, g.Weather });
                Assert.Contains("LANG 7", File.ReadAllLines(ini));

                game["width"] = 100;
                launcher.Send("saveGame", game);
                Assert.Contains("Недопустимое разрешение", Json.Str(launcher.WaitFor("toast", d => Json.Str(d, "kind") == "error"), "text"));
            }
        }

        [Fact]
        public void SiteDataIsPostedCachedAndPostedFromCacheWhenTheSiteIsGone() {
            string dir;
            using (var site = new PatchSite()) {
                File.WriteAllText(Path.Combine(site.Root, "news.json"), "{\"news\":[{\"title\":\"Патч\",\"date\":\"2026-12-11\",\"url\":\"https://game.example/news/1\"}]}");
                File.WriteAllText(Path.Combine(site.Root, "status.json"), "{\"online\":true,\"players\":42}");
                dir = Temp.GameDir(site.Url);
                using (var launcher = Start(dir)) {
                    var data = launcher.WaitFor("site");
                    Assert.Equal("Патч", Json.Str((Dictionary<string, object>)Json.Arr(data, "news").Single(), "title"));
                    Assert.Equal(42, Json.Long(Json.Obj(data, "status"), "players"));
                    Assert.True(File.Exists(Path.Combine(dir, "launcher", "site.json")));
                }
            }
            using (var launcher = Start(dir)) {
                Assert.Equal(42, Json.Long(Json.Obj(launcher.WaitFor("site", null, 5), "status"), "players"));
            }
        }

        [Fact]
        public void GetLogPostsEntriesAndCopyLogCopiesThem() {
            var dir = Temp.GameDir(NoServer);
            using (var launcher = Start(dir)) {
                launcher.Send("getLog");
                var log = launcher.WaitFor("log");
                Assert.Equal(Path.Combine(dir, "launcher", "launcher.log"), Json.Str(log, "path"));
                Assert.Contains(Json.Arr(log, "entries").Cast<Dictionary<string, object>>(), e => Json.Str(e, "m").StartsWith("--- Homesickness Launcher"));
                launcher.Send("copyLog");
                Assert.Equal("success", Json.Str(launcher.WaitFor("toast"), "kind"));
                string text = null;
                var reader = new Thread(() => text = System.Windows.Forms.Clipboard.GetText());
                reader.SetApartmentState(ApartmentState.STA);
                reader.Start();
                reader.Join(10000);
                Assert.StartsWith("Homesickness Launcher 1.0.0", text);
                Assert.Contains("--- Homesickness Launcher", text);
            }
        }

        [Fact]
        public void OpenUrlOpensOnlyAllowedLinks() {
            var dir = Temp.GameDir(NoServer);
            var opened = Path.Combine(dir, "opened");
            var foreign = AppInfo.Site + ".evil.example/x";
            var allowed = new[] { AppInfo.Links["discord"], AppInfo.Site + "/news/1" };
            // Mono 6.8 не доходит до xdg-open, но сперва ищет программу с именем ссылки в рабочей папке: такая и отмечает открытие.
            foreach (var url in allowed.Concat(new[] { foreign })) {
                var file = Path.Combine(dir, url.Replace("//", "/"));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "#!/bin/sh\necho " + url + " >> " + opened + "\n");
                Chmod(file);
            }
            using (var launcher = Start(dir)) {
                launcher.Send("openUrl", new Dictionary<string, object> { { "url", foreign } });
                launcher.Send("openUrl", new Dictionary<string, object> { { "key", "discord" } });
                launcher.Send("openUrl", new Dictionary<string, object> { { "url", allowed[1] } });
                SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length >= 2, 10000);
                Assert.Equal(allowed, File.ReadAllLines(opened).OrderBy(u => u));
            }
        }
    }
}
