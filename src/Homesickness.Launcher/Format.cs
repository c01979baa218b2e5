/*
 * Turns a byte count into a short size string, choosing the largest 1024-based unit the count
 * reaches.
 */
using System.Globalization;

namespace Homesickness.Launcher {
    internal static class Format {
        private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

        public static string Bytes(long bytes) {
            // With ru-RU, 1610612736 bytes gives "1,5 ГБ"; kilobytes show no decimals, so 1600
            // bytes gives "2 КБ".
            if (bytes >= 1024L * 1024 * 1024) {
                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", Ru) + " ГБ";
            }

            if (bytes >= 1024L * 1024) {
                return (bytes / (1024.0 * 1024)).ToString("0.0", Ru) + " МБ";
            }

            if (bytes >= 1024) {
                return (bytes / 1024.0).ToString("0", Ru) + " КБ";
            }

            return bytes + " Б";
        }
    }
}
