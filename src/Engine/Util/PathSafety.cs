using System;
using System.IO;
using System.Linq;

namespace Launcher.Engine.Util
{
    public static class PathSafety
    {
        /// <summary>Characters Windows forbids in a file name, besides control characters.</summary>
        private static readonly char[] Forbidden = { '<', '>', ':', '"', '\\', '|', '?', '*' };

        /// <summary>
        /// True only for a relative manifest path ("/" separated) that cannot leave the install
        /// folder: no root or drive, no empty, "." or ".." segment, no forbidden character.
        /// </summary>
        public static bool IsSafeRelativePath(string path)
        {
            // A leading "/" gives an empty first segment, and a drive letter carries ':'.
            return !string.IsNullOrEmpty(path) && path.Split('/').All(segment =>
                segment.Length > 0 && segment != "." && segment != ".." &&
                segment.IndexOfAny(Forbidden) < 0 && !segment.Any(char.IsControl));
        }

        /// <summary>
        /// The full local path of a manifest path under installDir. A path that could leave
        /// installDir throws instead.
        /// </summary>
        public static string ToLocal(string installDir, string relativePath)
        {
            if (!IsSafeRelativePath(relativePath))
                throw new ArgumentException("unsafe path: " + relativePath, nameof(relativePath));
            return Path.Combine(Path.GetFullPath(installDir),
                                relativePath.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
