/*
 * Builds a separate temp tree for each test: patch, clan, game and app folders, a copy of the
 * built Launcher.exe in app, and a launcher.json that points at two loopback ports chosen when the
 * object is made. The path helpers map relative names into those folders. WritePatchFile, Publish
 * and StartServer prepare what the server serves, and RunLauncher runs the copied exe under mono.
 * Dispose stops the server if one was started and deletes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Launcher.Tests
{
    /// <summary>A temp folder with a patch folder, a Clan folder, a game folder and a launcher copy, and the stand-in server.</summary>
    internal sealed class TestEnv : IDisposable
    {
        /// <summary>
        /// This is the test output folder, where the built Launcher.exe and Engine.exe are found.
        /// </summary>
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID per instance keeps the temp trees of separate tests apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so both ports are known when
        /// launcher.json is written.
        /// </summary>
        public readonly int PatchPort = FreePort();
        public readonly int ClanPort = FreePort();
        private StubServer.Server _server;

        public TestEnv()
        {
            foreach (string dir in new[] { "patch", "clan", "game", "app" })
                Directory.CreateDirectory(Path.Combine(Root, dir));
            File.Copy(Path.Combine(BinDir, "Launcher.exe"), ExePath);
            File.WriteAllText(Path.Combine(Root, "app", "launcher.json"),
                "{ \"server\": \"127.0.0.1\", \"authPort\": 10002, \"patchUrl\": \"" + PatchUrl + "\", \"clanUrl\": \"" + ClanUrl + "\" }");
        }

        public string Patch(string relative) { return Path.Combine(Root, "patch", relative); }
        public string Game(string relative) { return Path.Combine(Root, "game", relative); }
        public string Clan(string relative) { return Path.Combine(Root, "clan", relative); }
        public string ExePath { get { return Path.Combine(Root, "app", "Launcher.exe"); } }
        public string PatchUrl { get { return "http://127.0.0.1:" + PatchPort + "/patch/"; } }
        public string ClanUrl { get { return "http://127.0.0.1:" + ClanPort; } }
        /// <summary>
        /// The log is read fresh on each access. This throws if the launcher has not created it
        /// yet.
        /// </summary>
        public string Log { get { return File.ReadAllText(Path.Combine(Root, "app", "launcher.log")); } }

        public void WritePatchFile(string relative, int size, int seed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Patch(relative)));
            var bytes = new byte[size];
            // A Random with the same seed always gives the same bytes, which keeps generated
            // content repeatable.
            new Random(seed).NextBytes(bytes);
            File.WriteAllBytes(Patch(relative), bytes);
        }

        public void Publish(string launcherFile = null)
        {
            StubServer.Publisher.Publish(Path.Combine(Root, "patch"), null, launcherFile);
        }

        public void StartServer()
        {
            // The server exists only once this is called, so tests can first check the unreachable
            // case.
            _server = new StubServer.Server(Path.Combine(Root, "patch"), Path.Combine(Root, "clan"), PatchPort, ClanPort);
            _server.Start();
        }

        /// <summary>Starts the launcher as a user does (under mono here) and returns its exit code.</summary>
        public int RunLauncher(string arguments)
        {
            var psi = new ProcessStartInfo("mono", "\"" + ExePath + "\" " + arguments) { UseShellExecute = false };
            using (var process = Process.Start(psi))
            {
                // The launcher gets 120000 ms. If it is still running, it is killed and the test
                // fails with the arguments in the message.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("Launcher did not exit: " + arguments);
                }
                return process.ExitCode;
            }
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS choose a free loopback port. The listener is stopped at
            // once so the server can bind the port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (_server != null) _server.Dispose();
            // IOException is ignored so a failed cleanup does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
