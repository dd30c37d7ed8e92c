/*
 * Tests the Downloader against an in-memory TestRelease. They cover splitting one file into byte
 * ranges, resuming from a saved part file, refusing content whose hash never matches, and giving
 * up after retrying every mirror. Each test checks the summed progress count, the installed file
 * and the exact requests logged by the release.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Xunit;

namespace Launcher.Tests
{
    public sealed class DownloaderTests : InDir
    {
        /// <summary>
        /// Zero backoff keeps the retry tests from waiting between attempts.
        /// </summary>
        private readonly DownloadOptions options = new DownloadOptions { Backoff = attempt => TimeSpan.Zero };

        /// <summary>
        /// Ranges may report progress at the same time, hence Interlocked.Add in Download.
        /// </summary>
        private long reported;

        private async Task Download(TestRelease release, ManifestFile file)
        {
            using (var downloader = new Downloader(options, release))
                await downloader.DownloadAsync(file, release.Manifest.Mirrors, Local("staging"), Local(file.Path),
                                               n => Interlocked.Add(ref reported, n), CancellationToken.None);
        }

        [Fact]
        public async Task LargeFileIsSplitIntoRangesAndAssembled()
        {
            // A threshold of 8 makes the 10-byte file large enough to split, with at most 4
            // ranges.
            options.SplitThreshold = 8;
            options.MaxRangesPerFile = 4;
            var release = new TestRelease(1, "big.bin", "0123456789");

            await Download(release, release.Manifest.Files[0]);

            Assert.Equal(10, reported);
            Assert.Equal("0123456789", Read("big.bin"));
            // 10 bytes over 4 ranges, rounded up, gives 3 bytes each: 0-2, 3-5, 6-8, and 9-9 for
            // the remainder.
            Assert.Equal(new[] { "0-2", "3-5", "6-8", "9-9" },
                         release.Requests.Select(r => r.Split(' ')[1]).OrderBy(r => r));
        }

        [Fact]
        public async Task SavedRangesResumeWhereTheyStopped()
        {
            var release = new TestRelease(1, "a.bin", "0123456789");
            ManifestFile file = release.Manifest.Files[0];
            Directory.CreateDirectory(Local("staging"));
            string part = Path.Combine(Local("staging"), file.Sha256 + ".part");
            // The part file holds the first four bytes padded to full size. The ranges record
            // beside it is expected to resume the download, so only bytes 4-9 are fetched.
            File.WriteAllText(part, "0123\0\0\0\0\0\0");
            File.WriteAllText(part + ".ranges", "0 10 4\n");

            await Download(release, file);

            Assert.Equal(10, reported);
            Assert.Equal("0123456789", Read("a.bin"));
            Assert.Equal(new[] { "blobs/" + file.Sha256 + " 4-9" }, release.Requests);
        }

        [Fact]
        public async Task ContentThatNeverMatchesItsHashFailsAfterTheHashAttemptsAndTakesItsBytesBack()
        {
            var release = new TestRelease(1, "a.bin", "good");
            ManifestFile file = release.Manifest.Files[0];
            // The served body never hashes to file.Sha256, so every attempt fails its check.
            release.Served["blobs/" + file.Sha256] = new byte[] { 1, 2, 3, 4 };

            var error = await Assert.ThrowsAsync<DownloadException>(() => Download(release, file));

            // Three requests are made, the counted bytes are taken back to zero, and no file is
            // left behind.
            Assert.Contains("after 3 attempts", error.Message);
            Assert.Equal(3, release.Requests.Count);
            Assert.Equal(0, reported);
            Assert.False(File.Exists(Local("a.bin")));
        }

        [Fact]
        public async Task MissingBlobFailsOnEveryMirrorAfterItsRetries()
        {
            var release = new TestRelease(1, "a.bin", "good");
            ManifestFile file = release.Manifest.Files[0];
            release.Served.Clear();
            // TestRelease ignores the host, so the added mirror finds the same empty Served and
            // gets 404 too.
            release.Manifest.Mirrors.Add("http://mirror.test/");

            var error = await Assert.ThrowsAsync<DownloadException>(() => Download(release, file));

            Assert.Contains("download failed on every mirror", error.Message);
            // 2 mirrors times 3 attempts each gives 6 requests.
            Assert.Equal(6, release.Requests.Count);
        }
    }
}
