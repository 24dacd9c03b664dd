using System.Collections.Generic;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// manifest.json as published under the patch URL. <see cref="Launcher"/> is the launcher's
    /// own entry (null when absent); <see cref="TotalSize"/> is the sum of the game files' sizes.
    /// </summary>
    public sealed class PatchManifest
    {
        public string Version;
        public long TotalSize;
        public List<ManifestFileEntry> Files = new List<ManifestFileEntry>();
        public ManifestFileEntry Launcher;
    }

    /// <summary>A published file. Path is '/'-separated, relative to the patch URL and the game root.</summary>
    public sealed class ManifestFileEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
    }
}
