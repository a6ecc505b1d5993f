using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public static class Theme
    {
        public static Color Accent { get; private set; } = Color.FromArgb(0, 190, 255);
        public static Color Text { get; private set; } = Color.Gainsboro;
        public static Color Field { get; private set; } = Color.FromArgb(30, 36, 44);
        public static Color HeaderText { get; private set; } = Color.White;

        public static void Sync(IAddonHost host) { }
    }
}
