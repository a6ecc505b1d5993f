/*
 * Shows a one-field name dialog laid out by HoloUI.BuildDialog and exposes the trimmed name.
 */
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>Asks for the name of a new preset. OK stays disabled while the name is blank.</summary>
    public class PresetNameForm : Form
    {
        private readonly TextBox _nameBox;

        public string PresetName => _nameBox.Text.Trim();

        public PresetNameForm(IAddonHost host)
        {
            var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
            _nameBox = new TextBox { Width = (int)(280 * host.DpiScale), BorderStyle = BorderStyle.FixedSingle };
            body.Controls.Add(new Label { Text = "Preset name:", AutoSize = true });
            body.Controls.Add(_nameBox);
            HoloUI.BuildDialog(this, host, "Save Preset", body,
                ("OK", DialogResult.OK), (host.T("bp.settings.button.cancel"), DialogResult.Cancel));
            // BuildDialog makes the first listed button, OK, the AcceptButton.
            var okButton = (Button)AcceptButton;
            okButton.Enabled = false;
            // Checks the trimmed text, so a name of only spaces keeps OK disabled.
            _nameBox.TextChanged += (s, e) => okButton.Enabled = PresetName.Length > 0;
        }
    }
}
