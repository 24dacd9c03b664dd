namespace CombatArms.Launcher.Core
{
    /// <summary>How an --update-only run ended; LauncherExitCodes maps it to the exit code.</summary>
    public enum HeadlessOutcome
    {
        Success,
        NoPatchPublished,
        ServerUnreachable,
        Failed,
    }
}
