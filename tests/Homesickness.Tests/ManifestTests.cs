using System.Collections.Generic;
using System.IO;
using System.Text;
using Homesickness.Launcher;
using Homesickness.Launcher.Patching;
using Homesickness.Tests.Support;
using Xunit;

namespace Homesickness.Tests {
    public class ManifestTests {
        private static readonly string Sha = "ab" + new string('0', 62);

        private static Dictionary<string, object> Entry(string path, long size = 10, string sha = null, long csize = -1) {
            var e = new Dictionary<string, object> { { "path", path }, { "size", size }, { "sha256", sha ?? Sha } };
            if (csize >= 0) {
                e["csize"] = csize;
            }
            return e;
        }

        private static Dictionary<string, object> Root(params object[] files) {
            return new Dictionary<string, object> {
                { "format", 1 }, { "serial", 3 }, { "version", "1.2" }, { "files", files }, { "delete", new[] { "old/x.dat" } }
            };
        }

        private static Manifest Parse(Dictionary<string, object> root) {
            return Manifest.Parse(Encoding.UTF8.GetBytes(Json.Stringify(root)));
        }

        private static void Refused(Dictionary<string, object> root) {
            Assert.Throws<InvalidDataException>(() => Parse(root));
        }

        [Fact]
        public void ParseRefusesBadManifestsAndReadsAGoodOne() {
            var format = Root(Entry("a.dat"));
            format["format"] = 2;
            Refused(format);
            Refused(Root(Entry("data/a.dat"), Entry("DATA\\A.dat")));
            var delete = Root(Entry("a.dat"));
            delete["delete"] = new[] { "..\\x.dat" };
            Refused(delete);
            foreach (var path in new[] { "/etc/a.dat", "c:a.dat", "../a.dat", "..\\a.dat", "data//a.dat", "PROGRA~1/a.dat",
                                         "con", "data/NUL.txt", "data./a.dat", "a.dat ", "" }) {
                Refused(Root(Entry(path)));
            }
            Refused(Root(Entry("a.dat", sha: "abc")));
            Refused(Root(Entry("a.dat", sha: new string('g', 64))));
            Refused(Root(Entry("a.dat", size: -1)));
            Refused(Root(Entry("a.dat", csize: 5)));

            var gz = Entry("b.dat", 100, Sha.ToUpperInvariant(), 40);
            gz["gz"] = true;
            var m = Parse(Root(Entry("data\\a.dat"), gz));
            Assert.Equal(3, m.Serial);
            Assert.Equal("1.2", m.Version);
            Assert.Equal("Neuz.exe", m.GameExe);
            Assert.Equal("data/a.dat", m.Files[0].Path);
            Assert.Equal(10, m.Files[0].CSize);
            Assert.True(m.Files[1].Gz);
            Assert.Equal(40, m.Files[1].CSize);
            Assert.Equal(Sha, m.Files[1].Sha256);
            Assert.Equal(new[] { "old/x.dat" }, m.Delete);
        }

        [Fact]
        public void ResolveKeepsFilesInTheGameFolderAndOutOfLauncher() {
            var game = Path.Combine(Temp.Dir(), "game");
            Assert.Equal(Path.Combine(game, "data", "a.dat"), Manifest.Resolve(game, "data/a.dat"));
            Assert.Equal(Path.Combine(game, "launcher.dat"), Manifest.Resolve(game + "/", "launcher.dat"));
            foreach (var rel in new[] { "launcher/state.json", "Launcher/tmp/x.part", "launcher", "data/../launcher/config.json",
                                        "../a.dat", "../game2/a.dat" }) {
                Assert.Throws<InvalidDataException>(() => Manifest.Resolve(game, rel));
            }
        }
    }
}
