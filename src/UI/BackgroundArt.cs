using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CombatArms.Launcher.UI
{
    /// <summary>The window's backdrop. No artwork ships: a dark vertical gradient.</summary>
    public static class BackgroundArt
    {
        public static void Paint(Graphics g, Rectangle bounds)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;
            using (var brush = new LinearGradientBrush(bounds, Color.FromArgb(38, 44, 54), Color.FromArgb(8, 9, 12), LinearGradientMode.Vertical))
                g.FillRectangle(brush, bounds);
        }
    }

    /// <summary>The wordmark: the main window's title, drawn as large text.</summary>
    public static class Wordmark
    {
        public static void Draw(Graphics g, int x, int y)
        {
            string title = Application.OpenForms.Count > 0 ? Application.OpenForms[0].Text : string.Empty;
            using (var font = new Font("Segoe UI", 34f, FontStyle.Bold))
            using (var brush = new SolidBrush(Theme.TextPrimary))
                g.DrawString(title.ToUpperInvariant(), font, brush, x, y);
        }
    }
}
