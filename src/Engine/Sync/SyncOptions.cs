using System;
using System.Collections.Generic;
using System.Net.Http;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.Signing;

namespace Launcher.Engine.Sync
{
    public sealed class SyncOptions
    {
        public string InstallDir;
        /// <summary>The release URL from renroTro.ini, tried first; null when there is none.</summary>
        public string IniUrl;
        /// <summary>The release URL compiled into the launcher, tried last.</summary>
        public string BakedUrl;
        public IReadOnlyList<TrustedKey> Keys;
        /// <summary>Hashes every file again, ignoring recorded sizes and write times.</summary>
        public bool Repair;
        /// <summary>The voice language wanted; empty takes the release's default.</summary>
        public string Language;
        /// <summary>The running launcher's file name in InstallDir, and its version.</summary>
        public string LauncherFile;
        public Version LauncherVersion;
        /// <summary>Called with the verified release before any file work.</summary>
        public Action<ReleaseManifest> ManifestReady;
        /// <summary>Null uses the real network.</summary>
        public HttpMessageHandler Handler;
        public DownloadOptions Download = new DownloadOptions();
        public TimeSpan ReportInterval = TimeSpan.FromMilliseconds(100);
        /// <summary>Called before each install step, so a test can stop an install half way.</summary>
        public Action BeforeInstallStep;
        /// <summary>Answers the free bytes of a folder's drive in place of the drive; null asks the drive.</summary>
        public Func<string, long> FreeBytes;
    }

    public enum SyncPhase
    {
        Manifest,
        Scan,
        Download,
        Install,
        Voice,
        Done,
    }

    public sealed class SyncProgress
    {
        public SyncPhase Phase;
        public string File;
        public long CurrentDone;
        public long CurrentTotal;
        public long TotalDone;
        public long TotalTotal;
        public int FilesDone;
        public int FilesTotal;
    }

    public sealed class SyncResult
    {
        public ReleaseManifest Manifest;
        /// <summary>Planned paths downloaded, files kept as they were, and files deleted.</summary>
        public int Downloaded;
        public int Kept;
        public int Deleted;
        /// <summary>Whether a journal left by an interrupted install was found.</summary>
        public bool Recovered;
        public bool LauncherUpdated;
        public VoiceSyncResult Voice;
    }
}
