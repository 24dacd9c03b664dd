using System;
using System.Globalization;

namespace CombatArms.Launcher.Core
{
    /// <summary>Status line and percentage for the download progress.</summary>
    public static class ProgressFormatter
    {
        public static string FormatInstalling(long bytesNow, long totalBytes, double bytesPerSecond, string currentPath)
        {
            return Format("Installing", bytesNow, totalBytes, bytesPerSecond, currentPath);
        }

        public static string FormatUpdating(long bytesNow, long totalBytes, double bytesPerSecond, string currentPath)
        {
            return Format("Updating", bytesNow, totalBytes, bytesPerSecond, currentPath);
        }

        public static int PercentOf(long bytesNow, long totalBytes)
        {
            if (totalBytes <= 0)
                return 100;
            return (int)Math.Max(0, Math.Min(100, bytesNow * 100 / totalBytes));
        }

        private static string Format(string verb, long bytesNow, long totalBytes, double bytesPerSecond, string currentPath)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}... {2}% ({3} of {4}, {5}/s)",
                verb, currentPath, PercentOf(bytesNow, totalBytes), FormatSize(bytesNow), FormatSize(totalBytes), FormatSize(bytesPerSecond));
        }

        private static string FormatSize(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unit = 0;
            while (bytes >= 1024 && unit < units.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }
            return bytes.ToString(unit == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
