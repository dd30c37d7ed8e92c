/*
 * Finds a release the launcher can trust by trying candidate URLs in priority order and returning
 * the first manifest that is signed by a trusted key, valid, and not older than one already seen.
 * ManifestSources.Build produces the URL list. ManifestClient.FetchAsync walks that list and calls
 * FetchOneAsync for each entry. FetchOneAsync downloads the JSON and its ".sig" sibling, checks
 * the pair with ReleaseSigner.VerifyAny, and then parses and validates the manifest. A URL that
 * fails only adds a note to a combined error. A cancellation requested by the caller stops the
 * whole search at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Signing;
using Launcher.Engine.State;

namespace Launcher.Engine.Manifest
{
    /// <summary>
    /// Every URL the launcher may read a release from, in priority order:
    /// the address from the settings file, then the mirrors the last verified
    /// release named, then the address compiled into the executable.
    /// </summary>
    public static class ManifestSources
    {
        public static List<string> Build(string iniUrl, LauncherState state, string bakedUrl)
        {
            var list = new List<string>();
            Add(iniUrl);
            // A null state or null Mirrors list contributes nothing. Empty mirrors and mirrors
            // without a trailing slash are skipped, because the file name is appended directly.
            foreach (string mirror in state?.Mirrors ?? new List<string>())
                if (!string.IsNullOrEmpty(mirror) && mirror.EndsWith("/"))
                    Add(mirror + "release.json");
            Add(bakedUrl);
            return list;

            // Local function that appends to the captured list. Blank URLs and case-insensitive
            // duplicates of earlier entries are dropped, so a higher-priority source keeps its
            // place.
            void Add(string url)
            {
                if (!string.IsNullOrWhiteSpace(url) &&
                    !list.Contains(url, StringComparer.OrdinalIgnoreCase))
                    list.Add(url.Trim());
            }
        }
    }

    /// <summary>
    /// Raw holds the exact bytes the signature was checked against, kept next to the parsed form.
    /// Url records which source supplied them.
    /// </summary>
    public sealed class FetchedManifest
    {
        public ReleaseManifest Manifest;
        public byte[] Raw;
        public string Url;
    }

    /// <summary>
    /// Owns one HttpClient for its lifetime. Dispose must be called to release it.
    /// </summary>
    public sealed class ManifestClient : IDisposable
    {
        private readonly HttpClient http;

        /// <summary>
        /// Pause between the two reads when a pair does not verify. A release
        /// being published changes both files one after the other, so the
        /// first read can straddle the change; a real attack verifies no
        /// better on the second look.
        /// </summary>
        public TimeSpan SignatureRetryDelay = TimeSpan.FromSeconds(2);

        public ManifestClient(HttpMessageHandler handler = null)
        {
            // Passing false leaves an injected handler undisposed when the client is disposed, so
            // the caller keeps ownership of it.
            http = handler == null ? new HttpClient() : new HttpClient(handler, false);
            // Each request is limited to 30 seconds. A timeout surfaces as TaskCanceledException,
            // which FetchAsync treats as a failure of that URL only.
            http.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// minSequence rejects any release whose sequence is below one already accepted. An equal
        /// sequence passes.
        /// </summary>
        public async Task<FetchedManifest> FetchAsync(IReadOnlyList<string> urls,
                                                      IReadOnlyList<TrustedKey> keys,
                                                      long minSequence, CancellationToken ct)
        {
            // Fails before any network traffic, since no signature could ever verify without keys.
            if (keys == null || keys.Count == 0)
                throw new ManifestException("this launcher has no trusted release keys");

            var errors = new List<string>();
            foreach (string url in urls)
            {
                try
                {
                    // The first URL that passes every check ends the search. Later URLs are never
                    // contacted.
                    return await FetchOneAsync(url, keys, minSequence, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Rethrown only when the caller's token fired. A cancellation caused by the
                    // HttpClient timeout falls through to the next filter and moves on to the next
                    // URL.
                    throw;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is ManifestException ||
                                           ex is TaskCanceledException || ex is System.IO.IOException)
                {
                    // Exception types outside this filter propagate and abort the remaining URLs.
                    errors.Add(url + ": " + ex.Message);
                }
            }
            // One message lists each URL's failure, for example "no valid release found (u1: HTTP
            // 404 | u2: signature is not valid)".
            throw new ManifestException("no valid release found (" + string.Join(" | ", errors) + ")");
        }

        private async Task<FetchedManifest> FetchOneAsync(string url, IReadOnlyList<TrustedKey> keys,
                                                          long minSequence, CancellationToken ct)
        {
            // Runs at most twice. A failed signature on attempt 0 waits and re-reads both files,
            // and a second failure throws.
            for (int attempt = 0; ; attempt++)
            {
                byte[] raw = await GetBytesAsync(url, ct);
                // The signature lives beside the manifest at the same URL plus ".sig".
                byte[] sig = await GetBytesAsync(url + ".sig", ct);
                string signer = ReleaseSigner.VerifyAny(raw, sig, keys);
                // A null signer means no trusted key verified this pair.
                if (signer == null)
                {
                    if (attempt == 0)
                    {
                        // The pause honours ct, so a cancellation during the wait ends the fetch.
                        await Task.Delay(SignatureRetryDelay, ct);
                        continue;
                    }
                    throw new ManifestException("signature is not valid");
                }

                ReleaseManifest rm;
                try
                {
                    // Parsing happens only after verification, so unsigned bytes never reach the
                    // JSON reader.
                    rm = Util.Json.FromBytes<ReleaseManifest>(raw);
                }
                catch (System.IO.InvalidDataException ex)
                {
                    throw new ManifestException(ex.Message);
                }
                // Validate accepts any schema of 1 or more, so the upper bound is checked
                // separately here.
                ManifestValidator.Validate(rm);
                if (rm.Schema > ManifestValidator.SupportedSchema)
                    throw new ManifestException("release schema " + rm.Schema + " needs a newer launcher");
                if (rm.Sequence < minSequence)
                    throw new ManifestException("release " + rm.Sequence +
                                                " is older than already seen " + minSequence);
                return new FetchedManifest { Manifest = rm, Raw = raw, Url = url };
            }
        }

        /// <summary>
        /// Turns a non-success status into HttpRequestException so FetchAsync's filter treats it as
        /// a per-URL failure.
        /// </summary>
        private async Task<byte[]> GetBytesAsync(string url, CancellationToken ct)
        {
            using (HttpResponseMessage response = await http.GetAsync(url, ct))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("HTTP " + (int)response.StatusCode);
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }

    /// <summary>
    /// Carries the reason a release was rejected. ManifestClient and ManifestValidator use it for
    /// every such rejection.
    /// </summary>
    public sealed class ManifestException : Exception
    {
        public ManifestException(string message) : base(message)
        {
        }
    }
}
