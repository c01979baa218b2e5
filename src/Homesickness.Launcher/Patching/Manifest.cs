/*
 * Parses and checks the update manifest. Parse reads format-1 JSON into a Manifest holding
 * ManifestFile entries, paths to delete, optional notes, the game executable and an optional
 * launcher entry, and it rejects anything beyond fixed size and count limits. SafeRelative
 * normalises every path to forward slashes and refuses forms that could leave or alias within the
 * game folder. Resolve then maps such a path to a full path, refusing anything outside the game
 * folder or inside its launcher subfolder. VerifySignature checks an RSA PKCS#1 SHA-256 signature
 * over raw manifest bytes, not over a parsed object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Homesickness.Launcher.Patching
{
    /// <summary>
    /// Size is the unpacked length and CSize the stored length. Gz marks a compressed blob, and
    /// ReadFile requires CSize to equal Size when Gz is false.
    /// </summary>
    internal sealed class ManifestFile
    {
        public string Path;
        public long Size;
        public string Sha256;
        public long CSize;
        public bool Gz;
        public bool Keep;
        /// <summary>
        /// Blobs are addressed by hash and grouped by its first two hex characters, so hash "ab12…"
        /// maps to "blobs/ab/ab12…". ReadFile guarantees 64 lowercase hex characters.
        /// </summary>
        public string BlobPath => "blobs/" + Sha256.Substring(0, 2) + "/" + Sha256;
    }

    internal sealed class Manifest
    {
        /// <summary>
        /// 8L &lt;&lt; 30 is 8 GiB per file, and 64L &lt;&lt; 30 is 64 GiB across all files.
        /// </summary>
        private const int MaxFiles = 200000;
        private const long MaxFileSize = 8L << 30;
        private const long MaxTotalSize = 64L << 30;

        public long Serial;
        public string Version;
        public string Created;
        /// <summary>
        /// These defaults stay in effect when the manifest has no "game" object.
        /// </summary>
        public string GameExe = "Neuz.exe";
        public string GameArgs = "";
        public ManifestFile Launcher;
        public string LauncherVersion;
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<string> Delete = new List<string>();
        public List<string> Notes = new List<string>();

        /// <summary>
        /// Sums unpacked sizes of Files only, so the launcher entry is not counted.
        /// </summary>
        public long TotalSize => Files.Sum(f => f.Size);

        // Схема манифеста: format = 1.
        public static Manifest Parse(byte[] bytes)
        {
            Dictionary<string, object> root = Json.ParseObject(Encoding.UTF8.GetString(bytes));
            // A missing "format" reads as 0 and is rejected like any other unknown value.
            if (Json.Long(root, "format", 0) != 1)
                throw new InvalidDataException("Неизвестный формат манифеста");

            var m = new Manifest
            {
                Serial = Json.Long(root, "serial", 0),
                Version = Clip(Json.Str(root, "version") ?? "?", 64),
                Created = Json.Str(root, "created"),
            };

            Dictionary<string, object> game = Json.Obj(root, "game");
            if (game != null)
            {
                // The executable path passes the same path checks as every file entry and must end
                // in ".exe".
                m.GameExe = SafeRelative(Json.Str(game, "exe") ?? "Neuz.exe");
                if (!m.GameExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Игра должна запускаться через .exe");
                m.GameArgs = Clip(Json.Str(game, "args") ?? "", 256);
            }

            Dictionary<string, object> launcher = Json.Obj(root, "launcher");
            if (launcher != null)
            {
                m.Launcher = ReadFile(launcher, "Homesickness.exe");
                // Clip passes null through, so LauncherVersion stays null when the field is
                // absent.
                m.LauncherVersion = Clip(Json.Str(launcher, "version"), 32);
            }

            foreach (object item in Json.Arr(root, "files"))
            {
                // Non-object items are skipped, and each object goes through ReadFile's checks.
                if (item is Dictionary<string, object> d)
                    m.Files.Add(ReadFile(d, null));
            }
            foreach (object item in Json.Arr(root, "delete"))
            {
                // Non-string items are ignored, and every delete path is validated by
                // SafeRelative.
                if (item is string s)
                    m.Delete.Add(SafeRelative(s));
            }
            foreach (object item in Json.Arr(root, "notes"))
            {
                // Журнал правок (необязательно): мусор просто пропускается, чтобы старый
                // лаунчер не падал от манифеста с более свежим содержимым.
                if (item is string s && s.Trim().Length > 0 && m.Notes.Count < 30)
                    m.Notes.Add(Clip(s.Trim(), 300));
            }

            // Предел размера манифеста и дубликаты путей.
            if (m.Files.Count > MaxFiles || m.TotalSize > MaxTotalSize)
                throw new InvalidDataException("Манифест слишком большой");
            // Paths are already normalised to forward slashes, so "x\A.dat" and "x/a.dat" count as
            // the same file under this case-insensitive grouping.
            IGrouping<string, ManifestFile> dup = m.Files.GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                                                 .FirstOrDefault(g => g.Count() > 1);
            if (dup != null)
                throw new InvalidDataException("Файл дважды в манифесте: " + dup.Key);
            return m;
        }

        /// <summary>
        /// Cuts to the first max characters, so a 70-character version keeps 64, and null passes
        /// through.
        /// </summary>
        private static string Clip(string s, int max) => s != null && s.Length > max ? s.Substring(0, max) : s;

        /// <summary>
        /// With a null defaultPath the "path" field is required, because SafeRelative throws on
        /// null.
        /// </summary>
        private static ManifestFile ReadFile(Dictionary<string, object> d, string defaultPath)
        {
            var f = new ManifestFile
            {
                Path = SafeRelative(Json.Str(d, "path") ?? defaultPath),
                Size = Json.Long(d, "size", -1),
                Sha256 = (Json.Str(d, "sha256") ?? "").ToLowerInvariant(),
                Gz = Json.Bool(d, "gz", false),
                Keep = Json.Bool(d, "keep", false)
            };
            // "csize" defaults to size, so uncompressed entries may omit it.
            f.CSize = Json.Long(d, "csize", f.Size);
            // Some examples: size 100 with gz false and csize 90 is rejected; size 100 with csize
            // 0 is rejected; size 0 with csize 0 (an empty file) passes. The hash was lowercased
            // above, so only its length and hex digits are tested.
            if (f.Size < 0 || f.Size > MaxFileSize || f.CSize < 0 || f.CSize > MaxFileSize
                || (f.Size > 0 && f.CSize == 0) || (!f.Gz && f.CSize != f.Size)
                || f.Sha256.Length != 64 || f.Sha256.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("Повреждённая запись манифеста: " + f.Path);
            return f;
        }

        // Относительный путь обязан оставаться в папке игры: никаких коротких имён, :, ведущего /, .., пустых сегментов.
        // Короткие имена 8.3 (PROGRA~1 = Program Files) обходили бы проверку служебной папки.
        private static readonly Regex ShortName = new Regex(@"~\d");
        /// <summary>
        /// Windows device names are refused with or without an extension, so "nul.txt" and "COM1"
        /// both fail. Superscript digits are included as well.
        /// </summary>
        private static readonly Regex ReservedName =
            new Regex(@"^(con|prn|aux|nul|com[0-9¹²³]|lpt[0-9¹²³]|conin\$|conout\$)(\..*)?$", RegexOptions.IgnoreCase);

        public static string SafeRelative(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 400)
                throw new InvalidDataException("Недопустимый путь в манифесте");
            // Backslashes become forward slashes so the checks below and the duplicate test in
            // Parse see a single form.
            string norm = path.Replace('\\', '/');
            string[] segs = norm.Split('/');
            // Конечные точку и пробел Windows отбрасывает — это давало бы псевдонимы путей;
            // ведущие пробелы закрываются тем же условием.
            if (norm.StartsWith("/") || norm.Contains(":") || ShortName.IsMatch(norm)
                || norm.IndexOfAny(Path.GetInvalidPathChars()) >= 0
                || norm.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0
                || segs.Any(s => s.Length == 0 || s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" ")
                                 || s.StartsWith(" ") || ReservedName.IsMatch(s)))
                throw new InvalidDataException("Недопустимый путь в манифесте: " + path);
            return norm;
        }

        public static string Resolve(string gameDir, string relative)
        {
            // The trailing separator stops the prefix test from accepting a sibling folder: with
            // the game in "C:\Game", "C:\Game2\x" does not start with "C:\Game\".
            string baseDir = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses any ".." first, so the check applies to the final location.
            string full = Path.GetFullPath(Path.Combine(baseDir, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь вне папки игры: " + relative);
            // launcher\ — служебная папка лаунчера: патч туда не пишет.
            string rel = full.Substring(baseDir.Length);
            // Rejects both "launcher/x.dll" and the bare folder name "launcher", in any letter
            // case.
            if (rel.StartsWith("launcher" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || string.Equals(rel, "launcher", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Путь в служебной папке лаунчера: " + relative);
            return full;
        }

        // Манифест принимается только с подписью вшитого ключа.
        public static bool VerifySignature(byte[] manifest, string signatureBase64)
        {
            // Пустой ключ — сборка без вшитого доверия: обновления отклоняются.
            const string FROZEN_PUBLIC_KEY = "tgVtyIn7bvGGHs5awjEYy-1VPuX8gCZBNtPKztGlJJymthw3aVZlUZSOog5M7i5ScfISiqZ_CeItskPZoE5nEjI94TfececCYs_8y6ZqpQxlfzZcld6PXCD_Q77YHjcLqe5sj3ivJwt0cYbKEd6zYsCb4GEfr-eRjONELiowhUnuUFQffqPTkp0oX6Du_YUIUZRcuFaqs3_K5HUQnzAX7XWmooH4-1eUtti64o66MH-AONoIEB52Mt1OyV2gK_3KBw5XCu2VR9ad9ucVK9xbVZ6RNYIEb5ldtNUYqgniCCgB7y4dcYPpGPBqV1lOTyxNPu1wtX_GyTtpIXgbpC7F_AwAjkCb4mNP3DiPfYExBy8350wgrd-rjvIBITSEt0mMLLDxGTLtffB2H-ZUugb3yIAsb8uqZf4lOO4IMu0eG1YQ86hPJd0ZaOm-cvI3-BaugrAEhSMUgt-3QpuCwzteSyUvaE9Cu6NiLSf0g3EMMjhx7rnREjUR9gqjTyZU_fxt";
            if (string.IsNullOrEmpty(FROZEN_PUBLIC_KEY))
            {
                Log.Error("В сборку не вшит открытый ключ — обновления невозможны (tools/publish/keygen.mjs)", null);
                return false;
            }
            byte[] sig;
            // A null signature is treated as empty and surrounding whitespace is trimmed.
            // Malformed base64 returns false instead of throwing.
            try { sig = Convert.FromBase64String((signatureBase64 ?? "").Trim()); }
            catch (FormatException) { return false; }

            using (var rsa = RSA.Create())
            {
                // The modulus and exponent are stored in base64url without padding and are decoded
                // by FromBase64Url.
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = FromBase64Url(FROZEN_PUBLIC_KEY),
                    Exponent = FromBase64Url("AQAB")
                });
                // The hash covers the exact bytes given, so any change to them, even in
                // whitespace, makes verification fail.
                return rsa.VerifyData(manifest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// Maps '-' and '_' back to '+' and '/' and restores padding. For example, length 6 gives
        /// pad (4 − 2) % 4 = 2 ("=="), and length 8 gives 0.
        /// </summary>
        private static byte[] FromBase64Url(string s)
        {
            string b64 = s.Replace('-', '+').Replace('_', '/');
            int pad = (4 - b64.Length % 4) % 4;
            return Convert.FromBase64String(b64 + new string('=', pad));
        }
    }
}
