/*
 * Picks one of three modes from the command line: rendering the main form's states to PNG files, a
 * headless update that logs to launcher.log and returns an exit code, or the interactive window.
 * The headless and interactive modes both load their endpoints through ReadConfigJson and
 * LauncherConfigReader. The headless path fetches the manifest, plans work against a cache of
 * known file hashes, and replaces the launcher binary when the plan asks for it. It then checks
 * disk space, downloads the files, and saves the cache whether the download succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CombatArms.Launcher.Core;

namespace CombatArms.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// Used as the headless HttpClient's Timeout. A request that exceeds it throws, and during
        /// the manifest fetch that is logged as the server being unreachable.
        /// </summary>
        private const int NetworkTimeoutSeconds = 10;
        /// <summary>
        /// -4 is the Win32 DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 handle value passed to
        /// SetProcessDpiAwarenessContext.
        /// </summary>
        private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        private static void EnableDpiAwareness()
        {
            // WinForms AutoScaleMode.Font is DPI-unstable across monitors; keep the process
            // DPI-aware so the layout and screenshots stay consistent.
            try
            {
                // If the per-monitor v2 call returns false, the older system-wide DPI-aware call
                // is tried instead.
                if (!SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2))
                    SetProcessDPIAware();
            }
            catch (EntryPointNotFoundException)
            {
                // User32 builds without SetProcessDpiAwarenessContext throw
                // EntryPointNotFoundException. Any failure of the fallback is ignored, so startup
                // goes on without DPI awareness.
                try
                {
                    SetProcessDPIAware();
                }
                catch
                {
                }
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Called first, before any message box or form is created in any mode.
            EnableDpiAwareness();
            LauncherArgs launcherArgs;
            // OR-ing keeps the protocols already enabled and adds TLS 1.2 for the HTTPS requests
            // below.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                launcherArgs = LauncherArgs.Parse(args);
            }
            catch (ArgumentException ex)
            {
                // Parsing happens before the mode is chosen, so bad arguments show a dialog and
                // return 1 even when --update-only was passed.
                MessageBox.Show(ex.Message, "Combat Arms", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            var exePath = Application.ExecutablePath;
            var exeDir = Path.GetDirectoryName(exePath);
            // --game-dir only moves the game files; launcher.json and launcher.log are still read
            // and written beside the exe.
            var gameDir = string.IsNullOrEmpty(launcherArgs.GameDir) ? exeDir : launcherArgs.GameDir;

            // --render is checked before --update-only, so it wins when both are given, and it
            // never reads launcher.json.
            if (!string.IsNullOrEmpty(launcherArgs.RenderDir))
            {
                return RunRender(launcherArgs.RenderDir);
            }

            if (launcherArgs.UpdateOnly)
            {
                return RunHeadless(exePath, exeDir, gameDir);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            LauncherConfig config;
            try
            {
                config = LauncherConfigReader.Parse(ReadConfigJson(exeDir));
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The launcher configuration could not be read:\n\n" + ex.Message,
                    "Combat Arms",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }

            // Blocks until the form closes, then exits with 0 whatever happened inside the window.
            Application.Run(new MainForm(gameDir, config));
            return 0;
        }

        private static string ReadConfigJson(string exeDir)
        {
            // A launcher.json beside the exe takes precedence; otherwise the embedded resource
            // named launcher-default.json is read.
            string sideloaded = Path.Combine(exeDir, "launcher.json");
            if (File.Exists(sideloaded))
                return File.ReadAllText(sideloaded);

            using (var stream = typeof(Program).Assembly.GetManifestResourceStream("launcher-default.json"))
            {
                if (stream == null)
                    throw new FileNotFoundException(
                        "No launcher.json beside the exe and no embedded default config.");

                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        private static int RunRender(string outputDir)
        {
            Directory.CreateDirectory(outputDir);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Fixed loopback endpoints keep rendering independent of any launcher.json.
            var localhostConfig = new LauncherConfig
            {
                Server = "127.0.0.1",
                AuthPort = 10002,
                PatchUrl = "http://127.0.0.1:10001/patch/",
                ClanUrl = "http://127.0.0.1:10003",
            };

            using (var form = new MainForm(Path.GetTempPath(), localhostConfig, false))
            {
                form.ForceCreateAndLayout();

                // The four states are applied one after another on the same form, and each is
                // captured to its own PNG before the next is applied.
                form.ApplyRenderState(MainForm.RenderState.MainIdle);
                SaveScreenshot(form, Path.Combine(outputDir, "launcher-main.png"));

                form.ApplyRenderState(MainForm.RenderState.MainUpdating);
                SaveScreenshot(form, Path.Combine(outputDir, "launcher-main-updating.png"));

                form.ApplyRenderState(MainForm.RenderState.CreateAccount);
                SaveScreenshot(form, Path.Combine(outputDir, "launcher-create-account.png"));

                form.ApplyRenderState(MainForm.RenderState.ChangePassword);
                SaveScreenshot(form, Path.Combine(outputDir, "launcher-change-password.png"));
            }

            return 0;
        }

        private static void SaveScreenshot(MainForm form, string path)
        {
            using (var bitmap = form.CaptureBitmap())
            {
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        private sealed class SynchronousProgress<T> : IProgress<T>
        {
            private readonly Action<T> _action;

            public SynchronousProgress(Action<T> action)
            {
                _action = action;
            }

            // Unlike Progress<T>, this must run the callback inline: the headless path exits
            // right after RunAsync returns, and posting to the SynchronizationContext would
            // still be pending at that point.
            public void Report(T value)
            {
                _action(value);
            }
        }

        private static int RunHeadless(string exePath, string exeDir, string gameRoot)
        {
            // The log is created before anything can fail, so even an exception escaping the async
            // path is recorded.
            var log = new LauncherLog(Path.Combine(exeDir, "launcher.log"));
            try
            {
                // Blocks on the async run. Outcomes map to exit codes 0, 1 or 2, and any exception
                // that escapes becomes 1.
                return LauncherExitCodes.For(RunHeadlessAsync(exePath, exeDir, gameRoot, log).GetAwaiter().GetResult());
            }
            catch (Exception ex)
            {
                log.Write("FATAL: " + ex);
                return LauncherExitCodes.Failure;
            }
        }

        /// <summary>
        /// No WinForms here: this runs from a desktop shortcut, so there is nowhere useful to
        /// put a modal. Everything goes to launcher.log; the exit code lets scripting tell a
        /// routine "could not reach the server" apart from a real failure.
        /// </summary>
        private static async Task<HeadlessOutcome> RunHeadlessAsync(string exePath, string exeDir, string gameRoot, LauncherLog log)
        {
            log.Write("Starting (--update-only), game dir: " + gameRoot);

            // A running game ends the run with success and no file changes.
            if (EngineLauncher.IsRunning())
            {
                log.Write("Combat Arms is already running; skipping update.");
                return HeadlessOutcome.Success;
            }

            LauncherConfig config;
            try
            {
                config = LauncherConfigReader.Parse(ReadConfigJson(exeDir));
            }
            catch (Exception ex)
            {
                log.Write("ERROR: launcher configuration could not be read: " + ex.Message);
                return HeadlessOutcome.Failed;
            }

            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(NetworkTimeoutSeconds) })
            {
                log.Write("Checking files...");
                PatchManifest manifest;
                // Catch order matters here. A FormatException from ManifestReader is logged as a
                // failure (code 1), while every other exception in this block, such as a
                // connection error or timeout, maps to ServerUnreachable (code 2).
                try
                {
                    var manifestResponse = await http.GetAsync(UrlUtil.Combine(config.PatchUrl, "manifest.json"));
                    // A 404 means no manifest exists yet. That outcome exits with code 0.
                    if (manifestResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        log.Write("No patch has been published yet.");
                        return HeadlessOutcome.NoPatchPublished;
                    }

                    if (!manifestResponse.IsSuccessStatusCode)
                    {
                        log.Write("ERROR: update server answered " + (int)manifestResponse.StatusCode + " for the manifest.");
                        return HeadlessOutcome.Failed;
                    }
                    manifest = ManifestReader.Parse(await manifestResponse.Content.ReadAsStringAsync());
                }
                catch (FormatException ex)
                {
                    log.Write("ERROR: manifest could not be read: " + ex.Message);
                    return HeadlessOutcome.Failed;
                }
                catch (Exception ex)
                {
                    log.Write("Update server unreachable: " + ex.Message);
                    return HeadlessOutcome.ServerUnreachable;
                }

                // Hashing the running exe lets the planner tell whether the launcher itself is out
                // of date.
                var launcherSha256 = FileHasher.Sha256File(exePath);
                var cachePath = Path.Combine(gameRoot, "launcher-state.json");
                var cache = StateCache.Load(cachePath);
                var plan = UpdatePlanner.Compute(manifest, gameRoot, cache, launcherSha256);
                // Decided before any download, so a root with no Engine.exe is treated as a fresh
                // install by PatchDownloadRunner.
                bool isInstall = !EngineLauncher.ExistsIn(gameRoot);

                if (plan.SelfUpdateNeeded && plan.LauncherEntry != null)
                {
                    log.Write("Updating launcher...");
                    var entry = plan.LauncherEntry;
                    // The new binary is downloaded to the exe path plus ".new". This process keeps
                    // running the code already loaded for the rest of the run.
                    var exeNewPath = exePath + ".new";
                    try
                    {
                        await GameDownloader.DownloadAsync(
                            http, PatchDownloadRunner.BuildFileUrl(config.PatchUrl, entry.Path), exeNewPath,
                            entry.Size, entry.Sha256, _ => { });
                        SelfUpdate.SwapIn(exePath);
                        log.Write("Launcher binary updated on disk; finishing this run with the build already loaded.");
                    }
                    catch (Exception ex)
                    {
                        // A failed self-update ends the run before any game file is downloaded.
                        log.Write("Launcher self-update failed: " + ex.Message);
                        return HeadlessOutcome.Failed;
                    }
                }

                var filesToDownload = new List<FilePlanEntry>(plan.ToDownload());
                if (filesToDownload.Count == 0)
                {
                    log.Write("Nothing to update.");
                    return HeadlessOutcome.Success;
                }

                try
                {
                    // Space is checked against the bytes still missing, counting existing
                    // .download partials as already on disk. A short drive throws an IOException
                    // that lands in the catch below, which also saves the cache.
                    DiskSpaceCheck.EnsureEnoughFreeSpace(gameRoot, DiskSpaceCheck.BytesStillNeeded(filesToDownload, gameRoot));

                    // Only a status text that differs from the previous one is logged, so repeated
                    // reports with the same text add no lines.
                    string lastLogged = null;
                    var progress = new SynchronousProgress<DownloadProgress>(p =>
                    {
                        if (p.StatusText != lastLogged)
                        {
                            log.Write(p.StatusText);
                            lastLogged = p.StatusText;
                        }
                    });

                    // CancellationToken.None is passed because the headless run has no way to be
                    // cancelled.
                    await PatchDownloadRunner.RunAsync(
                        http, config.PatchUrl, gameRoot, plan, cache, isInstall,
                        manifest.TotalSize, progress, CancellationToken.None);
                    // Saving on success lets hashes recorded during this run be reused on the next
                    // check.
                    StateCache.Save(cachePath, cache);
                }
                catch (Exception ex)
                {
                    // Persist whatever did finish so the next run (shortcut or in-app button)
                    // resumes instead of re-downloading it.
                    StateCache.Save(cachePath, cache);
                    log.Write("Update failed: " + ex.Message);
                    return HeadlessOutcome.Failed;
                }
            }

            // Reached only after a completed download; every earlier return logs its own ending.
            log.Write("Done.");
            return HeadlessOutcome.Success;
        }

    }
}
