using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.UI
{
    public class ThumbnailForm : Form
    {
        public event Action? OnThumbnailClicked;

        public ThumbnailForm(IAddonHost host, Bitmap thumbnail) { }
    }
}
