using SCOverlay.API;

namespace BetterPictureAddon.UI
{
    public class GalleryForm : Form
    {
        public string? SelectedImagePath { get; private set; }

        public GalleryForm(IAddonHost host, string originalsPath, string hdrRawPath) { }
    }
}
