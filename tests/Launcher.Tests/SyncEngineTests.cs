/*
 * Runs SyncEngine end to end against a signed in-memory TestRelease in a fresh folder. The tests
 * cover a first install and a no-op second run, deleting dropped files, a forced rehash,
 * recovering a half-finished install, replacing the launcher and refusing when disk space is
 * short. They check both the files on disk and the requests the release logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.State;
using Launcher.Engine.Sync;
using Launcher.Engine.Util;
using Xunit;

namespace Launcher.Tests
{
    public sealed class SyncEngineTests : InDir
    {
        /// <summary>
        /// Records only the phase of each progress report. The lock keeps reports that arrive at
        /// the same time from corrupting the list.
        /// </summary>
        private sealed class Phases : IProgress<SyncProgress>
        {
            public readonly List<SyncPhase> Seen = new List<SyncPhase>();
            public void Report(SyncProgress value) { lock (Seen) Seen.Add(value.Phase); }
        }

        /// <summary>
        /// The release is both the ini URL's server and the HTTP handler, and TestKey.Public is the
        /// only trusted key. Each test can adjust the options through change before the run.
        /// </summary>
        private Task<SyncResult> Run(TestRelease release, Action<SyncOptions> change = null, IProgress<SyncProgress> progress = null)
        {
            var options = new SyncOptions
            {
                InstallDir = Dir, IniUrl = TestRelease.Root + "release.json", Keys = new[] { TestKey.Public },
                Handler = release, LauncherFile = "Launcher.exe", LauncherVersion = new Version(1, 0, 0, 0),
                ReportInterval = TimeSpan.Zero,
            };
            change?.Invoke(options);
            return SyncEngine.RunAsync(options, progress, CancellationToken.None);
        }

        [Fact]
        public async Task EmptyFolderGetsEveryFileAndTheVoicePackThenASecondRunDownloadsNothing()
        {
            var release = new TestRelease(5, "game.exe", "exe", "data/a.txt", "a", "data/same.txt", "a");
            release.AddVoices("en", "en", "de");
            release.Publish();
            var phases = new Phases();

            SyncResult first = await Run(release, progress: phases);

            // There are 3 downloads for four items: game.exe, the "a" blob that data/a.txt and
            // data/same.txt share, and the voice pack. The shared blob is requested once.
            Assert.Equal(3, first.Downloaded);
            Assert.Equal("a", Read("data/same.txt"));
            Assert.Equal("voice en", Read(VoiceSync.DefaultPath));
            Assert.True(first.Voice.Downloaded);
            Assert.Equal(1, release.BlobRequests("data/a.txt"));
            Assert.Equal(5, StateStore.Load(Dir).HighestSequence);
            Assert.Equal(new[] { SyncPhase.Manifest, SyncPhase.Scan, SyncPhase.Download, SyncPhase.Install, SyncPhase.Voice, SyncPhase.Done },
                         phases.Seen.Distinct().ToArray());

            // The first run's request count, used as the baseline for the second run.
            int requests = release.Requests.Count;
            SyncResult second = await Run(release);
            Assert.Equal(0, second.Downloaded);
            Assert.Equal(3, second.Kept);
            Assert.False(second.Voice.Downloaded);
            // The second run only fetches release.json and its .sig, adding 2 requests.
            Assert.Equal(requests + 2, release.Requests.Count);   // release.json and its .sig only
        }

        [Fact]
        public async Task ChangedFileIsFetchedAgainAndDroppedFileDeletedButAProtectedPathStays()
        {
            // VoiceSync.DefaultPath is a managed file here and is dropped by the next release.
            await Run(new TestRelease(1, "game.exe", "exe", "a.txt", "old", "gone.txt", "x", VoiceSync.DefaultPath, "v").Publish());

            var next = new TestRelease(2, "game.exe", "exe", "a.txt", "new");
            next.AddVoices("en", "en");
            SyncResult result = await Run(next.Publish());

            // Only a.txt changed. gone.txt is the one deletion, because the protected voice path
            // is kept.
            Assert.Equal(1, result.Downloaded);
            Assert.Equal(1, result.Deleted);
            Assert.Equal("new", Read("a.txt"));
            Assert.False(File.Exists(Local("gone.txt")));
            Assert.True(File.Exists(Local(VoiceSync.DefaultPath)));
            Assert.DoesNotContain(StateStore.Load(Dir).Files, f => f.Path == "gone.txt");
        }

        [Fact]
        public async Task RepairRehashesAFileWhoseSizeAndTimeWereKept()
        {
            var release = new TestRelease(1, "game.exe", "exe", "a.txt", "good").Publish();
            await Run(release);
            // A whole second, which every file system keeps exactly, recorded by a second run.
            var written = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // The second run records this time, so size and time now match the stored state.
            File.SetLastWriteTimeUtc(Local("a.txt"), written);
            await Run(release);
            // "evil" has the same four bytes as "good" and gets the same time back, so only a hash
            // can tell them apart.
            File.WriteAllText(Local("a.txt"), "evil");
            File.SetLastWriteTimeUtc(Local("a.txt"), written);

            // A normal run trusts the matching size and time and downloads nothing. Repair
            // rehashes and fetches the file again.
            Assert.Equal(0, (await Run(release)).Downloaded);
            Assert.Equal(1, (await Run(release, o => o.Repair = true)).Downloaded);
            Assert.Equal("good", Read("a.txt"));
        }

        [Fact]
        public async Task InstallStoppedHalfWayIsRecoveredByTheNextRunReusingStagedBlobs()
        {
            await Run(new TestRelease(1, "game.exe", "exe", "a.txt", "a1", "b.txt", "b1", "c.txt", "c1").Publish());
            var next = new TestRelease(2, "game.exe", "exe", "a.txt", "a2", "b.txt", "b2").Publish();
            int steps = 0;

            // Step 1 deletes c.txt, step 2 moves a.txt, step 3 would move b.txt.
            await Assert.ThrowsAsync<IOException>(() => Run(next, o => o.BeforeInstallStep = () =>
            {
                // Throwing on the third step leaves c.txt deleted and a.txt moved, but b.txt still
                // old.
                if (++steps == 3) throw new IOException("power cut");
            }));
            Assert.Equal("b1", Read("b.txt"));

            // The next run finishes the interrupted install and reports Recovered.
            SyncResult result = await Run(next);
            Assert.True(result.Recovered);
            Assert.Equal("a2", Read("a.txt"));
            Assert.Equal("b2", Read("b.txt"));
            Assert.False(File.Exists(Local("c.txt")));
            // One request for b.txt's blob over both runs: the blob staged by the failed run is
            // reused.
            Assert.Equal(1, next.BlobRequests("b.txt"));
        }

        [Fact]
        public async Task NewerLauncherVersionReplacesTheLauncherAndKeepsTheOldOne()
        {
            File.WriteAllText(Local("Launcher.exe"), "launcher 1");
            var release = new TestRelease(1, "game.exe", "exe");
            release.Manifest.Launcher = new LauncherInfo
            {
                Version = "1.2", Files = new List<ManifestFile> { release.Blob("Launcher.exe", "launcher 1.2") },
            };
            release.Publish();

            SyncResult result = await Run(release);

            Assert.True(result.LauncherUpdated);
            Assert.Equal("launcher 1.2", Read("Launcher.exe"));
            Assert.Equal("launcher 1", Read("Launcher.exe.old"));
            // The run that swaps the launcher is expected to leave the game files uninstalled.
            Assert.False(File.Exists(Local("game.exe")));
            // Once swapped, the same release is no update for the new version.
            Assert.False((await Run(release, o => o.LauncherVersion = new Version(1, 2))).LauncherUpdated);
        }

        [Fact]
        public async Task TooLittleFreeSpaceStopsBeforeAnyByteIsWritten()
        {
            var release = new TestRelease(1, "game.exe", "exe", "a.txt", "0123456789").Publish();

            // 12 free bytes is fewer than the 13 that game.exe (3) and a.txt (10) hold, so the run
            // must throw before any blob is requested.
            await Assert.ThrowsAsync<DiskSpaceException>(() => Run(release, o => o.FreeBytes = dir => 12));

            Assert.DoesNotContain(release.Requests, r => r.StartsWith("blobs/"));
            Assert.False(File.Exists(Local("a.txt")));
        }
    }
}
