using SCOverlay.API;

namespace BetterPictureAddon.UI
{
    public class SettingsForm : Form
    {
        public event Action<bool>? SettingsClosed;

        public SettingsForm(IAddonHost host, BetterPictureAddon addon) { }
    }
}
