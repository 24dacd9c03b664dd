namespace CombatArms.Launcher.Core
{
    public static class UrlUtil
    {
        /// <summary>Joins with exactly one '/' whether or not the base ends in one.</summary>
        public static string Combine(string baseUrl, string relative)
        {
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }
    }
}
