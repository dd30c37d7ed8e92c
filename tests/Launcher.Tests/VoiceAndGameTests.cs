/*
 * Exercises the voice-pack sync against a TestRelease, the language code rules and the list of
 * text packs, and starting the game with its login endpoint. The voice test changes the current
 * user's language value in the registry and restores it afterwards. The game test runs a shell
 * script that has been made executable with chmod.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Engine.Game;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.Sync;
using Microsoft.Win32;
using Xunit;

namespace Launcher.Tests
{
    public sealed class VoiceAndGameTests : InDir
    {
        private Task<VoiceSyncResult> Ensure(TestRelease release, string lang)
        {
            // The TestRelease is passed both as its Manifest and as a later argument, and every
            // call uses fresh DownloadOptions.
            return VoiceSync.EnsureAsync(Dir, release.Manifest, lang, new DownloadOptions(), release, null, CancellationToken.None);
        }

        [Fact]
        public async Task ChosenLanguageReplacesTheVoicePackAndOneWithoutAPackRemovesIt()
        {
            var release = new TestRelease(1, "game.exe", "exe");
            release.AddVoices("en", "en", "de");
            Assert.Equal("en", (await Ensure(release, "")).Lang);

            string before = LanguageSettings.Read();
            LanguageSettings.Write("de");
            try
            {
                // The language is read back through LanguageSettings, so the stored setting drives
                // the download rather than a literal.
                Assert.True((await Ensure(release, LanguageSettings.Read())).Downloaded);
            }
            finally
            {
                // The user's own choice is put back.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LanguageSettings.RegistryPath))
                    if (before == null) key.DeleteValue(LanguageSettings.ValueName); else key.SetValue(LanguageSettings.ValueName, before);
            }
            Assert.Equal("voice de", Read(VoiceSync.DefaultPath));
            Assert.Equal("de", VoiceStore.Load(Dir).Lang);

            // This release has no fr pack, so the installed pack and its record are removed rather
            // than kept.
            Assert.True((await Ensure(release, "fr")).Removed);
            Assert.False(File.Exists(Local(VoiceSync.DefaultPath)));
            Assert.Null(VoiceStore.Load(Dir));
        }

        [Fact]
        public void LanguageCodesAreCheckedAndTheListJoinsInstalledAndReleaseLanguages()
        {
            Assert.Throws<ArgumentException>(() => LanguageSettings.Write("en_US"));
            Directory.CreateDirectory(Local("lang"));
            foreach (string name in new[] { "en.lang", "bad_code.lang", "fr.txt" }) File.WriteAllText(Local("lang/" + name), "");
            // A missing folder with no manifest gives an empty list rather than an error.
            Assert.Empty(LanguageSettings.AvailableTextPacks(Local("nowhere"), null));
            var manifest = new ReleaseManifest { Languages = new List<string> { "EN", "ko", "x y" } };
            // default comes first; EN is lowered and merged with en.lang, and ko comes from the
            // manifest, while bad_code, x y and fr.txt are dropped.
            Assert.Equal(new[] { "default", "en", "ko" }, LanguageSettings.AvailableTextPacks(Dir, manifest));
        }

        [Fact]
        public void GameStartsWithLoginHostAndPortInTheInstallFolder()
        {
            File.WriteAllText(Local("game.sh"), "#!/bin/sh\necho \"$@\" > args.txt\n");
            // Without the execute bit the script could not be started directly.
            Process.Start("chmod", "+x " + Local("game.sh")).WaitForExit();

            using (Process game = GameStarter.Start(Dir, new GameInfo { Exe = "game.sh", LoginHost = "login.test", LoginPort = 7000 }))
                game.WaitForExit();

            // The script writes args.txt relative to its working folder, so finding it in Dir
            // shows the game ran there with the host and then the port as its arguments.
            Assert.Equal("login.test 7000\n", Read("args.txt"));
        }
    }
}
