using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Launcher.UI
{
    internal static class Program
    {
        private const string MutexName = "renroTro.Launcher.Instance";

        [STAThread]
        private static void Main(string[] args)
        {
            var repair = args.Contains("--repair", StringComparer.OrdinalIgnoreCase);
            var tray = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);
            var updated = args.Contains("--updated", StringComparer.OrdinalIgnoreCase);

            using (var mutex = new Mutex(false, MutexName))
            {
                // After a self-update the old instance is still exiting, so this one waits for it
                // instead of asking it to show.
                if (!Acquire(mutex, updated ? Timeout.Infinite : 0))
                {
                    MainForm.AskRunningLauncherToShow();
                    return;
                }
                try
                {
                    if (updated) RemoveOldLauncher();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm(repair, startHidden: tray));
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static bool Acquire(Mutex mutex, int timeout)
        {
            try
            {
                return mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // The holder ended without releasing it; the mutex is now owned by this thread.
                return true;
            }
        }

        private static void RemoveOldLauncher()
        {
            // SelfUpdate.Swap renamed the previous exe to "<name>.old"; it was in use until the old
            // instance ended.
            try
            {
                File.Delete(Application.ExecutablePath + ".old");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
    }
}
