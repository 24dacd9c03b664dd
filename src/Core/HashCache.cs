/*
 * Returns a file's SHA-256, reusing the cached value while the file's size and last-write time
 * still match its cache entry, and otherwise hashing the file and storing the new result under the
 * given key.
 */
using System.Collections.Generic;
using System.IO;

namespace CombatArms.Launcher.Core
{
    public static class HashCache
    {
        public static string GetOrComputeHash(string fullPath, string cacheKey, Dictionary<string, FileState> cache)
        {
            // A missing file yields null and leaves the cache untouched.
            if (!File.Exists(fullPath))
                return null;

            var fileInfo = new FileInfo(fullPath);
            FileState cached;
            // A null cache turns off both lookup and storing, so every call hashes the file.
            if (cache != null && cache.TryGetValue(cacheKey, out cached)
                && cached.Size == fileInfo.Length
                && cached.LastWriteUtc == fileInfo.LastWriteTimeUtc)
            {
                return cached.Sha256;
            }

            var hash = FileHasher.Sha256File(fullPath);
            if (cache != null)
            {
                cache[cacheKey] = new FileState
                {
                    Size = fileInfo.Length,
                    LastWriteUtc = fileInfo.LastWriteTimeUtc,
                    Sha256 = hash,
                };
            }

            return hash;
        }
    }
}
