using System;
using System.Collections.Generic;
using CombatArms.Launcher.Core.Json;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Reads the launcher's server endpoints from launcher.json: an optional sideloaded file
    /// beside the exe wins over the config embedded in the binary.
    ///
    /// e.g. { "server": "game.example", "authPort": 10002,
    ///        "patchUrl": "https://game.example/patch/",
    ///        "clanUrl": "https://game.example" }
    /// </summary>
    public static class LauncherConfigReader
    {
        public static LauncherConfig Parse(string json)
        {
            // A top level that is not an object, such as an array, is rejected just below with
            // FormatException.
            object root = MiniJson.Parse(json);
            var obj = root as Dictionary<string, object>;
            if (obj == null)
                throw new FormatException("launcher.json: expected a JSON object at the top level");

            return new LauncherConfig
            {
                Server = ManifestReader.GetString(obj, "server"),
                AuthPort = (int)ManifestReader.GetNumber(obj, "authPort"),
                PatchUrl = ManifestReader.GetString(obj, "patchUrl"),
                ClanUrl = ManifestReader.GetString(obj, "clanUrl"),
            };
        }
    }
}
