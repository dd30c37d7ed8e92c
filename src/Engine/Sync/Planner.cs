using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Launcher.Engine.Manifest;
using Launcher.Engine.State;
using Launcher.Engine.Util;

namespace Launcher.Engine.Sync
{
    /// <summary>One manifest file and what is on disk at its path; a missing file has no hash.</summary>
    public sealed class LocalFile
    {
        public ManifestFile Wanted;
        public long Size;
        public long LastWriteUtcTicks;
        public string Sha256;
    }

    public static class LocalScanner
    {
        /// <summary>
        /// A file whose size and write time equal its record in state.Files keeps the recorded
        /// hash without being read, unless repair is set. onBytes adds up to the sum of the
        /// manifest sizes, kept or not.
        /// </summary>
        public static List<LocalFile> Scan(string installDir, List<ManifestFile> files, LauncherState state,
                                           bool repair, Action<long> onBytes, CancellationToken ct)
        {
            var recorded = state.Files
                .Where(f => f?.Path != null)
                .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
            var scanned = new List<LocalFile>();
            foreach (ManifestFile wanted in files)
            {
                ct.ThrowIfCancellationRequested();
                var info = new FileInfo(PathSafety.ToLocal(installDir, wanted.Path));
                var local = new LocalFile { Wanted = wanted };
                long counted = 0;
                if (info.Exists)
                {
                    local.Size = info.Length;
                    local.LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks;
                    if (!repair && recorded.TryGetValue(wanted.Path, out ManagedFile record) &&
                        record.Sha256 != null && record.Size == local.Size &&
                        record.LastWriteUtcTicks == local.LastWriteUtcTicks)
                        local.Sha256 = record.Sha256;
                    else
                        local.Sha256 = Hashing.Sha256File(info.FullName, n => { counted += n; onBytes?.Invoke(n); }, ct);
                }
                // What was not read is made up, so the scan ends at the manifest's total.
                onBytes?.Invoke(wanted.Size - counted);
                scanned.Add(local);
            }
            return scanned;
        }
    }

    public sealed class Plan
    {
        public List<LocalFile> Keep;
        public List<LocalFile> Download;
        /// <summary>Recorded paths the release no longer lists.</summary>
        public List<string> Delete;
    }

    public static class Planner
    {
        /// <summary>
        /// Keeps a file whose local hash equals the wanted one and downloads the rest. Deletes the
        /// paths state.Files recorded that the release no longer lists and that are not protected,
        /// comparing paths case-insensitively as Windows does.
        /// </summary>
        public static Plan Build(List<LocalFile> scanned, IEnumerable<string> protectedPaths, LauncherState state)
        {
            var listed = new HashSet<string>(scanned.Select(s => s.Wanted.Path), StringComparer.OrdinalIgnoreCase);
            listed.UnionWith(protectedPaths);
            return new Plan
            {
                Keep = scanned.Where(s => s.Sha256 == s.Wanted.Sha256).ToList(),
                Download = scanned.Where(s => s.Sha256 != s.Wanted.Sha256).ToList(),
                Delete = state.Files
                    .Where(f => f?.Path != null && !listed.Contains(f.Path))
                    .Select(f => f.Path)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
            };
        }
    }
}
