/*
 * Downloads one manifest file from a list of mirrors into a staging folder. It writes to
 * "<sha>.part", split into byte ranges fetched in parallel, then checks the SHA-256 and renames
 * the result to "<sha>.ready". Each range's progress is saved to "<sha>.part.ranges", so an
 * interrupted download resumes where it stopped. One semaphore caps concurrent requests across
 * every call on the same Downloader. Each range tries the mirrors in order with retries and
 * backoff. A hash mismatch discards everything and starts over up to HashAttempts times, taking
 * back the reported progress through a negative onBytes call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.Util;

namespace Launcher.Engine.Net
{
    public sealed class DownloadOptions
    {
        public int MaxConnections = 4;
        /// <summary>
        /// Files of 64 MiB or more are split into MaxRangesPerFile ranges. Smaller files use a
        /// single range.
        /// </summary>
        public long SplitThreshold = 64L * 1024 * 1024;
        public int MaxRangesPerFile = 4;
        /// <summary>
        /// Tries per mirror, per range, before moving to the next mirror.
        /// </summary>
        public int RetriesPerMirror = 3;
        public int HashAttempts = 3;
        /// <summary>
        /// Delay before retry number attempt: 2 s for attempt 1, 4 s for attempt 2. The first try
        /// is never delayed.
        /// </summary>
        public Func<int, TimeSpan> Backoff = attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt));
    }

    public sealed class Downloader : IDisposable
    {
        private readonly HttpClient http;
        private readonly SemaphoreSlim slots;
        private readonly DownloadOptions options;

        public Downloader(DownloadOptions options, HttpMessageHandler handler = null)
        {
            this.options = options;
            // Raises a process-wide limit, so it affects every HTTP connection in the process, not
            // just this downloader.
            if (ServicePointManager.DefaultConnectionLimit < 32)
                ServicePointManager.DefaultConnectionLimit = 32;
            http = handler == null ? new HttpClient() : new HttpClient(handler, false);
            // No overall timeout, because large bodies stream for a long time. Only ct stops a
            // transfer.
            http.Timeout = Timeout.InfiniteTimeSpan;
            // At least one slot, even when MaxConnections is 0 or negative.
            slots = new SemaphoreSlim(Math.Max(1, options.MaxConnections));
        }

        /// <summary>
        /// Named by content hash, so two files with the same content share one staging file.
        /// </summary>
        public static string ReadyPath(string stagingDir, string sha256)
        {
            return Path.Combine(stagingDir, sha256 + ".ready");
        }

        /// Verifies against file.Sha256, then moves the result to finalPath.
        public async Task DownloadAsync(ManifestFile file, IReadOnlyList<string> mirrors,
                                        string stagingDir, string finalPath,
                                        Action<long> onBytes, CancellationToken ct)
        {
            string verified = await DownloadVerifiedAsync(file, mirrors, stagingDir, onBytes, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath));
            // The verified staging file is moved, not copied, so it is gone from staging
            // afterwards.
            NativeFile.ReplaceMove(verified, finalPath);
        }

        /// Verifies against file.Sha256 and returns the verified staging file.
        /// onBytes(n) is called with n > 0 for bytes that were fetched and
        /// with n < 0 to take back bytes counted into a hash attempt that failed.
        public async Task<string> DownloadVerifiedAsync(ManifestFile file, IReadOnlyList<string> mirrors,
                                                        string stagingDir,
                                                        Action<long> onBytes, CancellationToken ct)
        {
            Directory.CreateDirectory(stagingDir);
            string ready = ReadyPath(stagingDir, file.Sha256);
            string part = Path.Combine(stagingDir, file.Sha256 + ".part");
            string progressFile = part + ".ranges";

            // A complete verified file survived from an earlier cycle.
            if (File.Exists(ready) &&
                new FileInfo(ready).Length == file.Size &&
                Hashing.Sha256File(ready, null, ct) == file.Sha256)
            {
                // Nothing is fetched here, but the whole size is reported so progress totals still
                // add up.
                onBytes?.Invoke(file.Size);
                return ready;
            }
            // A ready file with the wrong size or hash is discarded before downloading again.
            if (File.Exists(ready)) File.Delete(ready);

            int hashAttempt = 1;
            while (true)
            {
                // Resumes from saved progress when it is consistent, and otherwise creates a fresh
                // preallocated part file.
                List<RangeState> ranges = LoadOrCreate(part, progressFile, file.Size);
                long resumedBytes = ranges.Sum(r => r.Done);
                long reported = resumedBytes;
                // Bytes already on disk are counted up front. reported tracks the full total so a
                // failed hash can take all of it back.
                onBytes?.Invoke(resumedBytes);

                var gate = new object();
                // Ranges save concurrently, and the lock keeps two writers off the temporary
                // progress file.
                Action save = delegate { lock (gate) SaveRanges(progressFile, ranges); };
                Action<long> count = delegate(long n)
                {
                    Interlocked.Add(ref reported, n);
                    onBytes?.Invoke(n);
                };

                // Only unfinished ranges are started. A zero-size file has no ranges and goes
                // straight to the hash check.
                var work = ranges.Where(r => r.Done < r.Length)
                                 .Select(r => FetchRangeAsync(file, mirrors, part, r, count, save, ct));
                // If any range fails, its exception propagates. The part and progress files stay
                // behind for the next call to resume.
                await Task.WhenAll(work);

                if (Hashing.Sha256File(part, null, ct) == file.Sha256)
                {
                    // Progress is removed before the rename, so a later call never pairs it with a
                    // missing part file.
                    File.Delete(progressFile);
                    NativeFile.ReplaceMove(part, ready);
                    return ready;
                }

                // Bad parts never make progress: start over from scratch.
                File.Delete(part);
                File.Delete(progressFile);
                // Takes back both resumed and fetched bytes. For example, 10 MB resumed plus 54 MB
                // fetched reports minus 64 MB.
                onBytes?.Invoke(-Interlocked.Read(ref reported));
                // With HashAttempts 3, three complete downloads are tried before giving up.
                if (hashAttempt >= options.HashAttempts)
                    throw new DownloadException(file.Path + ": content does not match its hash after " +
                                                hashAttempt + " attempts");
                hashAttempt++;
            }
        }

        /// <summary>
        /// Reuses saved ranges only if the part file has the full size, every line parses as three
        /// numbers, the lengths sum to size, and each Done lies between 0 and its Length. Otherwise
        /// it builds new ranges.
        /// </summary>
        private List<RangeState> LoadOrCreate(string part, string progressFile, long size)
        {
            if (File.Exists(part) && File.Exists(progressFile) &&
                new FileInfo(part).Length == size)
            {
                try
                {
                    var existing = File.ReadAllLines(progressFile)
                        .Where(l => l.Length > 0)
                        .Select(l => l.Split(' ').Select(x => long.Parse(x, CultureInfo.InvariantCulture)).ToArray())
                        .Select(v => new RangeState { Start = v[0], Length = v[1], Done = v[2] })
                        .ToList();
                    if (existing.Sum(r => r.Length) == size &&
                        existing.All(r => r.Done >= 0 && r.Done <= r.Length))
                        return existing;
                }
                catch (FormatException)
                {
                }
                catch (IndexOutOfRangeException)
                {
                }
            }

            // Ceiling division spreads the size over the ranges. For example, 64 MiB plus 2 bytes
            // over 4 ranges gives three ranges of 16777217 bytes and a last one of 16777215.
            int rangeCount = size >= options.SplitThreshold ? Math.Max(1, options.MaxRangesPerFile) : 1;
            // Size 0 gives no ranges, and the loop below never runs.
            long rangeLength = size == 0 ? 0 : (size + rangeCount - 1) / rangeCount;
            var fresh = new List<RangeState>();
            for (long offset = 0; offset < size; offset += rangeLength)
                fresh.Add(new RangeState { Start = offset, Length = Math.Min(rangeLength, size - offset) });

            // FileMode.Create truncates any old part, and the new one is preallocated so each
            // range can write at its own offset.
            using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                stream.SetLength(size);
            SaveRanges(progressFile, fresh);
            return fresh;
        }

        /// <summary>
        /// Writes one "start length done" line per range to a temporary file and then replaces the
        /// real one, so a crash mid-write leaves the previous progress intact.
        /// </summary>
        private static void SaveRanges(string progressFile, List<RangeState> ranges)
        {
            string tmp = progressFile + ".tmp";
            File.WriteAllLines(tmp, ranges.Select(r => string.Format(CultureInfo.InvariantCulture,
                "{0} {1} {2}", r.Start, r.Length, Interlocked.Read(ref r.Done))));
            NativeFile.ReplaceMove(tmp, progressFile);
        }

        /// <summary>
        /// Tries mirrors in order with RetriesPerMirror attempts each. Each retry continues from
        /// range.Done, so bytes kept from a failed attempt are not fetched again.
        /// </summary>
        private async Task FetchRangeAsync(ManifestFile file, IReadOnlyList<string> mirrors,
                                           string part, RangeState range,
                                           Action<long> onBytes, Action save,
                                           CancellationToken ct)
        {
            var errors = new List<string>();
            foreach (string mirror in mirrors)
            {
                for (int attempt = 0; attempt < options.RetriesPerMirror; attempt++)
                {
                    // The backoff wait happens before taking a slot, so waiting ranges do not
                    // block others.
                    if (attempt > 0) await Task.Delay(options.Backoff(attempt), ct);
                    await slots.WaitAsync(ct);
                    try
                    {
                        // Blobs are addressed by content hash under each mirror.
                        await FetchOnceAsync(mirror + "blobs/" + file.Sha256, file.Size, part, range, onBytes, save, ct);
                        return;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only a caller cancellation stops all mirrors. An HTTP timeout counts as
                        // a failed attempt.
                        throw;
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is IOException ||
                                               ex is DownloadException || ex is TaskCanceledException)
                    {
                        errors.Add(mirror + ": " + ex.Message);
                    }
                    finally
                    {
                        // Released on success, failure and cancellation alike.
                        slots.Release();
                    }
                }
            }
            // Reached only after every attempt on every mirror failed, and it lists each error.
            throw new DownloadException(file.Path + ": download failed on every mirror (" + string.Join(" | ", errors) + ")");
        }

        private async Task FetchOnceAsync(string url, long fileSize, string part, RangeState range,
                                          Action<long> onBytes, Action save, CancellationToken ct)
        {
            // Both ends are inclusive, as the HTTP Range header requires.
            long from = range.Start + range.Done;
            long to = range.Start + range.Length - 1;
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                request.Headers.Range = new RangeHeaderValue(from, to);
                using (HttpResponseMessage response =
                       await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    // A plain 200 is accepted only when it covers the whole file from byte 0,
                    // because writing a full body at a later offset would corrupt the part.
                    bool whole = response.StatusCode == HttpStatusCode.OK && from == 0 && range.Length == fileSize;
                    if (response.StatusCode != HttpStatusCode.PartialContent && !whole)
                        throw new DownloadException("HTTP " + (int)response.StatusCode + " for " + url);

                    using (Stream body = await response.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 64 * 1024, true))
                    {
                        // Writing starts at the resume point inside this range.
                        fs.Position = from;
                        var buffer = new byte[64 * 1024];
                        long sinceSave = 0;
                        try
                        {
                            while (range.Done < range.Length)
                            {
                                // Never asks for more than the range still needs, so an over-long
                                // body cannot spill into the next range.
                                int want = (int)Math.Min(buffer.Length, range.Length - range.Done);
                                int read = await body.ReadAsync(buffer, 0, want, ct);
                                // End of stream. The check after the loop turns a short body into
                                // an error.
                                if (read == 0) break;
                                await fs.WriteAsync(buffer, 0, read, ct);
                                // Done advances only after the bytes are written.
                                Interlocked.Add(ref range.Done, read);
                                onBytes(read);
                                sinceSave += read;
                                // Every 8 MiB the file is flushed before progress is saved, so the
                                // disk always holds at least what the progress file claims.
                                if (sinceSave >= 8L * 1024 * 1024)
                                {
                                    await fs.FlushAsync(ct);
                                    save();
                                    sinceSave = 0;
                                }
                            }
                        }
                        finally
                        {
                            // Runs on errors and cancellation too, so bytes already received count
                            // toward resuming.
                            fs.Flush();
                            save();
                        }
                        // A short body keeps its partial progress. FetchRangeAsync retries from
                        // the new offset.
                        if (range.Done < range.Length)
                            throw new DownloadException("connection closed early for " + url);
                    }
                }
            }
        }

        public void Dispose()
        {
            http.Dispose();
            slots.Dispose();
        }

        /// <summary>
        /// Done is shared between the fetch task and progress saving, so it is updated and read
        /// with Interlocked.
        /// </summary>
        private sealed class RangeState
        {
            public long Start;
            public long Length;
            public long Done;
        }
    }

    public sealed class DownloadException : Exception
    {
        public DownloadException(string message) : base(message)
        {
        }
    }
}
