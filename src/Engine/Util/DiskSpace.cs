using System;
using System.IO;
using System.Linq;

namespace Launcher.Engine.Util
{
    public static class DiskSpace
    {
        /// <summary>
        /// Throws DiskSpaceException when neededBytes is more than the free bytes of dir's drive.
        /// freeBytes, when not null, answers that figure in place of the drive.
        /// </summary>
        public static void Ensure(string dir, long neededBytes, Func<string, long> freeBytes)
        {
            if (neededBytes <= 0) return;
            long free = freeBytes != null ? freeBytes(dir) : DriveOf(dir).AvailableFreeSpace;
            if (neededBytes > free)
                throw new DiskSpaceException(string.Format("{0:N0} bytes are needed in {1}, but only {2:N0} are free",
                                                           neededBytes, dir, free));
        }

        private static DriveInfo DriveOf(string dir)
        {
            // The drive whose root is the longest prefix of the path: "C:\" on Windows, the mount
            // point that holds the folder elsewhere.
            char sep = Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(dir).TrimEnd(sep) + sep;
            return DriveInfo.GetDrives()
                .Select(d => new { Drive = d, Root = d.RootDirectory.FullName.TrimEnd(sep) + sep })
                .Where(d => full.StartsWith(d.Root, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Root.Length)
                .First().Drive;
        }
    }

    public sealed class DiskSpaceException : Exception
    {
        public DiskSpaceException(string message) : base(message)
        {
        }
    }
}
