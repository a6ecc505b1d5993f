using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public static class HoloUI
    {
        public static void ApplyTheme(Form form, IAddonHost host) { }

        public static void DrawCornerBrackets(Graphics g, Rectangle rect, Color color, int length, int thickness, int inset) { }
    }
}
