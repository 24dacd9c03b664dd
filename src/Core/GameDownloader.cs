/*
 * DownloadAsync repeatedly calls DownloadOnceAsync and hashes the temp file after each pass, so
 * verification always covers resumed and fresh bytes together. DownloadOnceAsync decides between
 * resuming and restarting from what is already on disk and from how the server answers a Range
 * request. It then streams the body in fixed-size chunks and reports a running byte total through
 * the callback.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Streams a patch file into a <c>.download</c> temp file, with Range-based resume and
    /// single-retry sha256 recovery. Contract:
    /// <list type="bullet">
    /// <item><c>tempPath</c> ends in ".download" (AtomicFile.DownloadSuffix): a killed
    /// download leaves exactly that for the next run to resume.</item>
    /// <item>Existing <c>.download</c>: if at/past <c>expectedSize</c> it is deleted and
    /// re-fetched; otherwise a Range request resumes at its length.</item>
    /// <item>After each download the sha256 is checked; on a mismatch the file is deleted
    /// and refetched once, and a second mismatch throws.</item>
    /// </list>
    /// </summary>
    public static class GameDownloader
    {
        public const int ChunkSizeBytes = 64 * 1024;

        public static async Task DownloadAsync(HttpClient http, Uri url, string tempPath, long expectedSize, string expectedSha256Hex, Action<long> onBytesWritten, CancellationToken cancellationToken = default(CancellationToken))
        {
            int attempt = 1;
            while (true)
            {
                await DownloadOnceAsync(http, url, tempPath, expectedSize, onBytesWritten, cancellationToken).ConfigureAwait(false);

                var actual = FileHasher.Sha256File(tempPath);
                if (string.Equals(actual, expectedSha256Hex, StringComparison.OrdinalIgnoreCase))
                    return;

                // Deleting before the retry makes the second pass a full fetch rather than a
                // resume on top of the bad bytes.
                SafeDelete(tempPath);
                if (attempt >= 2)
                    throw new InvalidDataException("Downloaded file failed verification twice: expected sha256 " + expectedSha256Hex + " but got " + actual);

                attempt++;
            }
        }

        private static async Task DownloadOnceAsync(HttpClient http, Uri url, string tempPath, long expectedSize, Action<long> onBytesWritten, CancellationToken cancellationToken)
        {
            long existing = 0;
            if (File.Exists(tempPath))
            {
                existing = new FileInfo(tempPath).Length;
                // A partial file at or past the expected size cannot be resumed. For example, with
                // expectedSize 1000 and 1000 bytes on disk, the request would be for bytes=1000-,
                // past the end, so the file is discarded.
                if (existing >= expectedSize)
                {
                    SafeDelete(tempPath);
                    existing = 0;
                }
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // With nothing on disk, no Range header is sent and the request is a plain GET.
                bool requestedRange = existing > 0;
                if (requestedRange)
                    request.Headers.Range = new RangeHeaderValue(existing, null);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in chunks rather than buffered whole in memory.
                using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    // A server that ignores Range replies 200 with the whole body. In that case
                    // append stays false and the file is recreated from byte 0 rather than
                    // extended.
                    bool append = requestedRange && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                    response.EnsureSuccessStatusCode();

                    // Without this reset, a restarted download would report totals that also count
                    // the discarded bytes.
                    if (!append)
                        existing = 0;

                    string directory = Path.GetDirectoryName(tempPath);
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);

                    using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var fileStream = new FileStream(tempPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[ChunkSizeBytes];
                        long total = existing;
                        int read;
                        while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            total += read;
                            // The callback receives the total size on disk, including resumed
                            // bytes. For example, 3 MB resumed plus one 64 KB chunk reports
                            // 3211264.
                            if (onBytesWritten != null)
                                onBytesWritten(total);
                        }
                    }
                }
            }
        }

        private static void SafeDelete(string path)
        {
            // An IOException on delete is swallowed. A leftover file then goes through the size
            // and hash checks again on the next pass.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
        }
    }
}
