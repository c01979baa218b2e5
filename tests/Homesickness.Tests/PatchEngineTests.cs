using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Homesickness.Launcher;
using Homesickness.Launcher.Patching;
using Homesickness.Tests.Support;
using Xunit;

namespace Homesickness.Tests {
    /// <summary>
    /// Each test runs the engine in this process against its own PatchSite on loopback, with fresh
    /// temporary folders.
    /// </summary>
    public class PatchEngineTests {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Random bytes do not compress, so the blob is stored as is and offsets in a .part file
        /// match blob offsets. A partial of 1000 bytes resumes with "bytes=1000-".
        /// </summary>
        private static readonly byte[] Data = Temp.Noise(200000, 1);

        private static Dictionary<string, byte[]> Files() {
            return new Dictionary<string, byte[]> { { "data/big.dat", Data } };
        }

        private static PatchSite Site(out string game) {
            Log.Init(Temp.Dir());
            var site = new PatchSite();
            AppInfo.OverridePatchUrl(site.Url);
            // A zero retry delay lets a retry loop, such as the five fetches of a bad blob, finish
            // without waiting.
            PatchEngine.RetryDelay = _ => TimeSpan.Zero;
            game = Temp.Dir();
            return site;
        }

        private static Task<PatchException> Refused(string game) {
            return Assert.ThrowsAsync<PatchException>(() => new PatchEngine(game).FetchManifestAsync(None));
        }

        [Fact]
        public async Task WrongSignatureAndOlderSerialAreRefused() {
            using (var site = Site(out var game)) {
                var body = Encoding.UTF8.GetString(site.Publish(5, "v5", Files()));
                // The version text is rewritten but the old .sig is kept, so the signature no
                // longer matches. The refusal must not be transient.
                File.WriteAllText(Path.Combine(site.Root, "manifest.json"), body.Replace("v5", "v6"));
                Assert.False((await Refused(game)).Transient);

                site.Publish(5, "v5", Files());
                Assert.Equal("v5", (await new PatchEngine(game).FetchManifestAsync(None)).Version);
                // Serial 4 after an accepted serial 5 is a rollback. It is refused, and the stored
                // serial stays 5.
                site.Publish(4, "v4", Files());
                Assert.False((await Refused(game)).Transient);
                Assert.Equal(5, new LocalState(Path.Combine(game, "launcher")).Serial);
            }
        }

        [Fact]
        public async Task FailuresAreToldApartAsMissingServerAndOffline() {
            using (var site = Site(out var game)) {
                Assert.Equal("missing", (await Refused(game)).Kind);
                site.Publish(1, "v1", Files());
                site.Intercept = ctx => {
                    ctx.Response.StatusCode = 503;
                    return true;
                };
                Assert.Equal("server", (await Refused(game)).Kind);
            }
            // The port comes from a listener that is stopped at once, so connections to it are
            // refused. That must be reported as "offline", apart from 404 ("missing") and 503
            // ("server").
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            AppInfo.OverridePatchUrl("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
            probe.Stop();
            Assert.Equal("offline", (await Refused(Temp.Dir())).Kind);
        }

        [Fact]
        public async Task ManifestIsTakenFromCacheWhileTheSignatureIsUnchanged() {
            using (var site = Site(out var game)) {
                site.Publish(1, "v1", Files());
                await new PatchEngine(game).FetchManifestAsync(None);
                // Requests is shared with the server threads, so it is cleared under the same lock
                // that Serve uses.
                lock (site.Requests) {
                    site.Requests.Clear();
                }
                Assert.Equal("v1", (await new PatchEngine(game).FetchManifestAsync(None)).Version);
                // With an unchanged signature, only the .sig is requested and the manifest comes
                // from the local cache.
                Assert.Equal(new[] { "/manifest.json.sig" }, site.Requests);

                site.Publish(2, "v2", Files());
                Assert.Equal("v2", (await new PatchEngine(game).FetchManifestAsync(None)).Version);
            }
        }

        [Fact]
        public async Task PartialBlobIsResumedAndStartedAgainAfter416() {
            using (var site = Site(out var game)) {
                site.Publish(1, "v1", Files());
                var engine = new PatchEngine(game);
                var m = await engine.FetchManifestAsync(None);
                var blob = "/" + m.Files[0].BlobPath;
                var part = Path.Combine(game, "launcher", "tmp", m.Files[0].Sha256 + ".part");
                var dest = Path.Combine(game, "data", "big.dat");

                Directory.CreateDirectory(Path.GetDirectoryName(part));
                // A 1000-byte partial left by an earlier run. The engine must resume it with a
                // Range request and remove the .part after installing.
                File.WriteAllBytes(part, Data.Take(1000).ToArray());
                await engine.DownloadAsync(m, m.Files.ToList(), _ => { }, None);
                Assert.Equal(Data, File.ReadAllBytes(dest));
                Assert.Contains(blob + " bytes=1000-", site.Requests);
                Assert.False(File.Exists(part));

                File.WriteAllBytes(part, Data.Take(1000).ToArray());
                var refused = false;
                // Only the first ranged request gets 416. The engine is expected to drop the
                // partial and fetch the whole blob without Range.
                site.Intercept = ctx => {
                    if (refused || ctx.Request.Headers["Range"] == null) {
                        return false;
                    }
                    refused = true;
                    ctx.Response.StatusCode = 416;
                    return true;
                };
                lock (site.Requests) {
                    site.Requests.Clear();
                }
                await engine.DownloadAsync(m, m.Files.ToList(), _ => { }, None);
                Assert.Equal(Data, File.ReadAllBytes(dest));
                Assert.Equal(new[] { blob + " bytes=1000-", blob }, site.Requests);
            }
        }

        [Fact]
        public async Task BlobWithWrongContentIsRetriedThenRefusedAndNothingInstalled() {
            using (var site = Site(out var game)) {
                site.Publish(1, "v1", Files());
                var engine = new PatchEngine(game);
                var m = await engine.FetchManifestAsync(None);
                var wrong = (byte[])Data.Clone();
                // A single flipped bit keeps the size, so only the hash check can catch it.
                wrong[100] ^= 1;
                File.WriteAllBytes(Path.Combine(site.Root, m.Files[0].BlobPath), wrong);

                await Assert.ThrowsAsync<PatchException>(() => engine.DownloadAsync(m, m.Files.ToList(), _ => { }, None));
                // The blob is requested five times in total before the engine gives up.
                Assert.Equal(5, site.Count(m.Files[0].BlobPath));
                Assert.False(File.Exists(Path.Combine(game, "data", "big.dat")));
                // A failed download leaves no temporary files and no remembered paths.
                Assert.Empty(Directory.GetFiles(Path.Combine(game, "launcher", "tmp")));
                Assert.Empty(new LocalState(Path.Combine(game, "launcher")).KnownPaths());
            }
        }
    }
}
