using System.IO;
using Homesickness.Launcher;
using Homesickness.Tests.Support;
using Xunit;

namespace Homesickness.Tests {
    public class StartTests {
        [Fact]
        public void ReadyAnswersInitInGameAndInstallMode() {
            // GameDir writes launcher/config.json, which gives game mode. The patch URL is not
            // served by this test, so the test does not rely on a server.
            using (var launcher = new LauncherProcess(Temp.GameDir("http://127.0.0.1:9/"))) {
                launcher.Send("ready");
                var init = launcher.WaitFor("init");
                Assert.Equal("game", Json.Str(init, "mode"));
                Assert.Equal("1.0.0", Json.Str(init, "version"));
                Assert.NotNull(Json.Obj(init, "game"));
                launcher.WaitFor("status");
                launcher.Send("close");
                Assert.True(launcher.WaitForExit());
            }
            // A folder without config starts install mode, and the exe is copied under this run's
            // HOME.
            using (var launcher = new LauncherProcess(Temp.Dir())) {
                launcher.Send("ready");
                Assert.Equal("install", Json.Str(launcher.WaitFor("init"), "mode"));
                Assert.True(File.Exists(Path.Combine(launcher.Home, ".local/share/Homesickness/setup/Homesickness.exe")));
            }
        }
    }
}
