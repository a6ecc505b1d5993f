using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// The editor's colours, mirrored from the host's theme. The host gives no accent colour, so
    /// Accent keeps its own value.
    /// </summary>
    public static class Theme
    {
        public static Color Accent { get; private set; } = Color.FromArgb(0, 190, 255);
        public static Color Text { get; private set; } = Color.Gainsboro;
        public static Color Field { get; private set; } = Color.FromArgb(30, 36, 44);
        public static Color HeaderText { get; private set; } = Color.White;

        /// <summary>
        /// Fields are the host background lifted 8 % toward its text colour; headers are the text
        /// colour lifted halfway toward white.
        /// </summary>
        public static void Sync(IAddonHost host)
        {
            Text = host.Theme_Text;
            Field = Blend(host.Theme_Background_Opaque, host.Theme_Text, 0.08f);
            HeaderText = Blend(host.Theme_Text, Color.White, 0.5f);
        }

        /// <summary>Mixes b into a by the fraction t (0 gives a, 1 gives b).</summary>
        internal static Color Blend(Color a, Color b, float t) => Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }
}
