using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using Launcher.Engine.Manifest;
using Microsoft.Win32;

namespace Launcher.Engine.Game
{
    /// <summary>
    /// Reads and writes the game's in-game language preference, stored as the
    /// <c>LANG</c> value under <c>HKCU\Software\renroTro\renroTro\Settings</c>.
    /// The game reads that value on startup; changing it does not switch the
    /// language of a running game.
    /// </summary>
    public static class LanguageSettings
    {
        /// <summary>
        /// The registry key path (under HKEY_CURRENT_USER) holding the language value.
        /// </summary>
        public const string RegistryPath = "Software\\renroTro\\renroTro\\Settings";

        /// <summary>The registry value name holding the language code.</summary>
        public const string ValueName = "LANG";

        /// <summary>
        /// Read the persisted language code, or null if unset/unreadable.
        /// </summary>
        public static string Read()
        {
            try
            {
                // OpenSubKey gives null for a missing key, and a non-string value such as a DWORD
                // also yields null through the cast.
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    return key?.GetValue(ValueName) as string;
            }
            catch (SecurityException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Persist the language code. Throws on a malformed code.
        /// </summary>
        public static void Write(string lang)
        {
            // Validation runs before CreateSubKey, so a rejected code never creates the key.
            if (!IsValidCode(lang)) throw new ArgumentException("bad language code: " + lang, nameof(lang));
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                key.SetValue(ValueName, lang, RegistryValueKind.String);
        }

        /// <summary>
        /// At most 16 chars, letters + digits + '-'. Rejects anything
        /// empty or with whitespace / control / path-separator characters.
        /// </summary>
        public static bool IsValidCode(string lang)
        {
            if (string.IsNullOrEmpty(lang) || lang.Length > 16) return false;
            // IsLetterOrDigit accepts any Unicode letter or digit, not just ASCII. "fr-CA" passes;
            // '.', '_' and spaces fail.
            return lang.All(c => char.IsLetterOrDigit(c) || c == '-');
        }

        /// <summary>
        /// Language codes with a matching <c>&lt;code&gt;.lang</c> text pack in
        /// the install's <c>lang</c> folder. Returned sorted for stable UI.
        /// </summary>
        public static List<string> InstalledTextPacks(string installDir)
        {
            var codes = new List<string>();
            try
            {
                var langDir = Path.Combine(installDir, "lang");
                if (!Directory.Exists(langDir)) return codes;
                foreach (var file in Directory.GetFiles(langDir, "*.lang"))
                {
                    var code = Path.GetFileNameWithoutExtension(file);
                    // Files whose names break the code rule are skipped, e.g. "en_US.lang" or a
                    // 17-character name.
                    if (IsValidCode(code)) codes.Add(code);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Sorting still runs after an IO or access error, so whatever was collected is
            // returned sorted.
            codes.Sort(StringComparer.OrdinalIgnoreCase);
            return codes;
        }

        /// <summary>
        /// Render-ready language list for the picker: installed text-pack codes
        /// plus manifest.Languages, plus the fallback <c>"default"</c> when any
        /// language is available. Returned sorted for stable UI.
        /// </summary>
        public static List<string> AvailableTextPacks(string installDir, ReleaseManifest manifest)
        {
            // The set is case-insensitive, so a manifest "EN" collapses into an installed "en".
            // The installed spelling is kept because it was added first.
            var set = new HashSet<string>(InstalledTextPacks(installDir), StringComparer.OrdinalIgnoreCase);
            // A null manifest or null Languages list counts as no manifest languages.
            var manifestLanguages = manifest?.Languages ?? new List<string>();
            foreach (var lang in manifestLanguages)
                if (IsValidCode(lang)) set.Add(lang);
            // "default" is only offered when there is something to default to.
            if (set.Count > 0) set.Add("default");
            var list = set.ToList();
            // "default" sorts alphabetically with the codes rather than being placed first.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }
    }
}
