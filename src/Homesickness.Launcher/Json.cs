/*
 * Wraps JavaScriptSerializer to turn JSON into plain dictionaries, arrays and primitives and back.
 * It also offers lenient accessors that accept a null dictionary or a missing key and return null,
 * an empty sequence or a fallback instead of throwing, so callers can read partly filled
 * documents. Only ParseObject throws, when the root is not a JSON object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Homesickness.Launcher {
    internal static class Json {
        /// <summary>
        /// A new serializer per call, with the length cap raised to int.MaxValue so large payloads
        /// are accepted, and nesting limited to 64 levels.
        /// </summary>
        private static JavaScriptSerializer Serializer() {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }

        public static string Stringify(object value) {
            return Serializer().Serialize(value);
        }

        public static object Parse(string text) {
            return Serializer().DeserializeObject(text);
        }

        public static Dictionary<string, object> ParseObject(string text) {
            return Parse(text) as Dictionary<string, object> ?? throw new FormatException("Ожидался JSON-объект");
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        public static IEnumerable<object> Arr(Dictionary<string, object> d, string key) {
            object v;
            if (d != null && d.TryGetValue(key, out v)) {
                var list = v as IEnumerable;
                // A string is itself enumerable, so it is excluded here; otherwise a string value
                // would be yielded one character at a time.
                if (list != null && !(v is string)) {
                    foreach (var item in list) {
                        yield return item;
                    }
                }
            }
        }

        public static string Str(Dictionary<string, object> d, string key) {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Values Convert cannot turn into a long, such as non-numeric text, give the fallback
        /// instead of an exception.
        /// </summary>
        public static long Long(Dictionary<string, object> d, string key, long fallback = 0) {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) {
                return fallback;
            }
            try {
                return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            } catch {
                return fallback;
            }
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool fallback = false) {
            object v;
            // Only a real JSON boolean counts; the string "true" or a number returns the fallback.
            return d != null && d.TryGetValue(key, out v) && v is bool ? (bool)v : fallback;
        }

        public static List<string> StrList(Dictionary<string, object> d, string key) {
            var result = new List<string>();
            foreach (var item in Arr(d, key)) {
                var text = item as string;
                if (!string.IsNullOrEmpty(text)) {
                    result.Add(text);
                }
            }
            return result;
        }
    }
}
