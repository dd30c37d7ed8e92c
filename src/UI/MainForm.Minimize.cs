/*
 * Keeps the launcher alive in the notification area while pre-patching is on. A user close hides
 * the form, and only Exit or a close for another reason reaches the real shutdown, which cancels
 * the shared token used by running syncs.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.Sync;

namespace Launcher.UI
{
    internal sealed partial class MainForm
    {
        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void Exit()
        {
            // This flag is set before Close so that OnFormClosing lets the close through even with
            // pre-patching on.
            exiting = true;
            Close();
        }

        private void SetPrePatch(bool on)
        {
            prePatch = on;
            // CreateSubKey opens the key, or creates it if it is missing, so the first toggle also
            // works.
            using (var key = Registry.CurrentUser.CreateSubKey(LauncherKey))
            {
                key.SetValue("PrePatch", on ? 1 : 0, RegistryValueKind.DWord);
            }
            tray.Visible = on;
            patchTimer.Enabled = on;
            Invalidate(PrePatchArea);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (prePatch && !exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                // The hint balloon appears only on the first hide in each process run.
                if (!trayHintShown)
                {
                    trayHintShown = true;
                    tray.ShowBalloonTip(5000, "renroTro", "renroTro keeps running here and installs new patches for you.", ToolTipIcon.Info);
                }
                return;
            }
            cts.Cancel();
            tray.Visible = false;
            base.OnFormClosing(e);
        }
    }
}
