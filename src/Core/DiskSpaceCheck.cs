/*
 * Estimates how many bytes the pending downloads still need and compares that, plus a fixed
 * margin, with the free space on the drive holding the game root. BytesStillNeeded totals the
 * planned files minus their partial downloads. EnsureEnoughFreeSpace then throws an IOException
 * with a user-facing message when the drive is short.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Space this update will still consume, less each file's own <c>.download</c> partial
    /// (a kill mid-download would otherwise make the next run look short).
    /// </summary>
    public static class DiskSpaceCheck
    {
        public const long SafetyMarginBytes = 512L * 1024 * 1024;

        public static long BytesStillNeeded(IEnumerable<FilePlanEntry> filesToDownload, string gameRoot)
        {
            long needed = 0;
            foreach (var entry in filesToDownload)
            {
                // Manifest paths use '/', so they are mapped to the platform separator before the
                // .download suffix is added beside the final path.
                string partial = AtomicFile.DownloadPathFor(
                    Path.Combine(gameRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar)));

                long existing = 0;
                if (File.Exists(partial))
                {
                    existing = new FileInfo(partial).Length;
                    // A partial larger than the entry is capped, so it adds 0 instead of a
                    // negative amount. For example, a 100 MB entry with a 30 MB partial adds 70
                    // MB.
                    if (existing > entry.Size) existing = entry.Size;
                }

                needed += entry.Size - existing;
            }
            return needed;
        }

        public static bool HasEnoughFreeSpace(long availableFreeBytes, long bytesNeeded)
        {
            // For example, needing 1 GB requires at least 1.5 GB free.
            return availableFreeBytes >= bytesNeeded + SafetyMarginBytes;
        }

        public static long GetAvailableFreeBytes(string anyPathUnderTargetDrive)
        {
            // A relative path is resolved first, so Path.GetPathRoot yields a drive root such as
            // C:\ for DriveInfo.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(anyPathUnderTargetDrive))).AvailableFreeSpace;
        }

        public static string BuildInsufficientSpaceMessage(long availableFreeBytes, long bytesNeeded, string driveLabel)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "Not enough free disk space on {2}: need {0:0.00} GB free (including a 512 MB safety margin) but only {1:0.00} GB is available. Free up space and try again.",
                (bytesNeeded + SafetyMarginBytes) / (1024.0 * 1024.0 * 1024.0), availableFreeBytes / (1024.0 * 1024.0 * 1024.0), driveLabel);
        }

        public static void EnsureEnoughFreeSpace(string gameRoot, long bytesNeeded)
        {
            var root = Path.GetPathRoot(Path.GetFullPath(gameRoot));
            long available = new DriveInfo(root).AvailableFreeSpace;
            if (!HasEnoughFreeSpace(available, bytesNeeded))
                throw new IOException(BuildInsufficientSpaceMessage(available, bytesNeeded, root));
        }
    }
}
