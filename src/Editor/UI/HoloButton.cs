using System.Drawing;

namespace BetterPictureAddon.Editor.UI
{
    public class HoloButton : Button
    {
        public bool Active { get; set; }
        public Color? AccentOverride { get; set; }
    }
}
