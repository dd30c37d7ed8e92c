using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.State;
using Launcher.Engine.Util;

namespace Launcher.Engine.Sync
{
    /// <summary>
    /// The local record of which voice pack this install carries. The pack's hash is
    /// recorded next to it, so verification can use the same value the manifest promises.
    /// </summary>
    [DataContract]
    public sealed class VoiceState
    {
        [DataMember(Name = "lang", Order = 1)] public string Lang;
        [DataMember(Name = "path", Order = 2)] public string Path;
        [DataMember(Name = "size", Order = 3)] public long Size;
        [DataMember(Name = "sha256", Order = 4)] public string Sha256;
    }

    /// <summary>
    /// Kept apart from <see cref="Launcher.Engine.State.StateStore"/>, whose Save rewrites
    /// the whole state file from the sync loop's snapshot.
    /// </summary>
    public static class VoiceStore
    {
        /// <summary>
        /// The voice record lives in the state folder but in its own file.
        /// </summary>
        private static string RecordFile(string installDir)
        {
            return Path.Combine(StateStore.StateDir(installDir), "voice.json");
        }

        /// <summary>
        /// A missing, malformed or unreadable record yields null, and EnsureAsync then downloads
        /// the pack again. Other exceptions propagate.
        /// </summary>
        public static VoiceState Load(string installDir)
        {
            try
            {
                var p = RecordFile(installDir);
                if (File.Exists(p)) return Json.FromBytes<VoiceState>(File.ReadAllBytes(p));
            }
            catch (InvalidDataException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Null deletes the record. A non-null state is written to a side file first and then moved
        /// over the record, so a crash mid-write never leaves a partial record.
        /// </summary>
        public static void Save(string installDir, VoiceState state)
        {
            Directory.CreateDirectory(StateStore.StateDir(installDir));
            var path = RecordFile(installDir);
            if (state == null)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Json.ToBytes(state));
            NativeFile.ReplaceMove(tmp, path);
        }
    }

    public sealed class VoiceSyncResult
    {
        /// <summary>Whether this run fetched the pack.</summary>
        public bool Downloaded;
        /// <summary>Whether this run removed the pack (no pack in the manifest, one recorded).</summary>
        public bool Removed;
        /// <summary>Language of the wanted pack — null when the manifest offers none.</summary>
        public string Lang;
    }

    /// <summary>
    /// The engine-side half of the voice pack: one optional file, kept separate from
    /// <see cref="SyncEngine"/>'s main loop and installed with the file-level primitives
    /// (<see cref="Downloader"/>, <see cref="DiskSpace"/>,
    /// <see cref="InstallJournalStore.StagingDir"/>, <see cref="NativeFile"/>).
    /// </summary>
    public static class VoiceSync
    {
        /// <summary>
        /// The default path of the voice pack.
        /// </summary>
        public const string DefaultPath = "AssetPacks/zz_voice.tpa";

        /// <summary>
        /// Every path a language switch or a current manifest's voice catalog could leave
        /// behind. <see cref="SyncEngine"/> feeds it to the planner's protected set, so the
        /// deletion sweep does not remove the pack.
        ///
        /// The path recorded at install time is protected alongside the manifest's own.
        /// </summary>
        public static IEnumerable<string> ProtectedPaths(
            ReleaseManifest manifest, string installDir)
        {
            // DefaultPath is always protected, even when the manifest lists no packs.
            var protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                DefaultPath,
            };
            foreach (var pack in manifest?.Voices?.Packs ?? Enumerable.Empty<VoicePack>())
            {
                if (!string.IsNullOrEmpty(pack.Path)) protectedPaths.Add(pack.Path);
            }
            var recorded = VoiceStore.Load(installDir);
            if (recorded != null && recorded.Path != null) protectedPaths.Add(recorded.Path);
            return protectedPaths;
        }

