using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public class PresetSelectionForm : Form
    {
        public List<string> SelectedAdjustments { get; } = new();

        public PresetSelectionForm(IAddonHost host, Dictionary<string, int> adjustments, bool curveChanged) { }
    }
}
