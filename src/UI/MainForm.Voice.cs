/*
 * Opens the settings dialog and, after a confirmed language change, downloads that language's
 * voice pack through the same progress display as the main sync. The shared syncing flag is held
 * for the dialog's lifetime and again for the download. This keeps a patch-timer sync and this
 * work from overlapping, and both buttons stay disabled until the download ends.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Launcher.Engine.Game;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.Sync;

namespace Launcher.UI
{
    internal sealed partial class MainForm
    {
        private async System.Threading.Tasks.Task OpenSettingsAsync()
        {
            // Returns while any sync runs, so the dialog never opens over a download and this
            // method never starts a second one.
            if (syncing) return;

            var texts = LanguageSettings.AvailableTextPacks(installDir, manifest);
            var currentLanguage = LanguageSettings.Read();
            using (var dialog = new SettingsForm(texts, manifest?.Voices, currentLanguage))
            {
                // The flag is held while the dialog is open, so a patch-timer tick in that time is
                // dropped instead of starting a sync under the download below.
                syncing = true;
                DialogResult answer;
                try { answer = dialog.ShowDialog(this); }
                finally { syncing = false; }
                if (answer != DialogResult.OK) return;
                var next = dialog.Language;
                // A cancelled dialog, a null choice, or the same code in another letter case ends
                // here, with nothing written or downloaded.
                if (next == null || string.Equals(next, currentLanguage, StringComparison.OrdinalIgnoreCase)) return;
                LanguageSettings.Write(next);
            }

            syncing = true;
            // Start's earlier state is saved so that finally restores it rather than forcing it
            // on.
            var couldStart = start.Enabled;
            start.Enabled = false;
            setting.Enabled = false;
            try
            {
                // Progress is built on the UI thread, so OnProgress runs there even though the
                // engine reports from the pool.
                var progress = new Progress<SyncProgress>(OnProgress);
                // The engine's (done, size) callback becomes one Voice-phase report with equal
                // file and total figures, so both bars move together.
                await System.Threading.Tasks.Task.Run(() => VoiceSync.EnsureAsync(
                    installDir, manifest, LanguageSettings.Read(), new DownloadOptions(), null,
                    (done, size) => ((IProgress<SyncProgress>)progress).Report(new SyncProgress
                    {
                        Phase = SyncPhase.Voice,
                        File = VoiceSync.DefaultPath,
                        CurrentDone = done,
                        CurrentTotal = size,
                        TotalDone = done,
                        TotalTotal = size
                    }), cts.Token, null)).ConfigureAwait(true);
                // Clearing latest stops the status timer from writing download text over the ready
                // message.
                current.Percent = 100; total.Percent = 100; latest = null;
                SetStatus("Ready to play");
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // The form may have closed during the await; a disposed form gets no status or
                // message box.
                if (IsDisposed) return;
                latest = null;
                SetStatus("Update failed");
                MessageBox.Show(this, "The voice pack could not be downloaded.\n" + Describe(ex),
                    "renroTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                syncing = false;
                // Setting comes back on unconditionally, because the dialog could only open while
                // it was enabled.
                if (!IsDisposed) { start.Enabled = couldStart; setting.Enabled = true; }
            }
        }
    }
}
