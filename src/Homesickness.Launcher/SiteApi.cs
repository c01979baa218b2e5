/*
 * Fetches the site's news object and the server status for the launcher page, and keeps a copy in
 * site.json in the state folder. The status reply is nested under the status key of the news
 * object, so one cached file holds both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Homesickness.Launcher.Patching;

namespace Homesickness.Launcher {
    // Новости и состояние сервера для страницы.
    internal static class SiteApi {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        public static async Task<Dictionary<string, object>> FetchAsync(CancellationToken ct) {
            // The two requests run one after the other, each with its own 20-second limit; if
            // either fails, the exception reaches the caller and no data is returned.
            var data = Json.ParseObject(await Http.GetStringAsync(AppInfo.ApiUrl, Timeout, ct).ConfigureAwait(false));
            data["status"] = Json.ParseObject(await Http.GetStringAsync(AppInfo.StatusUrl, Timeout, ct).ConfigureAwait(false));
            return data;
        }

        public static void SaveCache(string stateDir, Dictionary<string, object> data) {
            try {
                File.WriteAllText(Path.Combine(stateDir, "site.json"), Json.Stringify(data), new UTF8Encoding(false));
            } catch (Exception ex) {
                Log.Error("Не удалось сохранить site.json", ex);
            }
        }

        public static Dictionary<string, object> LoadCache(string stateDir) {
            var file = Path.Combine(stateDir, "site.json");
            try {
                // Null means no usable cache: the file is missing, or reading or parsing it threw.
                return File.Exists(file) ? Json.ParseObject(File.ReadAllText(file, Encoding.UTF8)) : null;
            } catch (Exception ex) {
                Log.Error("site.json не прочитан", ex);
                return null;
            }
        }
    }
}
