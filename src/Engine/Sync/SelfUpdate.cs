using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.Util;

namespace Launcher.Engine.Sync
{
    public static class SelfUpdate
    {
        /// <summary>
        /// The launcher.files entry for launcherFile when the release's launcher version is newer
        /// than the running one and the file in installDir does not already have its hash; else
        /// null.
        /// </summary>
        public static ManifestFile Pending(ReleaseManifest manifest, string installDir,
                                           string launcherFile, Version launcherVersion)
        {
            LauncherInfo launcher = manifest.Launcher;
            if (launcher?.Files == null || launcherVersion == null ||
                !Version.TryParse(launcher.Version, out Version offered) || offered <= launcherVersion)
                return null;
            ManifestFile entry = launcher.Files.FirstOrDefault(
                f => string.Equals(f.Path, launcherFile, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            string local = PathSafety.ToLocal(installDir, entry.Path);
            return File.Exists(local) && Hashing.Sha256File(local, null, CancellationToken.None) == entry.Sha256
                ? null : entry;
        }

        /// <summary>Downloads and verifies the entry into the staging folder; returns the verified file.</summary>
        public static async Task<string> DownloadAsync(ManifestFile entry, ReleaseManifest manifest, string installDir,
                                                       DownloadOptions download, HttpMessageHandler handler,
                                                       Action<long> onBytes, CancellationToken ct)
        {
            using (var downloader = new Downloader(download ?? new DownloadOptions(), handler))
                return await downloader.DownloadVerifiedAsync(entry, manifest.Mirrors,
                    InstallJournalStore.StagingDir(installDir), onBytes, ct);
        }

        /// <summary>
        /// Puts the running launcher aside as launcherFile + ".old" (Windows lets a running exe be
        /// renamed, not overwritten) and moves the verified file into its place.
        /// </summary>
        public static void Swap(string installDir, string launcherFile, string updatedFile, Action beforeStep)
        {
            string target = PathSafety.ToLocal(installDir, launcherFile);
            beforeStep?.Invoke();
            if (File.Exists(target)) NativeFile.ReplaceMove(target, target + ".old");
            beforeStep?.Invoke();
            NativeFile.ReplaceMove(updatedFile, target);
        }
    }
}
