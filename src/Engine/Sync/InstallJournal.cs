using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Launcher.Engine.Net;
using Launcher.Engine.State;
using Launcher.Engine.Util;

namespace Launcher.Engine.Sync
{
    /// <summary>The moves and deletes of one install, saved before the first of them runs.</summary>
    [DataContract]
    public sealed class InstallJournal
    {
        [DataMember(Name = "sequence", Order = 1)] public long Sequence;
        [DataMember(Name = "moves", Order = 2)] public List<JournalMove> Moves;
        [DataMember(Name = "deletes", Order = 3)] public List<string> Deletes;
    }

    [DataContract]
    public sealed class JournalMove
    {
        [DataMember(Name = "path", Order = 1)] public string Path;
        [DataMember(Name = "size", Order = 2)] public long Size;
        [DataMember(Name = "sha256", Order = 3)] public string Sha256;
    }

    /// <summary>A staged blob: its hash names the staging files.</summary>
    public sealed class ManifestFileRef
    {
        public string Sha256;
        public long Size;
    }

    public static class InstallJournalStore
    {
        private static string JournalFile(string installDir)
        {
            return Path.Combine(StateStore.StateDir(installDir), "journal.json");
        }

        /// <summary>Where the Downloader stages blobs: .part, .part.ranges and .ready files.</summary>
        public static string StagingDir(string installDir)
        {
            return Path.Combine(StateStore.StateDir(installDir), "staging");
        }

        /// <summary>Written through a side file and a move, like StateStore.Save.</summary>
        public static void Save(string installDir, InstallJournal journal)
        {
            Directory.CreateDirectory(StateStore.StateDir(installDir));
            string path = JournalFile(installDir);
            File.WriteAllBytes(path + ".tmp", Json.ToBytes(journal));
            NativeFile.ReplaceMove(path + ".tmp", path);
        }

        /// <summary>Null when there is no journal, or none that can be read.</summary>
        public static InstallJournal Load(string installDir)
        {
            string path = JournalFile(installDir);
            try
            {
                return File.Exists(path) ? Json.FromBytes<InstallJournal>(File.ReadAllBytes(path)) : null;
            }
            catch (InvalidDataException) { return null; }
        }

        /// <summary>
        /// Deletes the journal's Deletes, then, unless deleteOnly, moves each staged blob to its
        /// paths and records them in state.Files; then saves the state and removes the journal.
        /// Returns how many files it deleted.
        /// </summary>
        public static int Apply(string installDir, InstallJournal journal, LauncherState state,
                                bool deleteOnly, Action beforeStep, CancellationToken ct)
        {
            int deleted = 0;
            foreach (string path in journal.Deletes ?? new List<string>())
            {
                ct.ThrowIfCancellationRequested();
                beforeStep?.Invoke();
                string local = PathSafety.ToLocal(installDir, path);
                if (File.Exists(local))
                {
                    File.Delete(local);
                    deleted++;
                }
                state.Files.RemoveAll(f => string.Equals(f?.Path, path, StringComparison.OrdinalIgnoreCase));
            }

            List<JournalMove> moves = deleteOnly ? new List<JournalMove>() : journal.Moves ?? new List<JournalMove>();
            string staging = StagingDir(installDir);
            for (int i = 0; i < moves.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                beforeStep?.Invoke();
                JournalMove move = moves[i];
                string source = Downloader.ReadyPath(staging, move.Sha256);
                // A blob that a later path still needs is copied, and the last path takes it.
                if (moves.Skip(i + 1).Any(m => m.Sha256 == move.Sha256))
                {
                    File.Copy(source, source + ".copy", true);
                    source += ".copy";
                }
                string local = PathSafety.ToLocal(installDir, move.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                NativeFile.ReplaceMove(source, local);
                var info = new FileInfo(local);
                state.Files.RemoveAll(f => string.Equals(f?.Path, move.Path, StringComparison.OrdinalIgnoreCase));
                state.Files.Add(new ManagedFile
                {
                    Path = move.Path, Size = info.Length,
                    LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks, Sha256 = move.Sha256,
                });
            }

            StateStore.Save(installDir, state);
            File.Delete(JournalFile(installDir));
            return deleted;
        }

        /// <summary>Removes staged files whose hash (the name before the first '.') is not in the set.</summary>
        public static void CleanStaging(string installDir, ISet<string> hashes)
        {
            string staging = StagingDir(installDir);
            if (!Directory.Exists(staging)) return;
            foreach (string file in Directory.GetFiles(staging))
            {
                string name = Path.GetFileName(file);
                int dot = name.IndexOf('.');
                if (!hashes.Contains(dot < 0 ? name : name.Substring(0, dot))) File.Delete(file);
            }
        }

        /// <summary>
        /// Bytes already staged for a blob: the whole size when it is ready, the done bytes of a
        /// partial download that the Downloader would resume, else 0.
        /// </summary>
        public static long StagedBytes(string installDir, ManifestFileRef blob)
        {
            string staging = StagingDir(installDir);
            string ready = Downloader.ReadyPath(staging, blob.Sha256);
            if (File.Exists(ready) && new FileInfo(ready).Length == blob.Size) return blob.Size;
            string part = Path.Combine(staging, blob.Sha256 + ".part");
            string ranges = part + ".ranges";
            if (!File.Exists(part) || !File.Exists(ranges) || new FileInfo(part).Length != blob.Size) return 0;
            try
            {
                // Each line of the ranges file is "start length done".
                long done = File.ReadAllLines(ranges).Where(l => l.Length > 0)
                    .Sum(l => long.Parse(l.Split(' ')[2], CultureInfo.InvariantCulture));
                return Math.Max(0, Math.Min(done, blob.Size));
            }
            catch (FormatException) { return 0; }
            catch (IndexOutOfRangeException) { return 0; }
        }
    }
}
