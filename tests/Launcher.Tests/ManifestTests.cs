/*
 * Tests the manifest layer: signature checks against trusted keys, the validator's refusal rules,
 * the order of sources, and fetching signed manifests from a TestRelease. Each validator case
 * starts from a valid release and changes one thing, so the expected message pins down which rule
 * fired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Manifest;
using Launcher.Engine.Signing;
using Launcher.Engine.State;
using Xunit;

namespace Launcher.Tests
{
    public sealed class ManifestTests
    {
        [Fact]
        public void SignatureVerifiesWithThePublicKeyOnlyOverTheSignedBytes()
        {
            byte[] data = Encoding.UTF8.GetBytes("release bytes");
            byte[] signature = ReleaseSigner.Sign(data, TestKey.Key);
            // A trusted key that did not make the signature. VerifyAny must pass over it and
            // return the id of TestKey.Public.
            TrustedKey other = new TrustedKey { Id = "other", ModulusB64 = TrustedKeys.All[0].ModulusB64, ExponentB64 = "AQAB" };

            // A flipped data bit, a three-byte signature and an empty key list must each give
            // null.
            Assert.Equal("test", ReleaseSigner.VerifyAny(data, signature, new[] { other, TestKey.Public }));
            data[0] ^= 1;
            Assert.Null(ReleaseSigner.VerifyAny(data, signature, new[] { TestKey.Public }));
            Assert.Null(ReleaseSigner.VerifyAny(data, new byte[3], new[] { TestKey.Public }));
            Assert.Null(ReleaseSigner.VerifyAny(data, signature, new TrustedKey[0]));
        }

        /// <summary>
        /// Cases are a parent step, a drive letter, an empty segment, a dot segment, a backslash
        /// separator and an empty path.
        /// </summary>
        [Theory]
        [InlineData("../x")]
        [InlineData("C:/x")]
        [InlineData("a//b")]
        [InlineData("a/./b")]
        [InlineData("a\\b")]
        [InlineData("")]
        public void UnsafeFilePathIsRefused(string path)
        {
            // The base release is valid, so the added entry is the only cause of refusal.
            ReleaseManifest m = new TestRelease(1, "game.exe", "exe").Manifest;
            m.Files.Add(new ManifestFile { Path = path, Size = 1, Sha256 = new string('a', 64) });
            Assert.Contains("unsafe path", Assert.Throws<ManifestException>(() => ManifestValidator.Validate(m)).Message);
        }

        [Fact]
        public void ValidatorRules()
        {
            var release = new TestRelease(1, "bin/game.exe", "exe", "lang/en.lang", "en");
            ManifestValidator.Validate(release.Manifest);
            // Each case builds a fresh release with en and de voice packs and default en. It
            // applies one change and expects the given message.
            Action<Action<ReleaseManifest>, string> refused = (change, message) =>
            {
                var m = new TestRelease(1, "bin/game.exe", "exe", "lang/en.lang", "en");
                m.AddVoices("en", "en", "de");
                change(m.Manifest);
                Assert.Contains(message, Assert.Throws<ManifestException>(() => ManifestValidator.Validate(m.Manifest)).Message);
            };
            refused(m => m.Mirrors[0] = "ftp://release.test/", "bad mirror");
            refused(m => m.Mirrors[0] = "http://release.test", "bad mirror");
            refused(m => m.Game.LoginHost = "host name", "bad login host");
            refused(m => m.Game.Exe = "other.exe", "not listed in files");
            // Duplicate paths are found regardless of case: "LANG/EN.lang" clashes with
            // "lang/en.lang".
            refused(m => m.Files.Add(new ManifestFile { Path = "LANG/EN.lang", Sha256 = new string('a', 64) }), "duplicate path");
            // Uppercase hex is refused, so hashes must be written in lowercase.
            refused(m => m.Files[0].Sha256 = m.Files[0].Sha256.ToUpperInvariant(), "bad sha256");
            refused(m => m.Voices.Default = "fr", "default language has no pack");
            // All packs must share one install path, so moving only the second pack is refused.
            refused(m => m.Voices.Packs[1].Path = "other.tpa", "same install path");
            // A pack may not install over a file the release also manages.
            refused(m => m.Voices.Packs.ForEach(p => p.Path = "lang/en.lang"), "also a managed file");
        }

        [Fact]
        public void SourcesAreIniThenMirrorsThenBakedWithoutRepeats()
        {
            var state = new LauncherState { Mirrors = new List<string> { "http://m1/", "http://no-slash", "HTTP://INI/" } };
            Assert.Equal(new[] { "http://ini/release.json", "http://m1/release.json", "http://baked/release.json" },
                         ManifestSources.Build("http://ini/release.json", state, "http://baked/release.json"));
        }

        private static async Task<FetchedManifest> Fetch(TestRelease release, long minSequence, params string[] urls)
        {
            // Zero delay lets the second read of a bad signature happen without waiting.
            using (var client = new ManifestClient(release) { SignatureRetryDelay = TimeSpan.Zero })
                return await client.FetchAsync(urls, new[] { TestKey.Public }, minSequence, CancellationToken.None);
        }

        [Fact]
        public async Task BadSignatureIsReadTwiceThenTheNextUrlIsTried()
        {
            var release = new TestRelease(7, "game.exe", "exe").Publish();
            release.Served["bad.json"] = release.Served["release.json"];
            // The same manifest bytes with an all-zero signature, which cannot verify.
            release.Served["bad.json.sig"] = new byte[384];

            FetchedManifest fetched = await Fetch(release, 7, TestRelease.Root + "bad.json", TestRelease.Root + "release.json");

            Assert.Equal(TestRelease.Root + "release.json", fetched.Url);
            // The bad signature is fetched twice before the next URL is tried.
            Assert.Equal(2, release.Requests.Count(r => r == "bad.json.sig"));
        }

        [Fact]
        public async Task OlderSequenceOrNewerSchemaIsRefused()
        {
            var release = new TestRelease(7, "game.exe", "exe").Publish();
            // The release carries sequence 7, below the 8 already seen, so it is refused.
            var error = await Assert.ThrowsAsync<ManifestException>(() => Fetch(release, 8, TestRelease.Root + "release.json"));
            Assert.Contains("older than already seen 8", error.Message);

            // Served holds the bytes signed earlier, so Publish must run again for schema 2 to be
            // seen.
            release.Manifest.Schema = 2;
            release.Publish();
            error = await Assert.ThrowsAsync<ManifestException>(() => Fetch(release, 0, TestRelease.Root + "release.json"));
            Assert.Contains("needs a newer launcher", error.Message);
        }
    }
}
