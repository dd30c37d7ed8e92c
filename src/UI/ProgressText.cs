using System;
using System.Globalization;

namespace Launcher.UI
{
    /// <summary>
    /// Sizes, speeds and time left as the status line shows them.
    /// </summary>
    internal static class ProgressText
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB" };

        public static string Size(long bytes)
        {
            if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            double value = bytes;
            var unit = -1;
            // 1024-based; stops at the last unit however large the value.
            do
            {
                value /= 1024;
                unit++;
            }
            while (value >= 1024 && unit < Units.Length - 1);
            return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        public static string Speed(double bytesPerSecond)
        {
            return Size((long)bytesPerSecond) + "/s";
        }

        public static string TimeLeft(long bytesLeft, double bytesPerSecond)
        {
            if (bytesPerSecond <= 0) return "";
            // Rounded up, so the line does not read "0 s left" while bytes remain.
            var seconds = (long)Math.Ceiling(Math.Max(0, bytesLeft) / bytesPerSecond);
            if (seconds < 60) return seconds + " s left";
            var minutes = seconds / 60;
            if (minutes < 60) return minutes + " min left";
            return minutes / 60 + " h " + minutes % 60 + " min left";
        }
    }
}
