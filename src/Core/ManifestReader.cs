using System;
using System.Collections.Generic;
using CombatArms.Launcher.Core.Json;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Reads manifest.json:
    /// { "version": "...", "launcher": { "path", "size", "sha256" },
    ///   "files": [ { "path", "size", "sha256" }, ... ] }   ("launcher" is optional)
    /// </summary>
    public static class ManifestReader
    {
        public static PatchManifest Parse(string json)
        {
            var obj = MiniJson.Parse(json) as Dictionary<string, object>;
            if (obj == null)
                throw new FormatException("manifest.json: expected a JSON object at the top level");

            var manifest = new PatchManifest { Version = GetString(obj, "version") };
            object files;
            if (!obj.TryGetValue("files", out files) || !(files is List<object>))
                throw new FormatException("manifest.json: \"files\" must be an array");

            foreach (object item in (List<object>)files)
            {
                var entry = ReadEntry(item, "files");
                manifest.Files.Add(entry);
                manifest.TotalSize += entry.Size;
            }

            object launcher;
            if (obj.TryGetValue("launcher", out launcher) && launcher != null)
                manifest.Launcher = ReadEntry(launcher, "launcher");
            return manifest;
        }

        private static ManifestFileEntry ReadEntry(object item, string where)
        {
            var obj = item as Dictionary<string, object>;
            if (obj == null)
                throw new FormatException("manifest.json: each entry of \"" + where + "\" must be an object");
            return new ManifestFileEntry
            {
                Path = GetString(obj, "path"),
                Size = (long)GetNumber(obj, "size"),
                Sha256 = GetString(obj, "sha256"),
            };
        }

        public static string GetString(Dictionary<string, object> obj, string key)
        {
            object value;
            if (!obj.TryGetValue(key, out value) || !(value is string))
                throw new FormatException("\"" + key + "\" is missing or not a string");
            return (string)value;
        }

        public static double GetNumber(Dictionary<string, object> obj, string key)
        {
            object value;
            if (!obj.TryGetValue(key, out value) || !(value is double))
                throw new FormatException("\"" + key + "\" is missing or not a number");
            return (double)value;
        }
    }
}
