using System;
using System.IO;

namespace Launcher.UI
{
    /// <summary>
    /// Reads renroTro.ini from a target install: the <c>url</c> key of the
    /// <c>[Release]</c> section.
    /// </summary>
    static class LauncherIni
    {
        /// <summary>
        /// The release URL from the INI, or null if there isn't one
        /// (missing file or missing key).
        /// </summary>
        public static string ReadReleaseUrl(string installDir)
        {
            var path = Path.Combine(installDir, "renroTro.ini");
            if (!File.Exists(path)) return null;
            var inRelease = false;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Any bracketed line ends the [Release] section, so keys in later sections are
                // ignored.
                if (line.StartsWith("["))
                {
                    inRelease = line.Equals("[Release]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inRelease || line.StartsWith(";")) continue;
                var eq = line.IndexOf('=');
                // This skips lines with no '=' and lines that start with '=' and have an empty
                // key.
                if (eq <= 0) continue;
                // The first url key wins. An empty value returns "" rather than null.
                if (line.Substring(0, eq).Trim().Equals("url", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }
    }
}
