/*
 * Serves the files under Root over HTTP on a free loopback port, logging each request's path and
 * Range header, and lets a test take over any request through Intercept. Publish writes a signed
 * manifest that points at content-addressed blobs, which the launcher then downloads from this
 * server. Each blob is stored by its SHA-256, gzipped only when that is smaller, so identical
 * files share one blob. Temp supplies unique temp folders, reproducible random data and a game
 * folder whose config points at a site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Homesickness.Launcher;

namespace Homesickness.Tests.Support {
    // Сервер обновлений для тестов: папка на 127.0.0.1 с докачкой (Range) и манифестом, подписанным test-key.xml.
    internal sealed class PatchSite : IDisposable {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Root = Temp.Dir();
        public readonly string Url;
        /// <summary>
        /// Entries are "path" or "path range" in arrival order. They are locked because Serve runs
        /// concurrently.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// Returning true means the handler wrote the response itself. Serve still closes it
        /// afterwards.
        /// </summary>
        public Func<HttpListenerContext, bool> Intercept;

        public PatchSite() {
            // Port 0 lets the OS pick a free port. The probe is stopped so HttpListener can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () => {
                while (_listener.IsListening) {
                    var ctx = await _listener.GetContextAsync();
                    // Each request runs on its own task, so a slow download does not hold up other
                    // requests.
                    _ = Task.Run(() => Serve(ctx));
                }
            });
        }

        private void Serve(HttpListenerContext ctx) {
            var path = ctx.Request.Url.AbsolutePath;
            var range = ctx.Request.Headers["Range"];
            lock (Requests) {
                // Logged before Intercept and the existence check, so intercepted and missing
                // paths are counted too.
                Requests.Add(path + (range != null ? " " + range : ""));
            }
            try {
                if (Intercept != null && Intercept(ctx)) {
                    return;
                }
                // The leading slash is trimmed so Path.Combine does not treat the path as rooted.
                var file = Path.Combine(Root, path.TrimStart('/'));
                if (!File.Exists(file)) {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                var body = File.ReadAllBytes(file);
                // Handles only the open-ended "bytes=N-" form. Substring(6) drops "bytes=" and the
                // dash is trimmed, so "bytes=1000-" gives 1000.
                var start = range != null ? long.Parse(range.Substring(6).TrimEnd('-')) : 0;
                // An offset past the end gives 416. An empty file requested from 0 is still served
                // as an empty 200.
                if (start >= body.Length && start > 0) {
                    ctx.Response.StatusCode = 416;
                    return;
                }
                // Example: start 1000 of a 2500-byte file gives 206, "bytes 1000-2499/2500" and a
                // length of 1500. A Range of "bytes=0-" gets a plain 200.
                if (start > 0) {
                    ctx.Response.StatusCode = 206;
                    ctx.Response.AddHeader("Content-Range", "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length);
                }
                ctx.Response.ContentLength64 = body.Length - start;
                ctx.Response.OutputStream.Write(body, (int)start, (int)(body.Length - start));
            } catch (Exception) {
                // клиент оборвал соединение
            } finally {
                try {
                    // Closing sends the response, including a 404 or 416 set without a body. It is
                    // guarded because the client may already be gone.
                    ctx.Response.Close();
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Substring match, so a blob's hash counts every request for that blob, ranged ones
        /// included.
        /// </summary>
        public int Count(string pathPart) {
            lock (Requests) {
                return Requests.Count(r => r.Contains(pathPart));
            }
        }

        public static string Sha(byte[] data) {
            using (var sha = SHA256.Create()) {
                // 64 lowercase hex characters with no separators. Blob names and manifest hashes
                // use this form.
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string Sign(byte[] data) {
            using (var rsa = RSA.Create()) {
                // The key file sits next to the test assembly. The signature is RSA PKCS#1 v1.5
                // over the SHA-256 of the exact bytes, in base64.
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-key.xml")));
                return Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        private Dictionary<string, object> Blob(string path, byte[] data) {
            var sha = Sha(data);
            var packed = new MemoryStream();
            // leaveOpen keeps packed readable after the gzip stream is disposed, and disposing is
            // what writes the final compressed block.
            using (var gz = new GZipStream(packed, CompressionMode.Compress, true)) {
                gz.Write(data, 0, data.Length);
            }
            var gzip = packed.Length < data.Length;
            // Stored under blobs/<first two hex chars>/<full hash>. Equal contents map to the same
            // file.
            var blob = Path.Combine(Root, "blobs", sha.Substring(0, 2), sha);
            Directory.CreateDirectory(Path.GetDirectoryName(blob));
            File.WriteAllBytes(blob, gzip ? packed.ToArray() : data);
            // size and sha256 describe the uncompressed content, and csize is the length of the
            // stored blob.
            return new Dictionary<string, object> {
                { "path", path }, { "size", data.Length }, { "sha256", sha }, { "gz", gzip }, { "csize", gzip ? packed.Length : data.Length }
            };
        }

        // Выкладывает версию: файлы игры, список на удаление и, если задан, новый exe лаунчера.
        public byte[] Publish(long serial, string version, IDictionary<string, byte[]> files, string[] delete = null, byte[] launcher = null, string args = "") {
            // Each call overwrites manifest.json and its signature. Blobs from earlier versions
            // stay in Root.
            var manifest = new Dictionary<string, object> {
                { "format", 1 }, { "serial", serial }, { "version", version }, { "created", "2026-12-11" },
                { "game", new Dictionary<string, object> { { "exe", "Neuz.exe" }, { "args", args } } },
                { "files", files.Select(f => Blob(f.Key, f.Value)).ToList() },
                { "delete", delete ?? new string[0] },
                { "notes", new[] { "Исправления" } }
            };
            if (launcher != null) {
                // The launcher entry uses the same blob layout, with its path fixed to the
                // launcher exe name.
                manifest["launcher"] = Blob("Homesickness.exe", launcher);
            }
            var bytes = Encoding.UTF8.GetBytes(Json.Stringify(manifest));
            File.WriteAllBytes(Path.Combine(Root, "manifest.json"), bytes);
            // The signature covers exactly these bytes, which Publish also returns.
            File.WriteAllText(Path.Combine(Root, "manifest.json.sig"), Sign(bytes));
            return bytes;
        }

        public void Dispose() {
            _listener.Close();
        }
    }

    internal static class Temp {
        public static string Dir() {
            // Eight hex characters of a GUID under <temp>/hs-tests. Nothing here deletes the
            // folders.
            var dir = Path.Combine(Path.GetTempPath(), "hs-tests", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Случайные байты: не сжимаются, блоб лежит как есть.
        public static byte[] Noise(int size, int seed) {
            var data = new byte[size];
            // The same seed always gives the same bytes, so test data can be reproduced.
            new Random(seed).NextBytes(data);
            return data;
        }

        // Папка игры, у которой обновления и сайт — на url (127.0.0.1).
        public static string GameDir(string url) {
            var dir = Dir();
            Directory.CreateDirectory(Path.Combine(dir, "launcher"));
            // url becomes the only patch URL and the base for news.json and status.json, so it
            // must end in "/", as PatchSite.Url does.
            File.WriteAllText(Path.Combine(dir, "launcher", "config.json"), Json.Stringify(new Dictionary<string, object> {
                { "patchUrls", new[] { url } }, { "apiUrl", url + "news.json" }, { "statusUrl", url + "status.json" }
            }));
            return dir;
        }
    }
}
