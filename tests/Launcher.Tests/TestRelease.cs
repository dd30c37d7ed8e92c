/*
 * Fixtures for the launcher tests: one shared signing key, an in-memory signed release that serves
 * HTTP requests, and a temporary folder per test. A test builds a TestRelease from path and text
 * pairs, changes Manifest or Served, and calls Publish to sign the manifest as it then stands. It
 * then hands the release to the code under test as its message handler. Every request is logged,
 * so tests can count manifest, blob and range fetches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.Signing;
using Launcher.Engine.Sync;
using Launcher.Engine.Util;

namespace Launcher.Tests
{
    /// <summary>One signing key per test run: ReleaseSigner.CreateKey takes seconds under Mono.</summary>
    static class TestKey
    {
        /// <summary>
        /// Lazy creates the key once, on first use, and hands the same key to every test.
        /// </summary>
        private static readonly Lazy<RSA> key = new Lazy<RSA>(ReleaseSigner.CreateKey);
        public static RSA Key => key.Value;
        /// <summary>
        /// Builds a new public key with the id "test" on each call, which VerifyAny returns on a
        /// match.
        /// </summary>
        public static TrustedKey Public => ReleaseSigner.PublicKeyOf(Key, "test");
    }

    /// <summary>
    /// A signed release served from memory at <see cref="Root"/>, answering a Range with 206 and
    /// that slice, as the release server does.
    /// </summary>
    sealed class TestRelease : HttpMessageHandler
    {
        public const string Root = "http://release.test/";
        public readonly ReleaseManifest Manifest;
        public readonly Dictionary<string, byte[]> Served = new Dictionary<string, byte[]>();
        /// <summary>Every request as "path" or "path from-to".</summary>
        public readonly List<string> Requests = new List<string>();

        /// <summary>
        /// Arguments must come in path and text pairs, and the first path becomes Game.Exe.
        /// </summary>
        public TestRelease(long sequence, params string[] pathsAndTexts)
        {
            Manifest = new ReleaseManifest
            {
                Schema = 1, Sequence = sequence, Mirrors = new List<string> { Root },
                Game = new GameInfo { Exe = pathsAndTexts[0], LoginHost = "login.test", LoginPort = 7000 },
                Files = new List<ManifestFile>(),
            };
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
                Manifest.Files.Add(Blob(pathsAndTexts[i], pathsAndTexts[i + 1]));
        }

        /// <summary>
        /// Stores the bytes under their hash, so equal texts share one served blob. The returned
        /// entry is not added to Files.
        /// </summary>
        public ManifestFile Blob(string path, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            string sha = Sha(data);
            Served["blobs/" + sha] = data;
            return new ManifestFile { Path = path, Size = data.Length, Sha256 = sha };
        }

        /// <summary>
        /// Every pack installs at VoiceSync.DefaultPath with the text "voice &lt;lang&gt;". Any
        /// earlier catalog is replaced, and Publish must follow.
        /// </summary>
        public void AddVoices(string defaultLang, params string[] langs)
        {
            Manifest.Voices = new VoiceCatalog { Default = defaultLang, Packs = langs.Select(lang =>
            {
                ManifestFile blob = Blob(VoiceSync.DefaultPath, "voice " + lang);
                return new VoicePack { Lang = lang, Path = blob.Path, Size = blob.Size, Sha256 = blob.Sha256 };
            }).ToList() };
        }

        /// <summary>Signs the manifest as it stands; call after every change.</summary>
        public TestRelease Publish()
        {
            byte[] raw = Json.ToBytes(Manifest);
            Served["release.json"] = raw;
            Served["release.json.sig"] = ReleaseSigner.Sign(raw, TestKey.Key);
            return this;
        }

        /// <summary>
        /// Counts plain and ranged requests for the file's blob, looking in game and launcher files
        /// but not voice packs. First throws if the path is not listed.
        /// </summary>
        public int BlobRequests(string path)
        {
            string sha = Manifest.Files.Concat(Manifest.Launcher?.Files ?? new List<ManifestFile>())
                .First(f => f.Path == path).Sha256;
            lock (Requests) return Requests.Count(r => r.StartsWith("blobs/" + sha));
        }

        public static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Only the path is used, so every mirror host sees the same Served.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string path = request.RequestUri.AbsolutePath.TrimStart('/');
            RangeItemHeaderValue range = request.Headers.Range?.Ranges.First();
            // The request is logged before the lookup, so 404 answers are counted too. An
            // open-ended range is logged with nothing after the dash.
            lock (Requests) Requests.Add(range == null ? path : path + " " + range.From + "-" + range.To);
            if (!Served.TryGetValue(path, out byte[] data))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            var response = new HttpResponseMessage(range == null ? HttpStatusCode.OK : HttpStatusCode.PartialContent);
            // Only the first range is used, and an open end runs to the last byte. For example,
            // range 3-5 of "0123456789" serves "345".
            long from = range?.From ?? 0, to = range?.To ?? data.Length - 1;
            response.Content = new ByteArrayContent(data, (int)from, (int)(to - from + 1));
            return Task.FromResult(response);
        }
    }

    /// <summary>A fresh folder per test, removed afterwards.</summary>
    public abstract class InDir : IDisposable
    {
        /// <summary>
        /// A GUID-named folder under the temp path, so tests never share files.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));

        protected InDir()
        {
            Directory.CreateDirectory(Dir);
        }

        protected string Local(string path) => PathSafety.ToLocal(Dir, path);

        protected string Read(string path) => File.ReadAllText(Local(path));

        public void Dispose()
        {
            // Deletes recursively, taking everything each test wrote.
            Directory.Delete(Dir, true);
        }
    }
}
