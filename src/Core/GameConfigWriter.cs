using System.IO;
using System.Text;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Generates the game config files before every launch, so a freshly patched client
    /// works without manual cfg edits. CRLF + ASCII + no BOM.
    /// - connect.cfg's [MutexSetup] block disables the single-instance mutex.
    /// - autoexec.cfg: the input defaults plus display settings.
    /// - CombatArms.cfg points at the auth and Clan servers.
    /// </summary>
    public static class GameConfigWriter
    {
        public const int DefaultScreenWidth = 1920;
        public const int DefaultScreenHeight = 1080;

        /// <summary>
        /// CRLF endings. Written verbatim on every WriteAll, so any edits to connect.cfg are
        /// overwritten.
        /// </summary>
        public const string ConnectCfgOnline = "[MutexSetup]\r\n" +
                            "MutexEnable=0\r\n" +
                            "\r\n" +
                            "[Screen]\r\n" +
                            "Windowed=1\r\n" +
                            "\r\n" +
                            "[Direct3D]\r\n" +
                            "Direct3D9Ex=0\r\n" +
                            "\r\n" +
                            "[Lantest]\r\n" +
                            "IgnoreAuthConnection=FALSE\r\n" +
                            "\r\n" +
                            "[Debug]\r\n" +
                            "ConsoleLog=1\r\n";

        /// <summary>
        /// ASCIIEncoding emits no preamble, so no BOM is written. Non-ASCII characters become '?'
        /// both when reading and when writing.
        /// </summary>
        private static readonly Encoding AsciiNoBom = new ASCIIEncoding();

        /// <summary>
        /// Appends the window and resolution settings to the input defaults, forces mouse
        /// smoothing off and turns the FPS display on.
        /// </summary>
        public static string BuildAutoexecCfg(string inputDefaultsContent, int screenWidth, int screenHeight)
        {
            // The input defaults come first, unchanged. They should end with CRLF, or "Windowed"
            // runs onto their last line.
            return inputDefaultsContent +
                "\"Windowed\" \"1\"\r\n" +
                $"\"ScreenWidth\" \"{screenWidth}\"\r\n" +
                $"\"ScreenHeight\" \"{screenHeight}\"\r\n" +
                "\"MouseSmoothingEnable\" \"0\"\r\n" +
                "\"ShowFPS\" \"1\"\r\n";
        }

        public static string BuildCombatArmsCfg(string authIp, int authPort, string clanUrl)
        {
            return $"[Connection]\r\nAuthIP={authIp}\r\nAuthPort={authPort}\r\n\r\n[Clan]\r\nURL={clanUrl}\r\n";
        }

        public static void WriteAll(string gameRoot, string authIp, int authPort, string clanUrl, int screenWidth = DefaultScreenWidth, int screenHeight = DefaultScreenHeight)
        {
            // WriteAllText creates or truncates the file, so each launch fully regenerates it.
            File.WriteAllText(Path.Combine(gameRoot, "connect.cfg"), ConnectCfgOnline, AsciiNoBom);

            string inputDefaultsPath = Path.Combine(gameRoot, "input_defaults.cfg");
            // A missing input_defaults.cfg yields an autoexec.cfg holding only the appended
            // display lines.
            string inputDefaults = File.Exists(inputDefaultsPath) ? File.ReadAllText(inputDefaultsPath, AsciiNoBom) : string.Empty;
            File.WriteAllText(Path.Combine(gameRoot, "autoexec.cfg"), BuildAutoexecCfg(inputDefaults, screenWidth, screenHeight), AsciiNoBom);

            File.WriteAllText(Path.Combine(gameRoot, "CombatArms.cfg"), BuildCombatArmsCfg(authIp, authPort, clanUrl), AsciiNoBom);
        }
    }
}
