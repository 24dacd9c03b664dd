using System;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Maps a headless update outcome to the process exit code. "Nothing published yet"
    /// counts as success, while "could not reach the server" gets its own code (2), so
    /// scripting can tell a routine "not ready" from a real break.
    /// </summary>
    public static class LauncherExitCodes
    {
        public const int Success = 0;
        public const int Failure = 1;
        /// <summary>
        /// Scripts read these values, so changing a number changes what callers see.
        /// </summary>
        public const int ServerUnreachable = 2;

        public static int For(HeadlessOutcome outcome)
        {
            switch (outcome)
            {
                case HeadlessOutcome.Success:
                // "Nothing published yet" also exits 0.
                case HeadlessOutcome.NoPatchPublished:
                    return Success;
                case HeadlessOutcome.ServerUnreachable:
                    return ServerUnreachable;
                case HeadlessOutcome.Failed:
                    return Failure;
                default:
                    // A new HeadlessOutcome value throws here until it is given a code, instead of
                    // mapping to success.
                    throw new ArgumentOutOfRangeException("outcome");
            }
        }
    }
}
