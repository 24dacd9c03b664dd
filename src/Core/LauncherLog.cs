using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Append-only, BOM-free UTF-8 log: in the --update-only mode it and the exit code
    /// are the whole story of what happened.
    /// </summary>
    public sealed class LauncherLog
    {
        private readonly string _path;

        public LauncherLog(string path)
        {
            _path = path;
        }

        public void Write(string message)
        {
            // Round-trip "o" format in UTC with a trailing Z, independent of locale.
            string line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine;
            // Each call opens, appends and closes the file, so every line written before a crash
            // is kept.
            File.AppendAllText(_path, line, new UTF8Encoding(false));
        }
    }
}
