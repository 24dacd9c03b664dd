using System;
using System.Collections.Generic;
using System.IO;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// The engine loads every .rez archive under the game root, so an archive that the last
    /// patch does not list (the keys of launcher-state.json) would override patched content.
    /// Each such archive is renamed to &lt;name&gt;.disabled before the game starts.
    /// </summary>
    public static class RezNeutralizer
    {
        public const string DisabledSuffix = ".disabled";

        /// <summary>Null when the game may start, else the message to show.</summary>
        public static string Neutralize(string gameRoot)
        {
            string cachePath = Path.Combine(gameRoot, "launcher-state.json");
            if (!File.Exists(cachePath))
                return null;

            var listed = new HashSet<string>(StateCache.Load(cachePath).Keys, StringComparer.OrdinalIgnoreCase);
            if (listed.Count == 0)
                return null;

            string root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string file in Directory.GetFiles(root, "*.rez", SearchOption.AllDirectories))
            {
                string relative = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                if (!file.EndsWith(".rez", StringComparison.OrdinalIgnoreCase) || listed.Contains(relative))
                    continue;

                try
                {
                    File.Move(file, file + DisabledSuffix);
                }
                catch (Exception ex)
                {
                    return relative + " is not part of the current patch and could not be renamed to "
                        + Path.GetFileName(file) + DisabledSuffix + " (" + ex.Message + "). Move it out of the game folder and press Play again.";
                }
            }
            return null;
        }
    }
}
