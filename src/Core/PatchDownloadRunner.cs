using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CombatArms.Launcher.Core
{
    public sealed class DownloadProgress
    {
        public string StatusText;
        public int PercentComplete;
    }

    /// <summary>
    /// Downloads every file the plan needs into its .download temp file (resumable), promotes it
    /// into place and records its verified state in the cache. An install counts progress against
    /// the whole game (files already present count as done); an update against what it downloads.
    /// </summary>
    public static class PatchDownloadRunner
    {
        public static Uri BuildFileUrl(string patchUrl, string path)
        {
            return new Uri(UrlUtil.Combine(patchUrl, string.Join("/", path.Split('/').Select(Uri.EscapeDataString))));
        }

        public static async Task RunAsync(
            HttpClient http, string patchUrl, string gameRoot, UpdatePlan plan, Dictionary<string, FileState> cache,
            bool isInstall, long installTotalSize, IProgress<DownloadProgress> progress, CancellationToken cancellationToken)
        {
            var queue = plan.ToDownload().ToList();
            long queuedBytes = queue.Sum(f => f.Size);
            long totalBytes = isInstall ? installTotalSize : queuedBytes;
            long doneBytes = isInstall ? installTotalSize - queuedBytes : 0;
            var clock = Stopwatch.StartNew();
            long downloadedThisRun = 0;

            foreach (var entry in queue)
            {
                string finalPath = Path.Combine(gameRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                string tempPath = AtomicFile.DownloadPathFor(finalPath);
                long fileStart = doneBytes;
                long lastFileBytes = 0;
                int lastPercent = -1;

                Action<long> onBytesWritten = fileBytes =>
                {
                    downloadedThisRun += Math.Max(0, fileBytes - lastFileBytes);
                    lastFileBytes = fileBytes;
                    long now = fileStart + fileBytes;
                    int percent = ProgressFormatter.PercentOf(now, totalBytes);
                    if (percent == lastPercent)
                        return;
                    lastPercent = percent;
                    double seconds = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                    double speed = downloadedThisRun / seconds;
                    progress.Report(new DownloadProgress
                    {
                        StatusText = isInstall
                            ? ProgressFormatter.FormatInstalling(now, totalBytes, speed, entry.Path)
                            : ProgressFormatter.FormatUpdating(now, totalBytes, speed, entry.Path),
                        PercentComplete = percent,
                    });
                };

                await GameDownloader.DownloadAsync(
                    http, BuildFileUrl(patchUrl, entry.Path), tempPath, entry.Size, entry.Sha256,
                    onBytesWritten, cancellationToken).ConfigureAwait(false);
                AtomicFile.Commit(tempPath, finalPath);

                var info = new FileInfo(finalPath);
                cache[entry.Path] = new FileState { Size = info.Length, LastWriteUtc = info.LastWriteTimeUtc, Sha256 = entry.Sha256 };
                doneBytes = fileStart + entry.Size;
            }
        }
    }
}
