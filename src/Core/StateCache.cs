using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CombatArms.Launcher.Core.Json;

namespace CombatArms.Launcher.Core
{
    /// <summary>What was last verified of a game file; HashCache trusts Sha256 while Size and LastWriteUtc match.</summary>
    public sealed class FileState
    {
        public long Size;
        public DateTime LastWriteUtc;
        public string Sha256;
    }

    /// <summary>
    /// launcher-state.json in the game root, keyed by manifest path:
    /// { "Game/a.rez": { "size": 1, "lastWriteUtc": "2026-01-01T00:00:00.0000000Z", "sha256": "..." } }
    /// The time is kept as round-trip text so that it survives to the tick.
    /// </summary>
    public static class StateCache
    {
        public static Dictionary<string, FileState> Load(string path)
        {
            var cache = new Dictionary<string, FileState>();
            try
            {
                var root = (Dictionary<string, object>)MiniJson.Parse(File.ReadAllText(path));
                foreach (var pair in root)
                {
                    var entry = (Dictionary<string, object>)pair.Value;
                    cache[pair.Key] = new FileState
                    {
                        Size = (long)ManifestReader.GetNumber(entry, "size"),
                        LastWriteUtc = DateTime.Parse(ManifestReader.GetString(entry, "lastWriteUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        Sha256 = ManifestReader.GetString(entry, "sha256"),
                    };
                }
            }
            catch (Exception)
            {
                // Missing or unreadable: start over with an empty cache; every file gets hashed again.
                cache.Clear();
            }
            return cache;
        }

        public static void Save(string path, Dictionary<string, FileState> cache)
        {
            var root = new Dictionary<string, object>();
            foreach (var pair in cache)
            {
                root[pair.Key] = new Dictionary<string, object>
                {
                    { "size", pair.Value.Size },
                    { "lastWriteUtc", pair.Value.LastWriteUtc.ToString("o", CultureInfo.InvariantCulture) },
                    { "sha256", pair.Value.Sha256 },
                };
            }
            File.WriteAllText(path, MiniJson.Serialize(root), new UTF8Encoding(false));
        }
    }
}