        /// <summary>
        /// The pack to install for <paramref name="wantedLang"/>, or null when the manifest
        /// has no pack to offer. Empty wants the manifest's <c>default</c>. Nothing here
        /// names a fallback language.
        /// </summary>
        public static VoicePack Resolve(ReleaseManifest manifest, string wantedLang)
        {
            var packs = manifest?.Voices?.Packs;
            if (packs == null || packs.Count == 0) return null;
            // An empty wantedLang falls back to the manifest default. An empty default, or a
            // language the manifest does not list, yields null, and EnsureAsync then removes the
            // installed pack.
            string lang = string.IsNullOrEmpty(wantedLang) ? manifest.Voices.Default : wantedLang;
            if (string.IsNullOrEmpty(lang)) return null;
            return packs.FirstOrDefault(p =>
                string.Equals(p.Lang, lang, StringComparison.OrdinalIgnoreCase));
        }

        private static bool UpToDate(string installDir, VoicePack wanted, VoiceState current)
        {
            // Size alone would accept a replaced file; the recorded hash and path must also
            // match the manifest's.
            string path = PathSafety.ToLocal(installDir, wanted.Path);
            // File.Exists is checked first because FileInfo.Length throws for a missing file. A
            // record with no hash or path never counts as up to date.
            return File.Exists(path) && new FileInfo(path).Length == wanted.Size
                && current != null
                && string.Equals(current.Sha256, wanted.Sha256, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.Path, wanted.Path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Free space the voice pack still needs: its size less what staging already holds.
        /// </summary>
        public static long PendingBytes(string installDir, ReleaseManifest manifest, string wantedLang)
        {
            var wanted = Resolve(manifest, wantedLang);
            if (wanted == null || UpToDate(installDir, wanted, VoiceStore.Load(installDir))) return 0;
            // A 500 MB pack with 120 MB already staged needs 380 MB.
            return wanted.Size
                - InstallJournalStore.StagedBytes(installDir,
                    new ManifestFileRef { Sha256 = wanted.Sha256, Size = wanted.Size });
        }

        public static async Task<VoiceSyncResult> EnsureAsync(
            string installDir, ReleaseManifest manifest, string wantedLang,
            DownloadOptions download, HttpMessageHandler handler,
            Action<long, long> onBytes, CancellationToken ct, Func<string, long> freeBytes = null)
        {
            var result = new VoiceSyncResult();
            var wanted = Resolve(manifest, wantedLang);
            var recorded = VoiceStore.Load(installDir);

            // This branch also covers a wanted language the manifest does not offer.
            if (wanted == null)
            {
                // No pack for this manifest at all, so a recorded one is removed.
                if (recorded == null) return result;
                Remove(installDir, recorded);
                VoiceStore.Save(installDir, null);
                result.Removed = true;
                return result;
            }
            result.Lang = wanted.Lang;
            string dest = PathSafety.ToLocal(installDir, wanted.Path);

            if (UpToDate(installDir, wanted, recorded)) return result;

            // Space is checked before the old pack is removed, so its bytes are not counted as
            // freeable.
            DiskSpace.Ensure(installDir, PendingBytes(installDir, manifest, wantedLang), freeBytes);

            // A pack recorded at another language's path is removed before the new one downloads.
            if (recorded != null && !string.Equals(recorded.Path, wanted.Path, StringComparison.OrdinalIgnoreCase))
                Remove(installDir, recorded);

            string staging = InstallJournalStore.StagingDir(installDir);
            var file = new ManifestFile { Path = wanted.Path, Size = wanted.Size, Sha256 = wanted.Sha256 };
            long done = 0;
            // Without options, the Downloader defaults apply.
            using (var downloader = new Downloader(download ?? new DownloadOptions(), handler))
                await downloader.DownloadAsync(file, manifest.Mirrors, staging, dest,
                    n => { done += n; onBytes?.Invoke(done, wanted.Size); }, ct);

            // The record is written only after the download returns, so an interrupted download is
            // retried on the next run.
            VoiceStore.Save(installDir, new VoiceState
            {
                Lang = wanted.Lang, Path = wanted.Path, Size = wanted.Size, Sha256 = wanted.Sha256,
            });
            result.Downloaded = true;
            return result;
        }

        private static void Remove(string installDir, VoiceState state)
        {
            // A recorded path that fails IsSafeRelativePath is never deleted; it only leaves the
            // file in place.
            if (state == null || state.Path == null || !PathSafety.IsSafeRelativePath(state.Path)) return;
            string path = PathSafety.ToLocal(installDir, state.Path);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
