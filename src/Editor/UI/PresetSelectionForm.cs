using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// Lets the user pick which adjustments go into a new preset. Only adjustments that differ
    /// from zero are offered, and "Curves" when the curve was changed; all start ticked.
    /// </summary>
    public class PresetSelectionForm : Form
    {
        private readonly CheckedListBox _list;

        /// <summary>The ticked names, read when the dialog closes with OK.</summary>
        public List<string> SelectedAdjustments { get; } = new();

        public PresetSelectionForm(IAddonHost host, Dictionary<string, int> adjustments, bool curveChanged)
        {
            var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
            _list = new CheckedListBox { CheckOnClick = true, BorderStyle = BorderStyle.None, Size = new Size((int)(260 * host.DpiScale), (int)(180 * host.DpiScale)) };
            foreach (var adjustment in adjustments.Where(a => a.Value != 0)) _list.Items.Add(adjustment.Key, true);
            if (curveChanged) _list.Items.Add("Curves", true);
            body.Controls.Add(new Label { Text = "Include in the preset:", AutoSize = true });
            body.Controls.Add(_list);
            HoloUI.BuildDialog(this, host, "Create Preset", body,
                ("OK", DialogResult.OK), (host.T("bp.settings.button.cancel"), DialogResult.Cancel));
            FormClosed += (s, e) => SelectedAdjustments.AddRange(_list.CheckedItems.Cast<string>());
        }
    }
}
