/*
 * Drives the launcher end to end against a local server. Most tests build a TestEnv, fill its
 * patch folder, publish a manifest and start the server, then run the copied Launcher.exe as a
 * child process and check its exit code, installed file hashes and launcher.log. The account and
 * news tests call the client classes directly over an HttpClient. The play test builds a MainForm
 * and invokes its private click handler through reflection. Within each test the order matters:
 * Publish must follow any change to patch files, and StartServer must precede any step that
 * expects the server to answer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CombatArms.Launcher;
using CombatArms.Launcher.Core;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>Each job through the program's own start, or the calls MainForm makes, against the stand-ins.</summary>
    public class JobTests
    {
        /// <summary>
        /// Returns the file's SHA-256. Equal hashes for a patch file and its game copy show the
        /// install is byte-identical.
        /// </summary>
        private static string Sha(string path) { return FileHasher.Sha256File(path); }

        [Fact]
        public void UpdateOnly_InstallsThenDownloadsOnlyTheChangedFile()
        {
            using (var env = new TestEnv())
            {
                // Engine.exe comes from the test output folder, so the patch carries a real
                // executable next to the generated archives.
                File.Copy(Path.Combine(TestEnv.BinDir, "Engine.exe"), env.Patch("Engine.exe"));
                // Each seed gives fixed pseudo-random bytes, so reruns produce the same content
                // and different seeds produce different content.
                env.WritePatchFile("Game/WORLDS1.rez", 300000, 1);
                env.WritePatchFile("Game/WORLDS2.rez", 200000, 2);
                // Publish hashes the patch folder as it is now, so it must run after the files are
                // written.
                env.Publish();
                env.StartServer();

                // Exit code 0 means success. The game dir is quoted so a temp path with spaces
                // reaches the launcher as one argument.
                Assert.Equal(0, env.RunLauncher("--update-only --game-dir \"" + env.Game("") + "\""));
                foreach (string file in new[] { "Engine.exe", "Game/WORLDS1.rez", "Game/WORLDS2.rez" })
                    Assert.Equal(Sha(env.Patch(file)), Sha(env.Game(file)));
                // The game folder starts empty, so the first run reports each file as an install.
                Assert.Contains("Installing Game/WORLDS1.rez", env.Log);

                // Seed 3 rewrites WORLDS2 at the same 200000 bytes with different content, so only
                // its hash changes.
                env.WritePatchFile("Game/WORLDS2.rez", 200000, 3);
                env.Publish();
                Assert.Equal(0, env.RunLauncher("--update-only --game-dir \"" + env.Game("") + "\""));
                Assert.Equal(Sha(env.Patch("Game/WORLDS2.rez")), Sha(env.Game("Game/WORLDS2.rez")));
                // The log keeps the first run's lines, so cutting from the last "Starting" leaves
                // only the second run.
                string update = env.Log.Substring(env.Log.LastIndexOf("Starting", StringComparison.Ordinal));
                Assert.Contains("Updating Game/WORLDS2.rez", update);
                // WORLDS1 is unchanged, so the second run must not touch or even name it.
                Assert.DoesNotContain("WORLDS1", update);
            }
        }

        [Fact]
        public void UpdateOnly_ExitCodes_ForUnreachableUnpublishedAndBadConfig()
        {
            using (var env = new TestEnv())
            {
                // No server has been started, so the patch URL cannot be reached and the launcher
                // exits with 2.
                Assert.Equal(2, env.RunLauncher("--update-only --game-dir \"" + env.Game("") + "\""));
                Assert.Contains("Update server unreachable", env.Log);

                env.StartServer();
                // The server is up but nothing is published, so there is no manifest; this is
                // still exit 0.
                Assert.Equal(0, env.RunLauncher("--update-only --game-dir \"" + env.Game("") + "\""));
                Assert.Contains("No patch has been published yet.", env.Log);

                // Truncated JSON in the config beside the exe makes the launcher exit with 1
                // before any update.
                File.WriteAllText(Path.Combine(env.Root, "app", "launcher.json"), "{ \"server\": ");
                Assert.Equal(1, env.RunLauncher("--update-only --game-dir \"" + env.Game("") + "\""));
                Assert.Contains("launcher configuration could not be read", env.Log);
            }
        }

        [Fact]
        public void UpdateOnly_SwapsInThePublishedLauncher_AndPatchesTheGame()
        {
            using (var env = new TestEnv())
            {
                Directory.CreateDirectory(env.Patch("launcher"));
                // The published launcher is the current exe plus three trailing bytes, so its hash
                // differs and a self-update is required.
                File.WriteAllBytes(env.Patch("launcher/Launcher.exe"), File.ReadAllBytes(env.ExePath).Concat(new byte[] { 1, 2, 3 }).ToArray());
                env.WritePatchFile("Game/WORLDS1.rez", 1000, 1);
                // The relative path passed to Publish becomes the manifest's launcher entry.
                env.Publish("launcher/Launcher.exe");
                env.StartServer();

                Assert.Equal(0, env.RunLauncher("--update-only --game-dir \"" + env.Game("") + "\""));
                // After the run, the exe in the app folder holds exactly the published bytes.
                Assert.Equal(Sha(env.Patch("launcher/Launcher.exe")), Sha(env.ExePath));
                Assert.True(File.Exists(env.Game("Game/WORLDS1.rez")));
                Assert.Contains("Launcher binary updated", env.Log);
            }
        }

        [Fact]
        public void UpdateOnly_CorruptLauncherDownload_LeavesTheExeUntouched()
        {
            using (var env = new TestEnv())
            {
                // The manifest is hashed from this first content. The file is then overwritten, so
                // the bytes served no longer match the manifest hash.
                File.WriteAllText(env.Patch("Launcher.exe"), "not the published launcher");
                env.Publish("Launcher.exe");
                File.WriteAllText(env.Patch("Launcher.exe"), "a corrupted download");
                env.StartServer();
                string before = Sha(env.ExePath);

                // The hash mismatch makes the launcher exit with 1, and the running exe keeps its
                // old bytes.
                Assert.Equal(1, env.RunLauncher("--update-only --game-dir \"" + env.Game("") + "\""));
                Assert.Equal(before, Sha(env.ExePath));
                Assert.Contains("Launcher self-update failed", env.Log);
            }
        }

        [Fact]
        public void Render_WritesTheFourPreviews()
        {
            using (var env = new TestEnv())
            {
                string dir = Path.Combine(env.Root, "render");
                // Rendering needs no server or patch. It writes four PNGs named after the screens
                // into the given folder.
                Assert.Equal(0, env.RunLauncher("--render \"" + dir + "\""));
                foreach (string name in new[] { "launcher-main", "launcher-main-updating", "launcher-create-account", "launcher-change-password" })
                    using (var image = new Bitmap(Path.Combine(dir, name + ".png")))
                        Assert.Equal(new Size(960, 600), image.Size);

                // The progress bar is filled to 37% only in the updating state.
                using (var idle = new Bitmap(Path.Combine(dir, "launcher-main.png")))
                using (var updating = new Bitmap(Path.Combine(dir, "launcher-main-updating.png")))
                    Assert.NotEqual(idle.GetPixel(100, 490), updating.GetPixel(100, 490));
            }
        }

        [Fact]
        public async Task Accounts_RegisterAndChangePassword_WithTheServersRefusals()
        {
            using (var env = new TestEnv())
            using (var http = new HttpClient())
            {
                // The clan folder's invites.txt lists the one invite code the server accepts.
                File.WriteAllText(env.Clan("invites.txt"), "SEASON3\n");
                env.StartServer();

                // A wrong invite code is refused. Registering the same login a second time is
                // refused with the server's message.
                Assert.False((await AccountClient.RegisterAsync(http, env.ClanUrl, "player1", "password1", "WRONG")).Success);
                Assert.True((await AccountClient.RegisterAsync(http, env.ClanUrl, "player1", "password1", "SEASON3")).Success);
                var taken = await AccountClient.RegisterAsync(http, env.ClanUrl, "player1", "password2", "SEASON3");
                Assert.False(taken.Success);
                Assert.Equal("That login is already taken.", taken.Message);

                // A password change needs the current password. The second change uses newpass1,
                // which shows the first change was kept.
                Assert.False((await AccountClient.ChangePasswordAsync(http, env.ClanUrl, "player1", "wrongpass1", "newpass1")).Success);
                Assert.True((await AccountClient.ChangePasswordAsync(http, env.ClanUrl, "player1", "password1", "newpass1")).Success);
                Assert.True((await AccountClient.ChangePasswordAsync(http, env.ClanUrl, "player1", "newpass1", "newpass2")).Success);
            }
        }

        [Fact]
        public async Task News_ShowsTheFile_AndNullWithoutOneOrWithoutServer()
        {
            using (var env = new TestEnv())
            using (var http = new HttpClient())
            {
                // With no server the fetch gives null instead of throwing. With a server but no
                // news.txt it is also null.
                Assert.Null(await NewsClient.FetchAsync(http, env.ClanUrl));
                env.StartServer();
                Assert.Null(await NewsClient.FetchAsync(http, env.ClanUrl));
                File.WriteAllText(env.Clan("news.txt"), "  Season 3 is live.\n");
                // The served text comes back trimmed of its leading spaces and trailing newline.
                Assert.Equal("Season 3 is live.", await NewsClient.FetchAsync(http, env.ClanUrl));
            }
        }

        [Fact]
        public void Play_WritesConfigs_DisablesUnlistedArchives_AndStartsTheEngine()
        {
            using (var env = new TestEnv())
            {
                // The game folder gets the engine, one listed archive, one leftover archive and
                // the input defaults that autoexec.cfg must begin with.
                File.Copy(Path.Combine(TestEnv.BinDir, "Engine.exe"), env.Game("Engine.exe"));
                Directory.CreateDirectory(env.Game("Game"));
                File.WriteAllText(env.Game("Game/WORLDS1.rez"), "patched");
                File.WriteAllText(env.Game("Game/extra.rez"), "left over");
                File.WriteAllText(env.Game("input_defaults.cfg"), "bind w forward\r\n");
                var cache = new System.Collections.Generic.Dictionary<string, FileState>();
                // Only WORLDS1 goes into the saved state cache, so extra.rez counts as unlisted
                // and Play must disable it.
                HashCache.GetOrComputeHash(env.Game("Game/WORLDS1.rez"), "Game/WORLDS1.rez", cache);
                StateCache.Save(env.Game("launcher-state.json"), cache);

                // The config is built in code, so this test does not read launcher.json.
                var config = new LauncherConfig { Server = "127.0.0.1", AuthPort = 10002, PatchUrl = env.PatchUrl, ClanUrl = env.ClanUrl };
                using (var form = new MainForm(env.Game(""), config, false))
                {
                    // PlayClicked is private and has the click-handler signature, so it is fetched
                    // by reflection and called with the form as sender.
                    MethodInfo play = typeof(MainForm).GetMethod("PlayClicked", BindingFlags.NonPublic | BindingFlags.Instance);
                    // A config file that cannot be written: the error box is closed, Play comes back and nothing starts.
                    using (new FileStream(env.Game("connect.cfg"), FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var closer = new System.Windows.Forms.Timer { Interval = 300 })
                    {
                        // Every 300 ms the timer closes each open form other than the main form,
                        // so the error box raised by the locked file goes away and Invoke returns.
                        closer.Tick += (s, e) => { foreach (var box in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f != form).ToList()) box.Close(); };
                        closer.Start();
                        play.Invoke(form, new object[] { form, EventArgs.Empty });
                    }
                    // After the failed attempt the Play button must be enabled again.
                    Assert.True(((System.Windows.Forms.Button)typeof(MainForm).GetField("_play", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Enabled);
                    Assert.False(File.Exists(env.Game("engine-started.txt")));
                    // With the lock released, this second call must write the configs and start
                    // the engine.
                    play.Invoke(form, new object[] { form, EventArgs.Empty });
                }

                string record = env.Game("engine-started.txt");
                // This polls for the engine's record file for up to 300 × 100 ms = 30 s. The extra
                // 200 ms below gives the engine time to finish writing it.
                for (int i = 0; i < 300 && !File.Exists(record); i++) Thread.Sleep(100);
                Thread.Sleep(200);
                // The auth server and port in the engine's arguments come from the config built
                // above.
                Assert.Contains("args: -windowed -authip 127.0.0.1 -authport 10002", File.ReadAllText(record));
                // Game("") ends with a separator, so TrimEnd strips it to match the engine's
                // reported working folder.
                Assert.Contains("cwd: " + Path.GetFullPath(env.Game("")).TrimEnd('/'), File.ReadAllText(record));
                Assert.True(File.Exists(env.Game("Game/extra.rez.disabled")));
                Assert.True(File.Exists(env.Game("Game/WORLDS1.rez")));
                // autoexec.cfg starts with the input defaults verbatim, followed by the windowed
                // setting.
                Assert.StartsWith("bind w forward\r\n\"Windowed\" \"1\"", File.ReadAllText(env.Game("autoexec.cfg")));
                Assert.True(File.Exists(env.Game("connect.cfg")) && File.Exists(env.Game("CombatArms.cfg")));
            }
        }
    }
}
