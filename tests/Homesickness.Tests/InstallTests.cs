using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Homesickness.Launcher;
using Homesickness.Tests.Support;
using Xunit;

namespace Homesickness.Tests {
    public class InstallTests {
        [Fact]
        public void InstallPutsTheLauncherInTheFolderAndStartsItThere() {
            using (var site = new PatchSite()) {
                var dir = Path.Combine(Temp.Dir(), "Homesickness");
                // Установленный лаунчер ходит на сайт по https: через мёртвый прокси на 127.0.0.1, а не в сеть.
                var env = new Dictionary<string, string> { { "https_proxy", "http://127.0.0.1:9/" } };
                // Папка по умолчанию не ждёт сервера обновлений: иначе его ответ затёр бы папку, выбранную за это время.
                var answer = new ManualResetEventSlim();
                site.Intercept = ctx => !answer.Wait(20000);
                using (var launcher = new LauncherProcess(Temp.Dir(), "--patch-url " + site.Url, env: env)) {
                    launcher.Send("ready");
                    Assert.Equal("install", Json.Str(launcher.WaitFor("init"), "mode"));
                    launcher.WaitFor("folder", null, 10);
                    answer.Set();
                    // Относительный путь отсчитывался бы от временной папки установщика: отказ.
                    launcher.Send("install", new Dictionary<string, object> { { "dir", "Games/Homesickness" } });
                    Assert.Equal("error", Json.Str(launcher.WaitFor("toast", null, 10), "kind"));
                    launcher.Send("install", new Dictionary<string, object> { { "dir", dir }, { "desktop", false }, { "startMenu", false } });

                    // Установщик закрывается и может успеть прочесть «ready», адресованный новой копии: повторяем.
                    Dictionary<string, object> init = null;
                    for (var i = 0; i < 15 && init == null; i++) {
                        launcher.Send("ready");
                        try {
                            init = launcher.WaitFor("init", d => Json.Str(d, "mode") == "game", 2);
                        } catch (TimeoutException) {
                        }
                    }
                    Assert.NotNull(init);
                    Assert.Equal(dir, Json.Str(init, "gameDir"));
                    Assert.True(File.Exists(Path.Combine(dir, "Homesickness.exe")));
                    var config = Json.ParseObject(File.ReadAllText(Path.Combine(dir, "launcher", "config.json")));
                    Assert.Equal(new[] { site.Url }, Json.StrList(config, "patchUrls"));
                }
            }
        }

        [Fact]
        public void QuietUninstallRemovesWhatTheLauncherPut() {
            using (var site = new PatchSite()) {
                site.Publish(1, "1.0", new Dictionary<string, byte[]> {
                    { "Neuz.exe", Encoding.UTF8.GetBytes("client") }, { "Data/a.res", Encoding.UTF8.GetBytes("data") }
                });
                var dir = Temp.GameDir(site.Url);
                var own = Path.Combine(dir, "Data", "screenshot.png");
                Directory.CreateDirectory(Path.GetDirectoryName(own));
                File.WriteAllText(own, "mine");
                var key = "CurrentUser/software/microsoft/windows/currentversion/uninstall/homesickness";
                using (var launcher = new LauncherProcess(dir, "--no-self-update")) {
                    launcher.Send("ready");
                    launcher.WaitForPhase("ready");
                    launcher.Send("close");
                    Assert.True(launcher.WaitForExit());
                    Assert.True(Directory.Exists(Path.Combine(launcher.Home, ".mono/registry", key)));

                    using (var uninstall = new LauncherProcess(dir, "--uninstall --quiet", launcher.Home)) {
                        Assert.True(uninstall.WaitForExit());
                    }
                    Assert.False(Directory.Exists(Path.Combine(launcher.Home, ".mono/registry", key)));
                }
                Assert.Equal(new[] { Path.GetDirectoryName(own), own }, Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).OrderBy(p => p));
            }
        }
    }
}
