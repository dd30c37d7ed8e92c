/*
 * Data contracts that map the release JSON onto fields, using each DataMember Name as the JSON
 * key. ManifestClient deserializes signed bytes into ReleaseManifest, and ManifestValidator
 * enforces the rules these fields must meet. Voices and Languages are optional and are left out on
 * serialization when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Launcher.Engine.Manifest
{
    [DataContract]
    public sealed class ReleaseManifest
    {
        /// <summary>
        /// Format version. It must be between 1 and ManifestValidator.SupportedSchema to be
        /// accepted.
        /// </summary>
        [DataMember(Name = "schema", Order = 1)] public int Schema;
        /// <summary>
        /// Must be at least 1. ManifestClient compares it with the highest sequence already seen to
        /// refuse older releases.
        /// </summary>
        [DataMember(Name = "sequence", Order = 2)] public long Sequence;
        /// <summary>
        /// Free text that the validator does not check.
        /// </summary>
        [DataMember(Name = "released", Order = 3)] public string Released;
        /// <summary>
        /// Base URLs ending in "/". File blobs are fetched from
        /// "&lt;mirror&gt;blobs/&lt;sha256&gt;".
        /// </summary>
        [DataMember(Name = "mirrors", Order = 4)] public List<string> Mirrors;
        [DataMember(Name = "game", Order = 5)] public GameInfo Game;
        /// <summary>
        /// Not checked by the validator.
        /// </summary>
        [DataMember(Name = "links", Order = 6)] public LinkInfo Links;
        /// <summary>
        /// Not checked by the validator.
        /// </summary>
        [DataMember(Name = "download", Order = 7)] public DownloadLimits Download;
        /// <summary>
        /// Optional. When present with files, those files get the same path, size and hash checks
        /// as the game files.
        /// </summary>
        [DataMember(Name = "launcher", Order = 8)] public LauncherInfo Launcher;
        /// <summary>
        /// Must be non-empty with unique safe paths, and it must include the game executable.
        /// </summary>
        [DataMember(Name = "files", Order = 9)] public List<ManifestFile> Files;

        /// <summary>
        /// Optional region packs (one per voice language).
        /// </summary>
        [DataMember(Name = "voices", Order = 10, IsRequired = false, EmitDefaultValue = false)]
        public VoiceCatalog Voices;

        /// <summary>
        /// Not checked by the validator.
        /// </summary>
        [DataMember(Name = "languages", Order = 11, IsRequired = false, EmitDefaultValue = false)]
        public List<string> Languages;
    }

    [DataContract]
    public sealed class VoiceCatalog
    {
        /// <summary>
        /// Default voice language. When set, always a language some pack covers.
        /// </summary>
        [DataMember(Name = "default", Order = 1)] public string Default;
        /// <summary>
        /// Must hold at least one pack when the voices block is present.
        /// </summary>
        [DataMember(Name = "packs", Order = 2)] public List<VoicePack> Packs;
    }

    [DataContract]
    public sealed class VoicePack
    {
        /// <summary>
        /// Letters, digits and dashes only, unique per release ignoring case.
        /// </summary>
        [DataMember(Name = "lang", Order = 1)] public string Lang;
        /// <summary>
        /// Install location, relative to the game folder. Every pack in a
        /// release uses the same path.
        /// </summary>
        [DataMember(Name = "path", Order = 2)] public string Path;
        /// <summary>
        /// Must not be negative.
        /// </summary>
        [DataMember(Name = "size", Order = 3)] public long Size;
        /// <summary>
        /// Lowercase hex SHA-256 of the pack.
        /// </summary>
        [DataMember(Name = "sha256", Order = 4)] public string Sha256;
    }

    [DataContract]
    public sealed class GameInfo
    {
        /// <summary>Path of the game executable, relative to the install folder.</summary>
        [DataMember(Name = "exe", Order = 1)] public string Exe;
        /// <summary>
        /// Passed to the game as its first argument.
        /// </summary>
        [DataMember(Name = "loginHost", Order = 2)] public string LoginHost;
        /// <summary>
        /// Must lie in 1 to 65535 and is passed as the second argument.
        /// </summary>
        [DataMember(Name = "loginPort", Order = 3)] public int LoginPort;
    }

    [DataContract]
    public sealed class LinkInfo
    {
        [DataMember(Name = "homepage", Order = 1)] public string Homepage;
        [DataMember(Name = "news", Order = 2)] public string News;
    }

    [DataContract]
    public sealed class DownloadLimits
    {
        [DataMember(Name = "maxConnections", Order = 1)] public int MaxConnections;
        [DataMember(Name = "maxBytesPerSec", Order = 2)] public long MaxBytesPerSec;
    }

    [DataContract]
    public sealed class LauncherInfo
    {
        [DataMember(Name = "version", Order = 1)] public string Version;
        [DataMember(Name = "files", Order = 2)] public List<ManifestFile> Files;
    }

    [DataContract]
    public sealed class ManifestFile
    {
        /// <summary>
        /// Safe relative path, unique ignoring case within its list.
        /// </summary>
        [DataMember(Name = "path", Order = 1)] public string Path;
        /// <summary>
        /// Expected byte length, which also fixes the preallocated size of the download.
        /// </summary>
        [DataMember(Name = "size", Order = 2)] public long Size;
        /// <summary>
        /// Lowercase hex. The downloader uses it both as the staging file name and as the blob name
        /// on mirrors.
        /// </summary>
        [DataMember(Name = "sha256", Order = 3)] public string Sha256;
    }
}
