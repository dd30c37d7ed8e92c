using System.Diagnostics;
using Launcher.Engine.Manifest;
using Launcher.Engine.Util;

namespace Launcher.Engine.Game
{
    public static class GameStarter
    {
        /// <summary>Starts the game executable with the login host and port as its arguments.</summary>
        public static Process Start(string installDir, GameInfo game)
        {
            // The validated host has no spaces, so it stays one argument. The exe is resolved
            // under installDir and started directly, not through the shell.
            var psi = new ProcessStartInfo(PathSafety.ToLocal(installDir, game.Exe),
                                           game.LoginHost + " " + game.LoginPort)
            {
                WorkingDirectory = installDir,
                UseShellExecute = false
            };
            return Process.Start(psi);
        }
    }
}
