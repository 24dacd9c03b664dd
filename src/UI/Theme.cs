using System.Drawing;

namespace CombatArms.Launcher.UI
{
    /// <summary>The launcher's colours.</summary>
    public static class Theme
    {
        public static readonly Color TextPrimary = Color.FromArgb(236, 238, 242);
        public static readonly Color TextSecondary = Color.FromArgb(150, 158, 172);
        public static readonly Color TextError = Color.FromArgb(255, 110, 100);
        public static readonly Color TextSuccess = Color.FromArgb(110, 220, 130);
        public static readonly Color PanelDark = Color.FromArgb(24, 27, 33);
        public static readonly Color Field = Color.FromArgb(36, 40, 48);
        public static readonly Color Accent = Color.FromArgb(214, 120, 32);
    }
}
