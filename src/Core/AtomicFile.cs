using System;
using System.IO;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Helpers for .download temp files: verify a completed download and promote it into place.
    /// </summary>
    public static class AtomicFile
    {
        public const string DownloadSuffix = ".download";

        public static string DownloadPathFor(string finalPath)
        {
            return finalPath + DownloadSuffix;
        }

        /// <summary>
        /// On a sha256 mismatch deletes the file and throws, so a retry starts a fresh
        /// download instead of resuming from possibly-corrupt bytes.
        /// </summary>
        public static void VerifySha256(string path, string expectedSha256Hex)
        {
            var actual = FileHasher.Sha256File(path);
            // Case-insensitive, so an uppercase expected hash still matches FileHasher's lowercase
            // hex.
            if (!string.Equals(actual, expectedSha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                // An IOException from the delete is ignored, so the verification exception below
                // is what the caller sees.
                SafeDelete(path);
                throw new InvalidDataException("Downloaded file failed verification: expected sha256 " + expectedSha256Hex + " but got " + actual);
            }
        }

        public static void VerifyAndCommit(string tempPath, string finalPath, string expectedSha256Hex)
        {
            VerifySha256(tempPath, expectedSha256Hex);
            Commit(tempPath, finalPath);
        }

        public static void Commit(string tempPath, string finalPath)
        {
            // A bare file name has an empty directory part; nothing to create then.
            var directory = Path.GetDirectoryName(finalPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // File.Replace needs an existing destination and File.Move throws if one exists, hence
            // the branch. A null backup path keeps no copy of the old file.
            if (File.Exists(finalPath))
                File.Replace(tempPath, finalPath, null);
            else
                File.Move(tempPath, finalPath);
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
        }
    }
}
