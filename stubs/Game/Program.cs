// Stand-in for the game executable renroTro.exe: appends the arguments it was started with
// ("<loginHost> <loginPort>") to renroTro.log beside itself, then runs until it is ended, as a
// game being played does.
using System;
using System.IO;
using System.Threading;

namespace Game
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "renroTro.log");
            File.AppendAllText(log, DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
