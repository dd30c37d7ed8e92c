using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Launcher.Engine.Util
{
    public static class NativeFile
    {
        private const int MOVEFILE_REPLACE_EXISTING = 0x1;
        private const int MOVEFILE_WRITE_THROUGH = 0x8;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        /// <summary>
        /// Moves source over destination in one step, replacing an existing destination, so a
        /// reader sees the old or the new file. Failures throw IOException.
        /// </summary>
        public static void ReplaceMove(string source, string destination)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Off Windows (Mono) File.Replace is a rename(2), which replaces in one step.
                if (File.Exists(destination)) File.Replace(source, destination, null);
                else File.Move(source, destination);
                return;
            }
            if (!MoveFileEx(source, destination, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH))
                throw new IOException(new Win32Exception().Message + ": " + destination);
        }
    }
}
