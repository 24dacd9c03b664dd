/*
 * Turns the launcher's command-line switches into flags and paths, and throws on anything it does
 * not recognize.
 */
using System;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Parsed command line. <see cref="GameDir"/> overrides the exe's own directory as the
    /// game root.
    /// </summary>
    public sealed class LauncherArgs
    {
        public bool UpdateOnly;
        public string GameDir;
        public string RenderDir;

        public static LauncherArgs Parse(string[] args)
        {
            var result = new LauncherArgs();
            if (args == null)
                return result;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Switch names compare case-insensitively, so --UPDATE-ONLY also matches.
                if (string.Equals(arg, "--update-only", StringComparison.OrdinalIgnoreCase))
                {
                    result.UpdateOnly = true;
                    continue;
                }

                if (string.Equals(arg, "--game-dir", StringComparison.OrdinalIgnoreCase))
                {
                    // A value-taking switch with nothing after it throws instead of reading past
                    // the array. ++i consumes the value so it is not parsed as a switch;
                    // "--game-dir D:\Game --update-only" sets both fields.
                    if (i + 1 >= args.Length)
                        throw new ArgumentException("--game-dir requires a path argument");
                    result.GameDir = args[++i];
                    continue;
                }

                if (string.Equals(arg, "--render", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                        throw new ArgumentException("--render requires a directory argument");
                    result.RenderDir = args[++i];
                    continue;
                }

                // Any other token, including a bare path, throws. A repeated --game-dir or
                // --render simply overwrites the earlier value.
                throw new ArgumentException("Unrecognized argument: " + arg);
            }

            return result;
        }
    }
}
