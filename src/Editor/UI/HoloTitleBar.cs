using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public class HoloTitleBar : Control
    {
        public string TitleText { get; set; } = "";
        public string Breadcrumb { get; set; } = "";

        public HoloTitleBar(IAddonHost host) { }
    }
}
