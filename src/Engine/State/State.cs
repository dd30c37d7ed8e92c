/*
 * Persists the launcher's sync record (highest accepted manifest sequence, mirror list, and size,
 * timestamp and hash per managed file) as state.json in the _launcher folder of the install
 * directory. Load never fails on a missing, unreadable or malformed file: it falls back to an
 * empty state whose lists are non-null. Save writes the whole record to a .tmp sibling first and
 * then moves it over state.json.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Launcher.Engine.Util;

namespace Launcher.Engine.State
{
    [DataContract]
    public sealed class LauncherState
    {
        /// <summary>
        /// SyncEngine passes this to the manifest fetch and then overwrites it with the accepted
        /// manifest's sequence.
        /// </summary>
        [DataMember(Name = "highestSequence", Order = 1)] public long HighestSequence;
        [DataMember(Name = "mirrors", Order = 2)] public List<string> Mirrors;
        /// <summary>
        /// Rebuilt by SyncEngine from the planner's kept files, keyed case-insensitively by path.
        /// </summary>
        [DataMember(Name = "files", Order = 3)] public List<ManagedFile> Files;
    }

    [DataContract]
    public sealed class ManagedFile
    {
        [DataMember(Name = "path", Order = 1)] public string Path;
        [DataMember(Name = "size", Order = 2)] public long Size;
        [DataMember(Name = "lastWriteUtcTicks", Order = 3)] public long LastWriteUtcTicks;
        [DataMember(Name = "sha256", Order = 4)] public string Sha256;
    }

    public static class StateStore
    {
        public const string FolderName = "_launcher";

        public static string StateDir(string installDir)
        {
            return Path.Combine(installDir, FolderName);
        }

        private static string StateFile(string installDir)
        {
            return Path.Combine(StateDir(installDir), "state.json");
        }

        public static LauncherState Load(string installDir)
        {
            LauncherState s = null;
            try
            {
                string path = StateFile(installDir);
                if (File.Exists(path))
                    s = Json.FromBytes<LauncherState>(File.ReadAllBytes(path));
            }
            catch (InvalidDataException) { s = null; }
            catch (IOException) { s = null; }
            catch (System.UnauthorizedAccessException) { s = null; }
            // Normalizing here lets callers use Mirrors and Files without null checks, including
            // when the JSON lacked those fields.
            s = s ?? new LauncherState();
            s.Mirrors = s.Mirrors ?? new List<string>();
            s.Files = s.Files ?? new List<ManagedFile>();
            return s;
        }

        public static void Save(string installDir, LauncherState state)
        {
            Directory.CreateDirectory(StateDir(installDir));
            string path = StateFile(installDir);
            string tmp = path + ".tmp";
            // A write interrupted here only affects the .tmp file, leaving the previous state.json
            // in place.
            File.WriteAllBytes(tmp, Json.ToBytes(state));
            NativeFile.ReplaceMove(tmp, path);
        }
    }
}
