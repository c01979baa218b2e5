/*
 * Holds the launcher's fixed settings and the server addresses it uses, which start from built-in
 * defaults and can be replaced at run time. Version and file paths are read from the running
 * launcher assembly, and local data goes under the user's local application data folder.
 * PatchUrls, ApiUrl and StatusUrl are shared mutable fields: LoadOverrides fills them from
 * config.json, and OverridePatchUrl sets a single patch address. Both methods replace PatchUrls,
 * so whichever runs later decides its value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Homesickness.Launcher {
    // Все константы лаунчера.
    static class AppInfo {
        public const string Title = "Homesickness";
        public const string ExeName = "Homesickness.exe";
        public const string Site = "https://game.example";

        public const string GameExe = "Neuz.exe";
        public const string GameArgs = "";

        public const string StateDirName = "launcher";        // папка настроек внутри папки игры

        // Папка игры по умолчанию — открытая: туда без повышения прав копируется обновление.
        // C:\Program Files и прочие каталоги, где нужны права администратора, не годятся.
        public const string DefaultInstallDir = @"C:\Games\Homesickness";

        public static string Version {
            get {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        public static string ExePath {
            // ExeDir is derived from this path, so both point at the running launcher rather than
            // the current working directory.
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        public static string ExeDir {
            get { return Path.GetDirectoryName(ExePath); }
        }

        // Служебные данные и лог лаунчера.
        public static string LocalDataDir {
            // For example, this gives ...\AppData\Local\Homesickness; nothing here creates the
            // folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Title); }
        }

        // Публичный ключ RSA.
        public const string PublicKeyModulus = "tgVtyIn7bvGGHs5awjEYy-1VPuX8gCZBNtPKztGlJJymthw3aVZlUZSOog5M7i5ScfISiqZ_CeItskPZoE5nEjI94TfececCYs_8y6ZqpQxlfzZcld6PXCD_Q77YHjcLqe5sj3ivJwt0cYbKEd6zYsCb4GEfr-eRjONELiowhUnuUFQffqPTkp0oX6Du_YUIUZRcuFaqs3_K5HUQnzAX7XWmooH4-1eUtti64o66MH-AONoIEB52Mt1OyV2gK_3KBw5XCu2VR9ad9ucVK9xbVZ6RNYIEb5ldtNUYqgniCCgB7y4dcYPpGPBqV1lOTyxNPu1wtX_GyTtpIXgbpC7F_AwAjkCb4mNP3DiPfYExBy8350wgrd-rjvIBITSEt0mMLLDxGTLtffB2H-ZUugb3yIAsb8uqZf4lOO4IMu0eG1YQ86hPJd0ZaOm-cvI3-BaugrAEhSMUgt-3QpuCwzteSyUvaE9Cu6NiLSf0g3EMMjhx7rnREjUR9gqjTyZU_fxt";
        public const string PublicKeyExponent = "AQAB";

        // ---- переопределение через config.json ----
        // Пока config.json не переопределил адреса, действуют значения ниже.
        static readonly string[] DefaultPatchUrls = { "https://game.example/patch/" };
        /// <summary>
        /// Overrides assign a new array rather than editing this one, so the default array itself
        /// stays unchanged.
        /// </summary>
        public static string[] PatchUrls = DefaultPatchUrls;
        public static string ApiUrl = "https://game.example/api/launcher";
        public static string StatusUrl = "https://game.example/api/status";

        // Переопределение всех адресов обновлений одним параметром командной строки.
        // Значение — адрес http(s), а не путь; в конец при необходимости дописывается "/".
        // Остаётся единственный адрес обновлений.
        public static bool PatchUrlsOverridden { get; private set; }

        static bool IsWebUrl(string url) {
            Uri u;
            // Only absolute http or https addresses pass. Null, relative paths and other schemes
            // such as file: return false.
            return Uri.TryCreate(url, UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
        }

        public static void OverridePatchUrl(string url) {
            if (!IsWebUrl(url)) return;
            PatchUrls = new[] { url.EndsWith("/") ? url : url + "/" };
            PatchUrlsOverridden = true;
            Log.Info("Сервер обновлений из командной строки: " + PatchUrls[0]);
        }

        // launcher\config.json — может переопределить patchUrls, apiUrl и statusUrl без
        // новой сборки лаунчера.
        public static void LoadOverrides(string gameDir) {
            var cfg = Path.Combine(gameDir, StateDirName, "config.json");
            // If the file is missing, every address keeps its current value and nothing is logged.
            if (!File.Exists(cfg)) return;
            try {
                var o = Json.ParseObject(File.ReadAllText(cfg));

                // Entries that are not web addresses are dropped. If none remain, PatchUrls is
                // left as it was, so an empty or bad list cannot remove all mirrors.
                var folders = Json.StrList(o, "patchUrls").FindAll(IsWebUrl);
                if (folders.Count > 0) {
                    // This does not check PatchUrlsOverridden, so a command-line address set
                    // earlier is replaced here.
                    PatchUrls = folders.ConvertAll(u => u.EndsWith("/") ? u : u + "/").ToArray();
                }
                string api = Json.Str(o, "apiUrl");
                // Each address is checked on its own; a missing or invalid value keeps the
                // previous one.
                if (IsWebUrl(api)) ApiUrl = api;
                string status = Json.Str(o, "statusUrl");
                if (IsWebUrl(status)) StatusUrl = status;

                Log.Info("config.json: зеркала " + string.Join(", ", PatchUrls));
            } catch (Exception e) {
                // A read or parse failure is only logged. Any address already assigned before the
                // failure stays in effect.
                Log.Error("config.json не прочитан", e);
            }
        }

        // Ссылки по ключам.
        public static readonly Dictionary<string, string> Links = new Dictionary<string, string> {
            { "site", "https://game.example" },
            { "cabinet", "https://game.example/cabinet" },
            { "register", "https://game.example/register" },
            { "news", "https://game.example/news" },
            { "donate", "https://game.example/donate" },
            { "rules", "https://game.example/rules" },
            { "vk", "https://vk.ru/example" },
            { "discord", "https://discord.gg/example" },
            { "directx", "https://www.microsoft.com/download/details.aspx?id=35" },
            { "webview2", "https://go.microsoft.com/fwlink/p/?LinkId=2124703" },
        };
    }
}
