using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public class PresetNameForm : Form
    {
        public string PresetName { get; private set; } = "";

        public PresetNameForm(IAddonHost host) { }
    }
}
