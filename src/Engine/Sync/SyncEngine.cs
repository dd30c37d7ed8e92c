/*
 * Runs one sync pass: finish the deletes of an interrupted install, fetch the manifest with the
 * trusted keys, then either replace the launcher itself and stop, or scan local files, plan keeps,
 * downloads and deletes, fetch missing blobs into staging in parallel, install them through a
 * saved journal and finally sync the voice pack. LauncherState is loaded once and saved after the
 * manifest is accepted and again after the keep set is merged, both before any download. One
 * Reporter serves every stage, throttling byte-level reports while forced phase changes pass. The
 * journal-driven install runs with CancellationToken.None; the stages before it and the voice step
 * take the caller's token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.State;
using Launcher.Engine.Util;

namespace Launcher.Engine.Sync
{
    public static class SyncEngine
    {
        // Rate-limits progress reports to the given interval. Byte-driven reports call this
        // with `force: false`; phase transitions are forced so that none of them is dropped.
        private sealed class Reporter
        {
            private readonly IProgress<SyncProgress> progress;
            private readonly TimeSpan interval;
            /// <summary>
            /// The stopwatch doubles as the lock object guarding last.
            /// </summary>
            private readonly Stopwatch clock = Stopwatch.StartNew();
            /// <summary>
            /// The report's UI-side handler may be slow, so progress.Report runs outside
            /// the lock and never holds up other reporters.
            /// </summary>
            private TimeSpan last = TimeSpan.MinValue;

            public Reporter(IProgress<SyncProgress> progress, TimeSpan interval)
            {
                this.progress = progress;
                this.interval = interval;
            }

            public void Report(SyncProgress value, bool force = false)
            {
                if (progress == null) return;
                lock (clock)
                {
                    var now = clock.Elapsed;
                    // Example with a 100 ms interval: after a report at 1.00 s, an unforced call
                    // at 1.05 s is dropped and one at 1.10 s goes through and becomes the new
                    // last.
                    if (!force && now - last < interval) return;
                    last = now;
                }
                progress.Report(value);
            }
        }

        public static async Task<SyncResult> RunAsync(
            SyncOptions options, IProgress<SyncProgress> progress, CancellationToken ct)
        {
            var reporter = new Reporter(progress, options.ReportInterval);
            var state = StateStore.Load(options.InstallDir);

            // Recover before anything else: a journal left by an interrupted install has its
            // deletes applied first.
            InstallJournal pending = InstallJournalStore.Load(options.InstallDir);
            // The count of deletes recovered here is carried into the result's Deleted total.
            int recoveredDeletes = pending == null ? 0
                : InstallJournalStore.Apply(options.InstallDir, pending, state, deleteOnly: true,
                                            beforeStep: options.BeforeInstallStep, ct: ct);

            reporter.Report(new SyncProgress { Phase = SyncPhase.Manifest }, force: true);
            FetchedManifest fetched;
            using (var client = new ManifestClient(options.Handler))
            {
                var sources = ManifestSources.Build(options.IniUrl, state, options.BakedUrl);
                fetched = await client.FetchAsync(sources, options.Keys,
                                                  state.HighestSequence, ct);
            }
            var manifest = fetched.Manifest;

            options.ManifestReady?.Invoke(manifest);

            // Sequence and mirrors are saved before any download, so a later failure in this run
            // still leaves them recorded.
            state.HighestSequence = manifest.Sequence;
            state.Mirrors = manifest.Mirrors.ToList();
            StateStore.Save(options.InstallDir, state);

            // Every hash the manifest still references; staged blobs outside this set are cleaned.
            var referencedHashes = new HashSet<string>(
                manifest.Files.Select(f => f.Sha256)
                    .Concat(manifest.Voices?.Packs?.Select(p => p.Sha256) ?? Enumerable.Empty<string>())
                    .Concat(manifest.Launcher?.Files?.Select(f => f.Sha256) ?? Enumerable.Empty<string>())
                    .Where(s => s != null)
                    .Select(s => s.ToLowerInvariant()));

            // Hashes are lowercased and nulls dropped above, and voice and launcher hashes are
            // included, so their staged blobs survive this cleanup.
            InstallJournalStore.CleanStaging(options.InstallDir, referencedHashes);

            ManifestFile launcherEntry = SelfUpdate.Pending(
                manifest, options.InstallDir, options.LauncherFile, options.LauncherVersion);

            if (launcherEntry != null)
            {
                // Requires twice the launcher entry's size free; a 40 MB launcher needs 80 MB.
                DiskSpace.Ensure(options.InstallDir, 2L * launcherEntry.Size, options.FreeBytes);

                long got = 0;
                string updated = await SelfUpdate.DownloadAsync(
                    launcherEntry, manifest, options.InstallDir, options.Download, options.Handler,
                    n => { got += n; reporter.Report(new SyncProgress
                    {
                        Phase = SyncPhase.Download, File = launcherEntry.Path,
                        CurrentDone = got, CurrentTotal = launcherEntry.Size,
                        TotalDone = got, TotalTotal = launcherEntry.Size,
                    }); }, ct);

                // A cancel that lands after the download must not start the swap.
                ct.ThrowIfCancellationRequested();
                SelfUpdate.Swap(options.InstallDir, options.LauncherFile, updated, options.BeforeInstallStep);

                reporter.Report(new SyncProgress
                {
                    Phase = SyncPhase.Done,
                    CurrentDone = 1, CurrentTotal = 1, TotalDone = 1, TotalTotal = 1,
                }, force: true);

                // Returning here skips the game-file scan, download and voice stages; Downloaded,
                // Kept and Deleted keep their default values.
                return new SyncResult
                {
                    Manifest = manifest,
                    Recovered = pending != null,
                    LauncherUpdated = true,
                };
            }

            // The scan runs on the thread pool; its progress total is the sum of all manifest file
            // sizes, e.g. files of 3 and 5 bytes give a total of 8.
            var localFiles = await Task.Run(() =>
            {
                long localBytes = manifest.Files.Sum(f => f.Size);
                long localDone = 0;
                return LocalScanner.Scan(options.InstallDir, manifest.Files, state, options.Repair,
                    n => { localDone += n; reporter.Report(new SyncProgress
                    {
                        Phase = SyncPhase.Scan,
                        TotalDone = localDone, TotalTotal = localBytes,
                        CurrentDone = localDone, CurrentTotal = localBytes,
                    }); }, ct);
            }, ct);

            // Launcher files and voice pack paths are not in manifest.Files, so they are protected
            // to keep the plan from deleting them.
            IEnumerable<string> launcherManaged = manifest.Launcher?.Files?.Select(f => f.Path)
                                                 ?? Enumerable.Empty<string>();
            var plan = Planner.Build(localFiles,
                protectedPaths: launcherManaged.Concat(VoiceSync.ProtectedPaths(manifest, options.InstallDir)),
                state: state);

            // Null entries and paths are dropped; duplicate paths differing only in case collapse
            // to the last one, then each kept file overwrites its entry with fresh size, timestamp
            // and hash.
            var stateEntries = state.Files
                .Where(f => f?.Path != null)
                .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
            foreach (var keep in plan.Keep)
            {
                stateEntries[keep.Wanted.Path] = new ManagedFile
                {
                    Path = keep.Wanted.Path, Size = keep.Size,
                    LastWriteUtcTicks = keep.LastWriteUtcTicks, Sha256 = keep.Sha256,
                };
            }
            state.Files = new List<ManagedFile>(stateEntries.Values);
            StateStore.Save(options.InstallDir, state);

            // Staged bytes count against the deficit: after a cancel this second run is
            // expected to finish with almost nothing to transfer — requiring full free
            // space again would be wrong. Only the planned deficit is checked, once, before
            // any byte is written.
            var blobs = plan.Download.GroupBy(d => d.Wanted.Sha256)
                .Select(g => g.First().Wanted).ToList();
            // Blobs are distinct by hash, so two paths sharing content download once; a 100 MB
            // blob with 60 MB already staged adds 40 MB to the deficit.
            long missing = blobs.Sum(b => b.Size -
                InstallJournalStore.StagedBytes(options.InstallDir,
                    new ManifestFileRef { Sha256 = b.Sha256, Size = b.Size }))
                + VoiceSync.PendingBytes(options.InstallDir, manifest, options.Language);
            DiskSpace.Ensure(options.InstallDir, missing, options.FreeBytes);

            // With a baked value of 8, a manifest value of 4 gives 4, 16 gives 8, and 0 or no
            // download section keeps 8; a baked 0 with manifest 4 gives 1.
            var downloadOptions = new DownloadOptions
            {
                // The manifest's value can only lower the connection ceiling; the baked value
                // remains when the field is absent or 0.
                MaxConnections = manifest.Download != null && manifest.Download.MaxConnections > 0
                    ? Math.Min(manifest.Download.MaxConnections, Math.Max(1, options.Download.MaxConnections))
                    : options.Download.MaxConnections,
                SplitThreshold = options.Download.SplitThreshold,
                MaxRangesPerFile = options.Download.MaxRangesPerFile,
                RetriesPerMirror = options.Download.RetriesPerMirror,
                HashAttempts = options.Download.HashAttempts,
                Backoff = options.Download.Backoff,
            };
            string staging = InstallJournalStore.StagingDir(options.InstallDir);
            // Totals count each distinct blob once, matching what is actually fetched.
            long totalDownload = blobs.Sum(b => b.Size);
            long totalDone = 0;
            int filesDone = 0;
            int deleted = recoveredDeletes;
            // Guards the counters shared by the concurrent blob tasks so each report sees
            // consistent values.
            var gate = new object();

            // Cancelling the linked source stops the sibling downloads without cancelling the
            // caller's token.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var downloader = new Downloader(downloadOptions, options.Handler))
            {
                // ToList starts every blob task once; enumerating tasks again in the catch below
                // does not restart downloads.
                var tasks = blobs.Select(async blob =>
                {
                    long fileDone = 0;
                    try
                    {
                        // The verified blob lands in the staging directory, not at its final path;
                        // the install journal's moves place it later.
                        await downloader.DownloadVerifiedAsync(blob, manifest.Mirrors, staging, n =>
                        {
                            lock (gate)
                            {
                                fileDone += n;
                                totalDone += n;
                                reporter.Report(new SyncProgress
                                {
                                    Phase = SyncPhase.Download, File = blob.Path,
                                    CurrentDone = fileDone, CurrentTotal = blob.Size,
                                    TotalDone = totalDone, TotalTotal = totalDownload,
                                    FilesDone = filesDone, FilesTotal = blobs.Count,
                                });
                            }
                        }, linked.Token);
                        // This completion report is not forced and may be throttled; the forced
                        // Done report at the end still arrives.
                        lock (gate)
                        {
                            filesDone++;
                            reporter.Report(new SyncProgress
                            {
                                Phase = SyncPhase.Download, File = blob.Path,
                                CurrentDone = blob.Size, CurrentTotal = blob.Size,
                                TotalDone = totalDone, TotalTotal = totalDownload,
                                FilesDone = filesDone, FilesTotal = blobs.Count,
                            });
                        }
                    }
                    catch
                    {
                        linked.Cancel();   // one confirmed failure stops the rest
                        throw;
                    }
                }).ToList();

                try
                {
                    await Task.WhenAll(tasks);   // Task.WhenAll, not Task.WhenAny
                }
                catch
                {
                    // The first failure that is not a cancellation wins over the cancellations
                    // it triggered; when there is none, the original exception is rethrown.
                    Exception primary = tasks.Where(t => t.IsFaulted)
                        .Select(t => t.Exception.InnerException)
                        .FirstOrDefault(e => !(e is OperationCanceledException));
                    // Example: one blob fails with an IOException and the linked cancel makes the
                    // others throw cancellations; the IOException is rethrown with its original
                    // stack, unless the caller cancelled, which wins.
                    if (primary != null && !ct.IsCancellationRequested)
                        ExceptionDispatchInfo.Capture(primary).Throw();
                    ct.ThrowIfCancellationRequested();
                    // Reached when every failure was a cancellation and the caller did not cancel;
                    // rethrows what Task.WhenAll surfaced.
                    throw;
                }
            }

            // With nothing to move or delete, no journal is written.
            if (plan.Download.Count > 0 || plan.Delete.Count > 0)
            {
                // Last point where the caller's cancellation can stop the pass before the install
                // starts.
                ct.ThrowIfCancellationRequested();
                reporter.Report(new SyncProgress
                {
                    Phase = SyncPhase.Install,
                    CurrentDone = 0, CurrentTotal = 1, TotalDone = 0, TotalTotal = 1,
                }, force: true);
                // Moves are per planned path, not per distinct blob, so one staged blob can be
                // placed at several paths.
                var install = new InstallJournal
                {
                    Sequence = manifest.Sequence,
                    Moves = plan.Download.Select(d => new JournalMove
                    {
                        Path = d.Wanted.Path, Size = d.Wanted.Size, Sha256 = d.Wanted.Sha256,
                    }).ToList(),
                    Deletes = plan.Delete.ToList(),
                };
                // Saving before applying means an interruption during Apply leaves this journal
                // for the recovery step at the start of the next run.
                InstallJournalStore.Save(options.InstallDir, install);

                // No cancellation here: once the journal is saved the install finishes forward,
                // same as SelfUpdate.Swap.
                deleted += InstallJournalStore.Apply(options.InstallDir, install, state, deleteOnly: false,
                                    beforeStep: options.BeforeInstallStep, ct: CancellationToken.None);
            }

            // The voice pack installs after the game files.
            VoiceSyncResult voice = await VoiceSync.EnsureAsync(
                options.InstallDir, manifest, options.Language,
                downloadOptions, options.Handler,
                (done, size) => reporter.Report(new SyncProgress
                {
                    Phase = SyncPhase.Voice, File = VoiceSync.DefaultPath,
                    CurrentDone = done, CurrentTotal = size,
                    TotalDone = done, TotalTotal = size,
                }),
                ct, options.FreeBytes);

            reporter.Report(new SyncProgress
            {
                Phase = SyncPhase.Done,
                CurrentDone = 1, CurrentTotal = 1, TotalDone = 1, TotalTotal = 1,
            }, force: true);
            // Downloaded counts planned paths rather than distinct blobs, and Deleted includes the
            // deletes recovered at the start.
            return new SyncResult
            {
                Manifest = manifest,
                Downloaded = plan.Download.Count,
                Kept = plan.Keep.Count,
                Deleted = deleted,
                Recovered = pending != null,
                Voice = voice,
            };
        }
    }
}
