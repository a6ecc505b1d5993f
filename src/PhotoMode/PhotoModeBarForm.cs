using SCOverlay.API;

namespace BetterPictureAddon.PhotoMode
{
    public class PhotoModeBarForm : Form
    {
        public event Action? OnCapture;
        public event Action? OnMenu;
        public event Action<int>? OnBrightnessChanged;

        public PhotoModeBarForm(IAddonHost host, Screen screen) { }

        public void SetInteractivity(bool interactive) { }
    }
}
