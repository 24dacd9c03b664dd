using System.Diagnostics;
using System.IO;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Builds the command line and start info for the game client. WorkingDirectory is the
    /// game root so the client's relative paths resolve.
    /// </summary>
    public static class EngineLauncher
    {
        public const string ExeName = "Engine.exe";

        public static string BuildArguments(string authIp, int authPort)
        {
            return "-windowed -authip " + authIp + " -authport " + authPort;
        }

        public static ProcessStartInfo BuildStartInfo(string gameRoot, string authIp, int authPort)
        {
            // With UseShellExecute true the client is started through the shell, with no
            // redirected streams.
            return new ProcessStartInfo
            {
                FileName = Path.Combine(gameRoot, ExeName),
                Arguments = BuildArguments(authIp, authPort),
                WorkingDirectory = gameRoot,
                UseShellExecute = true,
            };
        }

        public static bool IsRunning()
        {
            // Matches by name without ".exe", so any process named Engine counts, whatever its
            // directory.
            return Process.GetProcessesByName("Engine").Length > 0;
        }

        public static bool ExistsIn(string gameRoot)
        {
            return File.Exists(Path.Combine(gameRoot, ExeName));
        }
    }
}
