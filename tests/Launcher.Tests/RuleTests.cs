/*
 * Unit tests for the rules under the jobs: the update planner, the state cache, manifest and
 * config parsing, resumable downloads, progress reports, archive disabling and account validation.
 * Most use TestEnv only for its temp folders; the download tests also publish and start the
 * server. RangeRecorder logs the Range header of each request. SyncProgress runs the callback at
 * once on the reporting thread, unlike Progress<T>, which posts to a captured context, so the
 * reports list is complete when RunAsync's await returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CombatArms.Launcher.Core;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Size is the string's length and the hash is taken over its ASCII bytes. These match a
        /// file written with the same ASCII string by WriteAllText.
        /// </summary>
        private static ManifestFileEntry Entry(string path, string content)
        {
            return new ManifestFileEntry { Path = path, Size = content.Length, Sha256 = FileHasher.Sha256Bytes(System.Text.Encoding.ASCII.GetBytes(content)) };
        }

        [Fact]
        public void Planner_DownloadsMissingAndChanged_TrustsTheCache_AndSpotsANewLauncher()
        {
            using (var env = new TestEnv())
            {
                // "same" matches its entry. "changed" differs only in content at the same length,
                // so only the hash catches it.
                File.WriteAllText(env.Game("same.rez"), "same");
                File.WriteAllText(env.Game("changed.rez"), "old!");
                // On disk cached.rez holds "xxxx", but its cache entry has the file's real size
                // and time with the hash of "good". The planner trusts the cache and skips the
                // file without rehashing.
                File.WriteAllText(env.Game("cached.rez"), "xxxx");
                var info = new FileInfo(env.Game("cached.rez"));
                var cache = new Dictionary<string, FileState>
                {
                    { "cached.rez", new FileState { Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc, Sha256 = Entry("cached.rez", "good").Sha256 } },
                };
                var manifest = new PatchManifest
                {
                    Files = { Entry("same.rez", "same"), Entry("changed.rez", "new!"), Entry("cached.rez", "good"), Entry("Game/missing.rez", "gone") },
                    Launcher = Entry("Launcher.exe", "v2"),
                };

                // The last argument is the running launcher's hash. v1 differs from the manifest's
                // v2, so a self-update is flagged; passing v2 clears it.
                var plan = UpdatePlanner.Compute(manifest, env.Game(""), cache, Entry("Launcher.exe", "v1").Sha256);
                // Downloads follow manifest order. The missing file under Game/ is included
                // although it has no folder yet.
                Assert.Equal(new[] { "changed.rez", "Game/missing.rez" }, plan.ToDownload().Select(f => f.Path));
                Assert.True(plan.SelfUpdateNeeded);
                Assert.False(UpdatePlanner.Compute(manifest, env.Game(""), cache, Entry("Launcher.exe", "v2").Sha256).SelfUpdateNeeded);
            }
        }

        [Fact]
        public void StateCache_KeepsTheTimeToTheTick_AndUnreadableGivesEmpty()
        {
            using (var env = new TestEnv())
            {
                // The time carries 1234567 extra ticks (0.1234567 s), so a round trip that keeps
                // only seconds or milliseconds would fail.
                var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddTicks(1234567);
                // The key has a space and quotes to test escaping. A size of 5000000000 is above
                // the int range, so it must be stored as a long.
                StateCache.Save(env.Game("state.json"), new Dictionary<string, FileState> { { "Game/a \"b\".rez", new FileState { Size = 5000000000, LastWriteUtc = when, Sha256 = "ab" } } });
                var loaded = StateCache.Load(env.Game("state.json"))["Game/a \"b\".rez"];
                Assert.Equal(when, loaded.LastWriteUtc);
                Assert.Equal(5000000000, loaded.Size);

                // A broken file and a missing file both load as an empty cache instead of
                // throwing.
                File.WriteAllText(env.Game("state.json"), "{ broken");
                Assert.Empty(StateCache.Load(env.Game("state.json")));
                Assert.Empty(StateCache.Load(env.Game("absent.json")));
            }
        }

        [Fact]
        public void Manifest_LauncherIsOptional_TotalIsTheGameFiles_AndBadEntriesFail()
        {
            // Without a "launcher" key, Launcher stays null. TotalSize sums only the game files: 2
            // + 3 = 5.
            var manifest = ManifestReader.Parse("{\"version\":\"7\",\"files\":[{\"path\":\"a\",\"size\":2,\"sha256\":\"x\"},{\"path\":\"b/c\",\"size\":3,\"sha256\":\"y\"}]}");
            Assert.Null(manifest.Launcher);
            Assert.Equal(5, manifest.TotalSize);
            Assert.Equal("b/c", manifest.Files[1].Path);

            // A size written as a JSON string is rejected with a FormatException whose message
            // names the field.
            var ex = Assert.Throws<FormatException>(() => ManifestReader.Parse("{\"version\":\"7\",\"files\":[{\"path\":\"a\",\"size\":\"2\",\"sha256\":\"x\"}]}"));
            Assert.Contains("size", ex.Message);
        }

        [Fact]
        public void Config_EmbeddedDefaultReads_MissingKeyAndBadJsonFail()
        {
            // The default config is an embedded resource in the launcher assembly, so the test
            // checks that it parses.
            using (var stream = typeof(CombatArms.Launcher.MainForm).Assembly.GetManifestResourceStream("launcher-default.json"))
            using (var reader = new StreamReader(stream))
            {
                var config = LauncherConfigReader.Parse(reader.ReadToEnd());
                Assert.Equal(10002, config.AuthPort);
                Assert.Equal("http://127.0.0.1:10001/patch/", config.PatchUrl);
            }

            // A config missing authPort fails, and the message names that key.
            var missing = Assert.Throws<FormatException>(() => LauncherConfigReader.Parse("{\"server\":\"h\",\"patchUrl\":\"p\",\"clanUrl\":\"c\"}"));
            Assert.Contains("authPort", missing.Message);
            // A trailing comma and a top-level array are both rejected as FormatException.
            Assert.Throws<FormatException>(() => LauncherConfigReader.Parse("{\"server\":\"h\",}"));
            Assert.Throws<FormatException>(() => LauncherConfigReader.Parse("[1, 2]"));
        }

        /// <summary>
        /// Records each request's Range header, or null when there is none, then passes the request
        /// on to a real HttpClientHandler.
        /// </summary>
        private sealed class RangeRecorder : DelegatingHandler
        {
            public readonly List<string> Ranges = new List<string>();
            public RangeRecorder() : base(new HttpClientHandler()) { }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Ranges.Add(request.Headers.Range == null ? null : request.Headers.Range.ToString());
                return base.SendAsync(request, cancellationToken);
            }
        }

        [Fact]
        public async Task Download_ResumesAPartialFileWithARangeRequest()
        {
            using (var env = new TestEnv())
            {
                env.WritePatchFile("Game/big.rez", 500000, 7);
                env.Publish();
                env.StartServer();
                var manifest = ManifestReader.Parse(File.ReadAllText(env.Patch("manifest.json")));
                var cache = new Dictionary<string, FileState>();
                var plan = UpdatePlanner.Compute(manifest, env.Game(""), cache, null);
                Directory.CreateDirectory(env.Game("Game"));
                // A .download part file holding the first 200000 of 500000 bytes is left in place
                // for the runner to resume.
                File.WriteAllBytes(env.Game("Game/big.rez.download"), File.ReadAllBytes(env.Patch("Game/big.rez")).Take(200000).ToArray());

                var recorder = new RangeRecorder();
                var reports = new List<DownloadProgress>();
                using (var http = new HttpClient(recorder))
                    await PatchDownloadRunner.RunAsync(http, env.PatchUrl, env.Game(""), plan, cache, false, manifest.TotalSize,
                        new SyncProgress(reports.Add), CancellationToken.None);

                // Exactly one request is made, and it asks for the open-ended range starting at
                // byte 200000.
                Assert.Equal(new[] { "bytes=200000-" }, recorder.Ranges);
                Assert.Equal(FileHasher.Sha256File(env.Patch("Game/big.rez")), FileHasher.Sha256File(env.Game("Game/big.rez")));
                // The first report already counts the resumed part: 200000 / 500000 = 40%.
                Assert.Equal(40, reports[0].PercentComplete);
                Assert.Equal(100, reports.Last().PercentComplete);
                // The runner records the finished file's hash in the cache it was given.
                Assert.Equal(manifest.Files[0].Sha256, cache["Game/big.rez"].Sha256);
            }
        }

        private sealed class SyncProgress : IProgress<DownloadProgress>
        {
            private readonly Action<DownloadProgress> _report;
            public SyncProgress(Action<DownloadProgress> report) { _report = report; }
            public void Report(DownloadProgress value) { _report(value); }
        }

        [Fact]
        public async Task Progress_InstallCountsPresentFilesAsDone()
        {
            using (var env = new TestEnv())
            {
                env.WritePatchFile("a.rez", 1000, 1);
                env.WritePatchFile("b.rez", 3000, 2);
                env.Publish();
                env.StartServer();
                // a.rez is already present: 1000 of the 4000 total bytes. The plan is built with
                // an empty cache, so a.rez is judged from disk.
                File.Copy(env.Patch("a.rez"), env.Game("a.rez"));
                var manifest = ManifestReader.Parse(File.ReadAllText(env.Patch("manifest.json")));
                var plan = UpdatePlanner.Compute(manifest, env.Game(""), new Dictionary<string, FileState>(), null);

                var reports = new List<DownloadProgress>();
                using (var http = new HttpClient())
                    await PatchDownloadRunner.RunAsync(http, env.PatchUrl, env.Game(""), plan, new Dictionary<string, FileState>(), true, manifest.TotalSize,
                        new SyncProgress(reports.Add), CancellationToken.None);

                // Here the runner is called with true, the install case. The present file counts
                // as done, so the first report is at least 1000 / 4000 = 25% and names b.rez.
                Assert.True(reports[0].PercentComplete >= 25);
                Assert.StartsWith("Installing b.rez", reports[0].StatusText);
            }
        }

        [Fact]
        public void RezNeutralizer_DisablesOnlyUnlistedArchives_AndReportsAFailedRename()
        {
            using (var env = new TestEnv())
            {
                Directory.CreateDirectory(env.Game("Game"));
                File.WriteAllText(env.Game("Game/listed.rez"), "a");
                File.WriteAllText(env.Game("Game/extra.rez"), "b");
                // Without launcher-state.json nothing is known to be listed, so nothing is renamed
                // and the result is null.
                Assert.Null(RezNeutralizer.Neutralize(env.Game("")));
                Assert.True(File.Exists(env.Game("Game/extra.rez")), "no state cache: nothing is touched");

                var cache = new Dictionary<string, FileState>();
                // The saved cache lists only listed.rez, so extra.rez is renamed with a .disabled
                // suffix.
                HashCache.GetOrComputeHash(env.Game("Game/listed.rez"), "Game/listed.rez", cache);
                StateCache.Save(env.Game("launcher-state.json"), cache);
                Assert.Null(RezNeutralizer.Neutralize(env.Game("")));
                Assert.True(File.Exists(env.Game("Game/listed.rez")));
                Assert.True(File.Exists(env.Game("Game/extra.rez.disabled")));

                File.WriteAllText(env.Game("Game/stuck.rez"), "c");
                // A folder already holds the target name, so the rename fails and the returned
                // text names the stuck archive.
                Directory.CreateDirectory(env.Game("Game/stuck.rez.disabled"));
                Assert.Contains("Game/stuck.rez", RezNeutralizer.Neutralize(env.Game("")));
            }
        }

        [Fact]
        public void AccountValidation_ReportsEachRule()
        {
            // Each rule returns a message for bad input and null for good input. A leading space
            // in a password counts as bad.
            Assert.NotNull(AccountValidation.ValidateLogin(""));
            Assert.NotNull(AccountValidation.ValidateLogin("bad name"));
            Assert.Null(AccountValidation.ValidateLogin("player_1"));
            Assert.NotNull(AccountValidation.ValidatePassword("short"));
            Assert.NotNull(AccountValidation.ValidatePassword(" password1"));
            Assert.Null(AccountValidation.ValidatePassword("password1"));
            Assert.Equal("Passwords do not match.", AccountValidation.ValidateConfirmPassword("password1", "password2"));
            Assert.NotNull(AccountValidation.ValidateInvite(" "));
        }
    }
}
