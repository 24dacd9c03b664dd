using System;
using System.IO;

namespace CombatArms.Launcher.Core
{
    /// <summary>
    /// Swaps a verified <c>&lt;exe&gt;.new</c> in for the running launcher. The running exe can be
    /// renamed but not deleted, so it moves aside to <c>&lt;exe&gt;.old</c>, removed on a later start.
    /// </summary>
    public static class SelfUpdate
    {
        public static void SwapIn(string exePath)
        {
            string oldPath = exePath + ".old";
            if (File.Exists(oldPath))
                File.Delete(oldPath);
            File.Move(exePath, oldPath);
            File.Move(exePath + ".new", exePath);
        }

        public static void CleanupStaleOld(string exePath)
        {
            try
            {
                File.Delete(exePath + ".old");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Still locked by the process that swapped it out: left for the next start.
            }
        }
    }
}
