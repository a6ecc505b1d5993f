using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public class SaveActionDialog : Form
    {
        public SaveActionDialog(IAddonHost host) { }
    }
}
