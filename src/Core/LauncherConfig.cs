namespace CombatArms.Launcher.Core
{
    /// <summary>Server endpoints from launcher.json (see LauncherConfigReader).</summary>
    public sealed class LauncherConfig
    {
        public string Server;
        public int AuthPort;
        public string PatchUrl;
        public string ClanUrl;
    }
}
