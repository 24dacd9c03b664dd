using System;
using System.Collections.Generic;
using System.IO;

namespace CombatArms.Launcher.Core
{
    /// <summary>One manifest file and whether it has to be downloaded.</summary>
    public sealed class FilePlanEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
        public bool NeedsDownload;
    }

    public sealed class UpdatePlan
    {
        public bool SelfUpdateNeeded;
        public ManifestFileEntry LauncherEntry;
        public List<FilePlanEntry> Files = new List<FilePlanEntry>();

        public IEnumerable<FilePlanEntry> ToDownload()
        {
            return Files.FindAll(f => f.NeedsDownload);
        }
    }

    /// <summary>
    /// Compares the manifest with the game root: a file is downloaded when it is missing or its
    /// sha256 (from HashCache, so unchanged files are not hashed again) differs.
    /// </summary>
    public static class UpdatePlanner
    {
        public static UpdatePlan Compute(PatchManifest manifest, string gameRoot, Dictionary<string, FileState> cache, string launcherSha256)
        {
            var plan = new UpdatePlan
            {
                LauncherEntry = manifest.Launcher,
                SelfUpdateNeeded = manifest.Launcher != null
                    && !string.Equals(manifest.Launcher.Sha256, launcherSha256, StringComparison.OrdinalIgnoreCase),
            };

            foreach (var file in manifest.Files)
            {
                string fullPath = Path.Combine(gameRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
                string hash = HashCache.GetOrComputeHash(fullPath, file.Path, cache);
                plan.Files.Add(new FilePlanEntry
                {
                    Path = file.Path,
                    Size = file.Size,
                    Sha256 = file.Sha256,
                    NeedsDownload = !string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase),
                });
            }
            return plan;
        }
    }
}
