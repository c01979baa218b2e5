/*
 * End-to-end update tests. Each test publishes a version on one or two PatchSites, makes a game
 * folder configured for a site, runs the launcher as a separate process and drives it with page
 * messages while waiting for status phases or toasts. Leaving the LauncherProcess block kills the
 * launcher, and the assertions then check files on disk, the saved local version and the site's
 * request log. Every run except the self-update one passes --no-self-update, so only that test
 * replaces the exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Homesickness.Launcher;
using Homesickness.Launcher.Patching;
using Homesickness.Tests.Support;
using Xunit;

namespace Homesickness.Tests {
    public class UpdateTests {
        private static void AssertFile(string dir, string path, byte[] expected) {
            // The relative path is the assertion message, so a failure names the file.
            Assert.True(expected.SequenceEqual(File.ReadAllBytes(Path.Combine(dir, path))), path);
        }

        [Fact]
        public void UpdateDownloadsAppliesDeletesAndFetchesSharedBlobOnce() {
            // 8000 lines of 32 bytes make 256000 bytes of repetitive text, which gzips smaller and
            // so is stored compressed.
            var text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Homesickness text resource line\n", 8000)));
            var noise = Temp.Noise(300000, 1);
            using (var site = new PatchSite()) {
                // Two paths share the same text, so the manifest lists one blob twice. The delete
                // list names a file created just below.
                site.Publish(3, "1.3", new Dictionary<string, byte[]> {
                    { "Data/text.inc", text }, { "Neuz.exe", noise }, { "Copy/text2.inc", text }
                }, new[] { "Old/stale.dat" });
                var game = Temp.GameDir(site.Url);
                Directory.CreateDirectory(Path.Combine(game, "Old"));
                File.WriteAllText(Path.Combine(game, "Old", "stale.dat"), "old");
                using (var launcher = new LauncherProcess(game, "--no-self-update")) {
                    launcher.Send("ready");
                    // Each phase only has to appear at some point, because messages queue until
                    // consumed.
                    launcher.WaitForPhase("check");
                    launcher.WaitForPhase("download");
                    launcher.WaitForPhase("ready");
                }
                AssertFile(game, "Data/text.inc", text);
                AssertFile(game, "Copy/text2.inc", text);
                AssertFile(game, "Neuz.exe", noise);
                Assert.Equal("1.3", new LocalState(Path.Combine(game, "launcher")).Version);
                Assert.False(File.Exists(Path.Combine(game, "Old", "stale.dat")));
                // One request for the shared blob shows that the duplicate content was fetched
                // only once.
                Assert.Equal(1, site.Count(PatchSite.Sha(text)));
                Assert.Equal(1, site.Count(PatchSite.Sha(noise)));
            }
        }

        [Fact]
        public void FullCheckRefetchesFileDamagedWithSameSizeAndTime() {
            var data = Temp.Noise(200000, 2);
            using (var site = new PatchSite()) {
                site.Publish(1, "1.0", new Dictionary<string, byte[]> { { "Data/a.res", data } });
                var game = Temp.GameDir(site.Url);
                var file = Path.Combine(game, "Data", "a.res");
                // A fixed timestamp lets the corrupted copy below get the exact same time back.
                var time = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, data);
                File.SetLastWriteTimeUtc(file, time);
                using (var launcher = new LauncherProcess(game, "--no-self-update")) {
                    launcher.Send("ready");
                    // On the first run the file already matches, so nothing is downloaded for it.
                    launcher.WaitForPhase("ready");
                    // Повреждение, которое быстрая проверка не видит: размер и время те же.
                    File.WriteAllBytes(file, Temp.Noise(data.Length, 3));
                    File.SetLastWriteTimeUtc(file, time);
                    // The full flag asks for the deeper check that catches the same-size,
                    // same-time damage.
                    launcher.Send("update", new Dictionary<string, object> { { "full", true } });
                    // Waits for the toast reporting exactly one restored file.
                    launcher.WaitFor("toast", d => Json.Str(d, "text") == "Восстановлено файлов: 1");
                }
                AssertFile(game, "Data/a.res", data);
            }
        }

        [Fact]
        public void PauseKeepsProgressAndResumeContinuesWithRange() {
            // 2,500,000 bytes at the 1 MB/s limit set below take a few seconds, which leaves time
            // to pause mid-file.
            var data = Temp.Noise(2500000, 4);
            using (var site = new PatchSite()) {
                site.Publish(1, "1.0", new Dictionary<string, byte[]> { { "Data/big.res", data } });
                var game = Temp.GameDir(site.Url);
                File.WriteAllText(Path.Combine(game, "launcher", "settings.json"), "{\"speedLimitMb\":1}");
                using (var launcher = new LauncherProcess(game, "--no-self-update")) {
                    launcher.Send("ready");
                    // Waits for a download status with done above zero, so the pause lands after
                    // some bytes have arrived.
                    launcher.WaitFor("status", d => Json.Str(d, "phase") == "download" && Json.Long(d, "done") > 0);
                    launcher.Send("pause");
                    // Первым приходит «paused» без прогресса, следом — тот же с сохранёнными done/total.
                    var paused = launcher.WaitFor("status", d => Json.Str(d, "phase") == "paused" && d.ContainsKey("done"));
                    // done strictly between 1 and length - 1 proves the progress is partial and
                    // was kept.
                    Assert.InRange(Json.Long(paused, "done"), 1, data.Length - 1);
                    Assert.Equal(data.Length, Json.Long(paused, "total"));
                    Assert.Equal(1, Json.Long(paused, "filesTotal"));
                    launcher.Send("resume");
                    launcher.WaitForPhase("ready");
                }
                AssertFile(game, "Data/big.res", data);
                // A blob request carrying a Range header proves that resuming continued the file
                // instead of restarting it.
                Assert.Contains(site.Requests, r => r.Contains(PatchSite.Sha(data)) && r.Contains("bytes="));
            }
        }

        [Fact]
        public void SpeedAfterResumeCountsOnlyTheNewBytes() {
            // 7,000,000 bytes, of which the first 4,000,000 are placed below as a .part file named
            // by the blob's hash in launcher/tmp.
            var data = Temp.Noise(7000000, 7);
            using (var site = new PatchSite()) {
                site.Publish(1, "1.0", new Dictionary<string, byte[]> { { "Data/big.res", data } });
                var game = Temp.GameDir(site.Url);
                // 4 МБ уже скачаны прошлым запуском, остальное идёт не быстрее 1 МБ/с.
                Directory.CreateDirectory(Path.Combine(game, "launcher", "tmp"));
                File.WriteAllBytes(Path.Combine(game, "launcher", "tmp", PatchSite.Sha(data) + ".part"), data.Take(4000000).ToArray());
                File.WriteAllText(Path.Combine(game, "launcher", "settings.json"), "{\"speedLimitMb\":1}");
                using (var launcher = new LauncherProcess(game, "--no-self-update")) {
                    launcher.Send("ready");
                    var status = launcher.WaitFor("status", d => Json.Str(d, "phase") == "download" && Json.Long(d, "speed") > 0);
                    // 4 << 20 is 4194304, just above the 4,000,000 bytes already in the .part
                    // file.
                    Assert.InRange(Json.Long(status, "speed"), 1, 4 << 20);
                }
            }
        }

        [Fact]
        public void SelfUpdateReplacesExeAndRestartsUpdated() {
            // The built exe with 1000 random bytes appended, so its hash differs from the exe
            // copied into the game folder.
            var exe = File.ReadAllBytes(LauncherProcess.BuiltExe).Concat(Temp.Noise(1000, 5)).ToArray();
            using (var site = new PatchSite()) {
                site.Publish(1, "1.0", new Dictionary<string, byte[]> { { "Data/a.res", Temp.Noise(1000, 6) } }, null, exe);
                var game = Temp.GameDir(site.Url);
                // No --no-self-update here, so the launcher may replace itself.
                using (var launcher = new LauncherProcess(game)) {
                    launcher.Send("ready");
                    launcher.WaitForPhase("selfupdate");
                    // Строку может прочитать ещё старый процесс — шлём «ready», пока не ответит новый.
                    Dictionary<string, object> init = null;
                    // Up to 20 attempts with a 1 s wait each, about 20 s at most.
                    for (var i = 0; i < 20 && init == null; i++) {
                        launcher.Send("ready");
                        try {
                            // updated = true in the init data marks the restarted copy.
                            init = launcher.WaitFor("init", d => Json.Bool(d, "updated"), 1);
                        } catch (TimeoutException) {
                        }
                    }
                    Assert.NotNull(init);
                    launcher.WaitForPhase("ready");
                }
                AssertFile(game, "Homesickness.exe", exe);
                // The new exe blob was requested once.
                Assert.Equal(1, site.Count(PatchSite.Sha(exe)));
            }
        }

        [Fact]
        public void PatchUrlArgumentOverridesConfigPatchUrls() {
            using (var a = new PatchSite())
            using (var b = new PatchSite()) {
                a.Publish(1, "1.0", new Dictionary<string, byte[]>());
                b.Publish(1, "1.0", new Dictionary<string, byte[]>());
                // The game config points only at site a. Site b is reached only through the
                // argument.
                var game = Temp.GameDir(a.Url);
                using (var launcher = new LauncherProcess(game, "--no-self-update")) {
                    launcher.Send("ready");
                    launcher.WaitForPhase("ready");
                }
                // "manifest" matches both manifest.json and manifest.json.sig requests.
                var fromA = a.Count("manifest");
                Assert.True(fromA > 0);
                using (var launcher = new LauncherProcess(game, "--no-self-update --patch-url " + b.Url)) {
                    launcher.Send("ready");
                    launcher.WaitForPhase("ready");
                }
                Assert.True(b.Count("manifest") > 0);
                // An unchanged count on a shows that the second run never contacted it.
                Assert.Equal(fromA, a.Count("manifest"));
            }
        }
    }
}
