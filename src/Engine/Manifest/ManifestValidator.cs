/*
 * Checks a parsed release against the launcher's structural rules and throws ManifestException
 * describing the first rule it breaks. Validate works through the header, the mirrors, the game
 * entry, the file lists via CheckFiles, and the optional voice catalog via CheckVoices, in that
 * order. Each check relies on earlier ones having thrown, so a null field is never dereferenced.
 * Paths and language codes are compared case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Launcher.Engine.Util;

namespace Launcher.Engine.Manifest
{
    public static class ManifestValidator
    {
        /// <summary>
        /// Highest schema this launcher understands. ManifestClient rejects higher values after
        /// Validate passes.
        /// </summary>
        public const int SupportedSchema = 1;

        /// <summary>Every rule the launcher enforces on a release.</summary>
        public static void Validate(ReleaseManifest m)
        {
            // Fail always throws, so later lines never see a null manifest.
            if (m == null) Fail("manifest is empty");
            if (m.Schema < 1) Fail("schema missing");
            if (m.Sequence < 1) Fail("sequence missing");
            if (m.Mirrors == null || m.Mirrors.Count == 0) Fail("no mirrors");
            // Mirrors must be absolute http or https URLs ending in "/". Callers append
            // "release.json" or "blobs/<hash>" directly to them.
            foreach (string mirror in m.Mirrors)
            {
                Uri u;
                if (mirror == null || !mirror.EndsWith("/") ||
                    !Uri.TryCreate(mirror, UriKind.Absolute, out u) ||
                    (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                    Fail("bad mirror: " + mirror);
            }

            if (m.Game == null || !PathSafety.IsSafeRelativePath(m.Game.Exe)) Fail("bad game exe");
            // Only letters, digits, dots and dashes are allowed. GameStarter joins host and port
            // with a space into one argument string, so a space here would shift the arguments.
            if (string.IsNullOrEmpty(m.Game.LoginHost) || !m.Game.LoginHost.All(c =>
                    char.IsLetterOrDigit(c) || c == '.' || c == '-'))
                Fail("bad login host");
            // Valid TCP port range. 0 and 65536 both fail.
            if (m.Game.LoginPort < 1 || m.Game.LoginPort > 65535) Fail("bad login port");

            if (m.Files == null || m.Files.Count == 0) Fail("no files");
            CheckFiles(m.Files, "files");
            // The launcher file list is optional but checked with the same rules when present.
            if (m.Launcher != null && m.Launcher.Files != null)
                CheckFiles(m.Launcher.Files, "launcher.files");
            // The executable must be one of the managed files, matched case-insensitively, so it
            // is downloaded and hash-checked like the rest.
            if (!m.Files.Any(f => string.Equals(f.Path, m.Game.Exe, StringComparison.OrdinalIgnoreCase)))
                Fail("game exe is not listed in files");

            if (m.Voices != null)
                CheckVoices(m);
        }

        /// <summary>
        /// Every pack needs a unique language code, a safe path that is not also a managed file, a
        /// non-negative size and a valid hash. All packs must share one path, so packs at
        /// "voices.pak" for en and de pass, while a third at "v2.pak" fails. A non-empty default
        /// must name an existing pack.
        /// </summary>
        private static void CheckVoices(ReleaseManifest m)
        {
            List<VoicePack> packs = m.Voices.Packs;
            if (packs == null || packs.Count == 0) Fail("voices: no packs");
            var langs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var managed = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (VoicePack p in packs)
            {
                // The null test comes first, and Fail throws, so p.Lang is never read on a null
                // pack.
                if (p == null || string.IsNullOrEmpty(p.Lang) ||
                    !p.Lang.All(c => char.IsLetterOrDigit(c) || c == '-'))
                    Fail("voices: bad language code " + (p != null ? p.Lang : null));
                if (!langs.Add(p.Lang)) Fail("voices: duplicate language " + p.Lang);
                if (!PathSafety.IsSafeRelativePath(p.Path)) Fail("voices: unsafe path for " + p.Lang);
                if (managed.Contains(p.Path)) Fail("voices: " + p.Path + " is also a managed file");
                if (p.Size < 0) Fail("voices: negative size for " + p.Lang);
                if (!IsSha256Hex(p.Sha256)) Fail("voices: bad sha256 for " + p.Lang);
            }
            // Exactly one distinct path must remain, because the packs replace one another in the
            // same place.
            if (packs.Select(p => p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                Fail("voices: every pack must use the same install path");
            // An empty or missing default is allowed.
            if (!string.IsNullOrEmpty(m.Voices.Default) && !langs.Contains(m.Voices.Default))
                Fail("voices: default language has no pack: " + m.Voices.Default);
        }

        /// <summary>
        /// Only 64 lowercase hex digits pass, which is 32 bytes. Uppercase "A" through "F" fail, so
        /// hashes must be compared in lowercase elsewhere.
        /// </summary>
        public static bool IsSha256Hex(string s)
        {
            return s != null && s.Length == 64 && s.All(
                c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// The where prefix names the list in the message, such as "launcher.files: duplicate path
        /// x". Paths that differ only in case count as duplicates.
        /// </summary>
        private static void CheckFiles(List<ManifestFile> files, string where)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in files)
            {
                if (f == null || !PathSafety.IsSafeRelativePath(f.Path))
                    Fail(where + ": unsafe path " + (f != null ? f.Path : null));
                if (f.Size < 0) Fail(where + ": negative size for " + f.Path);
                if (!IsSha256Hex(f.Sha256)) Fail(where + ": bad sha256 for " + f.Path);
                if (!seen.Add(f.Path)) Fail(where + ": duplicate path " + f.Path);
            }
        }

        private static void Fail(string message)
        {
            throw new ManifestException(message);
        }
    }
}
