/*
 * Builds a scrolling dialog of setting rows laid out by hand and, on Save & Close, writes every
 * value back through the host's SetSetting; closing any other way writes nothing. AddGroup and
 * AddRow share the layout state: AddGroup opens a group box at _nextGroupTop, and each AddRow
 * places one row in that box, grows the box and moves _nextGroupTop below it, so groups stack in
 * call order. Each drop-down has a parallel array of stored values, and its selected index picks
 * the value saved. FormClosed reports through SettingsClosed whether the save ran.
 */
using System.Drawing;
using BetterPictureAddon.Rendering;
using BetterPictureAddon.Editor.UI;
using SCOverlay.API;

namespace BetterPictureAddon.UI
{
    /// <summary>
    /// The general settings dialog. It holds one control per setting that
    /// BetterPictureAddon.ReloadSettings reads and writes each one back, on Save &amp; Close,
    /// under the same key and in the form ReloadSettings parses. The add-on reloads after
    /// SettingsClosed(true).
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// These are the stored values of BP_GuideColor; the drop-down shows each one's translated
        /// text at the same index, from keys such as bp.settings.color.white.
        /// </summary>
        private static readonly string[] GuideColors = { "White", "Black", "Red", "Yellow", "Cyan", "Orange" };

        private readonly IAddonHost _host;
        private readonly ToolTip _toolTip = new();
        private readonly Panel _content = new() { Dock = DockStyle.Fill, AutoScroll = true };
        /// <summary>
        /// This is the group box that rows go into; it is null until the first AddGroup call, so
        /// AddRow needs an AddGroup call before it.
        /// </summary>
        private GroupBox _group = null!;
        /// <summary>
        /// _nextGroupTop is where the next group box starts within _content; _rowTop is the next
        /// row's top inside the current group.
        /// </summary>
        private int _nextGroupTop = 10, _rowTop;

        private readonly TextBox _originalsBox, _editedBox, _processedBox, _hdrRawBox, _hotkeyBox;
        private readonly CheckBox _hdrRawCheck;
        private readonly ComboBox _captureModeBox, _guideTypeBox, _guideColorBox, _monitorBox;
        private readonly NumericUpDown _qualityBox;
        /// <summary>
        /// These value arrays match their drop-downs index for index; saving reads the entry at the
        /// selected index.
        /// </summary>
        private readonly string[] _captureModes = Enum.GetNames(typeof(CaptureMode));
        private readonly string[] _guideTypes = Enum.GetNames(typeof(CompositionGuide));
        private readonly string[] _monitors;
        /// <summary>
        /// It is set only by Save &amp; Close, just before Close, so the FormClosed handler reports
        /// true only then.
        /// </summary>
        private bool _saved;

        public event Action<bool>? SettingsClosed;

        public SettingsForm(IAddonHost host, BetterPictureAddon addon)
        {
            _host = host;
            Text = host.T("bp.settings.window_title");
            Size = new Size(640, 660);
            StartPosition = FormStartPosition.CenterScreen;
            HoloUI.ApplyTheme(this, host);

            AddGroup("bp.settings.group.paths");
            _originalsBox = AddPathRow("bp.settings.label.originals", "bp.settings.tooltip.paths", addon.SavePathOriginals);
            _editedBox = AddPathRow("bp.settings.label.edited", "bp.settings.tooltip.paths", addon.SavePathEdited);
            _processedBox = AddPathRow("bp.settings.label.processed", "bp.settings.tooltip.processed_path", addon.SavePathProcessed);

            AddGroup("bp.settings.group.hdr");
            _hdrRawCheck = new CheckBox { Checked = addon.IsNonDestructiveHdrEnabled, AutoSize = true };
            AddRow("bp.settings.hdr.raw_workflow", "bp.settings.hdr.raw_workflow.tooltip", _hdrRawCheck, null);
            _hdrRawBox = AddPathRow("bp.settings.hdr.raw_path", "bp.settings.hdr.raw_path.tooltip", addon.SavePathHdrRaw);

            AddGroup("bp.settings.group.capture");
            // The selected entry is the stored mode's position among the enum's names.
            _captureModeBox = AddChoiceRow("bp.settings.capture.mode", "bp.settings.capture.mode.tooltip",
                new[] { host.T("bp.settings.capture.mode.auto"), host.T("bp.settings.capture.mode.sdr"), host.T("bp.settings.capture.mode.hdr") },
                Array.IndexOf(_captureModes, addon.CaptureModeSetting.ToString()));
            // The control's range is 0-100, so a stored quality outside it is shown at the limit.
            _qualityBox = new NumericUpDown { Minimum = 0, Maximum = 100, Value = Math.Clamp(addon.SaveQuality, 0, 100), Width = 80 };
            AddRow("bp.settings.label.quality_compression", "bp.settings.tooltip.quality", _qualityBox, null);

            // The guide settings and the monitor have no public property on the add-on; they are
            // read here as ReloadSettings reads them, with the same defaults and fallbacks.
            AddGroup("bp.settings.group.guides");
            // A missing or unparsable BP_GuideType falls back to Grid; parsing ignores case, so a
            // stored "corners" selects Corners.
            var guideType = Enum.TryParse<CompositionGuide>(host.GetSetting("BP_GuideType", "Grid"), true, out var gt) ? gt : CompositionGuide.Grid;
            _guideTypeBox = AddChoiceRow("bp.settings.label.type", null, _guideTypes, Array.IndexOf(_guideTypes, guideType.ToString()));
            // Math.Max turns a colour not found in GuideColors (IndexOf gives -1) into index 0,
            // White; the match is case-sensitive, so a stored "red" also gives White.
            _guideColorBox = AddChoiceRow("bp.settings.label.color", null,
                Array.ConvertAll(GuideColors, c => host.T("bp.settings.color." + c.ToLowerInvariant())),
                Math.Max(0, Array.IndexOf(GuideColors, host.GetSetting("BP_GuideColor", "White"))));

            AddGroup("bp.settings.group.monitor");
            // "Primary" stands first; the other entries are Screen.DeviceName values.
            _monitors = new[] { "Primary" }.Concat(Screen.AllScreens.Select(s => s.DeviceName)).ToArray();
            // Only the Primary entry is translated; device names are shown as they are.
            var monitorTexts = _monitors.Select(m => m == "Primary" ? host.T("bp.settings.monitor.primary") : m).ToArray();
            // A stored device name that is not among the current screens, such as a monitor no
            // longer connected, selects Primary through the same Math.Max fallback.
            _monitorBox = AddChoiceRow("bp.settings.label.target_monitor", "bp.settings.tooltip.target_monitor", monitorTexts,
                Math.Max(0, Array.IndexOf(_monitors, host.GetSetting("BP_TargetMonitor", "Primary"))));

            AddGroup("bp.settings.group.hotkeys");
            // The box is read-only, so the combination can only come from PromptHotkey, which
            // writes it in the form RegisterHotkey takes.
            _hotkeyBox = new TextBox { Text = host.GetSetting("BP_QuickCapture", "Shift+F12"), ReadOnly = true, Width = 200 };
            var changeButton = new Button { Text = host.T("bp.settings.button.change_hotkey"), AutoSize = true };
            changeButton.Click += (s, e) => PromptHotkey();
            AddRow("bp.settings.label.quick_capture_hotkey", null, _hotkeyBox, changeButton);

            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
            // UseMnemonic is off so an ampersand in the translated text is drawn as a character
            // instead of becoming an underlined access key.
            var saveButton = new Button { Text = host.T("bp.settings.button.save_and_close"), AutoSize = true, UseMnemonic = false };
            var cancelButton = new Button { Text = host.T("bp.settings.button.cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            // _saved must be set before Close, since Close raises FormClosed, which reads it.
            saveButton.Click += (s, e) => { SaveSettings(); _saved = true; Close(); };
            // With right-to-left flow the first control added sits rightmost, so Save ends up to
            // the right of Cancel.
            buttonPanel.Controls.Add(saveButton);
            buttonPanel.Controls.Add(cancelButton);
            // Escape presses Cancel.
            CancelButton = cancelButton;

            // _content goes in before buttonPanel because docking lays out the last-added control
            // first: the panel claims the bottom strip and the fill panel takes what is left
            // instead of running under it.
            Controls.Add(_content);
            Controls.Add(buttonPanel);
            // Cancel and the window's close box both end here with _saved still false.
            FormClosed += (s, e) => SettingsClosed?.Invoke(_saved);
        }

        private void AddGroup(string titleKey)
        {
            // The box starts below the previous group, and its width of 590 holds a row's furthest
            // button (480 + 96 = 576); AddRow sets the height.
            _group = new GroupBox { Text = _host.T(titleKey), ForeColor = ForeColor, Left = 10, Top = _nextGroupTop, Width = 590 };
            // The first row starts 24 pixels down, below the group's title.
            _rowTop = 24;
            _content.Controls.Add(_group);
        }

        /// <summary>
        /// Adds a label, the control and an optional button as one row of the current group. Rows
        /// are placed by hand: Mono's auto-sized table layouts do not size group boxes reliably.
        /// </summary>
        private void AddRow(string labelKey, string? toolTipKey, Control control, Control? button)
        {
            // The label sits 4 pixels lower than its control so its text lines up with the text
            // inside the control.
            var label = new Label { Text = _host.T(labelKey), AutoSize = true, Left = 12, Top = _rowTop + 4 };
            if (toolTipKey != null)
            {
                // The same tip goes on the label and the control, so hovering either one shows it.
                _toolTip.SetToolTip(label, _host.T(toolTipKey));
                _toolTip.SetToolTip(control, _host.T(toolTipKey));
            }
            // Only input controls get the dark background with white text; check boxes and buttons
            // keep the theme's colours.
            if (control is TextBox or ComboBox or NumericUpDown)
            {
                control.BackColor = Color.FromArgb(45, 45, 48);
                control.ForeColor = Color.White;
            }
            // Controls start at a fixed column of 180 and buttons at 480, so a 290-wide path box
            // ends at 470 and leaves 10 pixels before its button.
            control.Left = 180;
            control.Top = _rowTop;
            _group.Controls.Add(label);
            _group.Controls.Add(control);
            if (button != null)
            {
                button.Left = 480;
                button.Top = _rowTop - 1;
                button.Width = 96;
                _group.Controls.Add(button);
            }
            // Each row takes 30 pixels. For the first group, starting at Top 10, three rows move
            // _rowTop from 24 to 114, so the box is 120 high and ends at 130, and the next group
            // starts at 138.
            _rowTop += 30;
            _group.Height = _rowTop + 6;
            _nextGroupTop = _group.Bottom + 8;
        }

        private TextBox AddPathRow(string labelKey, string toolTipKey, string path)
        {
            var box = new TextBox { Text = path, Width = 290 };
            var selectButton = new Button { Text = _host.T("bp.settings.button.select"), AutoSize = true };
            selectButton.Click += (s, e) =>
            {
                // The dialog opens at the box's current path; only OK replaces the text, and the
                // dialog is disposed when the handler ends.
                using var dialog = new FolderBrowserDialog { SelectedPath = box.Text };
                if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
            };
            AddRow(labelKey, toolTipKey, box, selectButton);
            return box;
        }

        /// <summary>A drop-down list whose item index is the index into the setting's value array.</summary>
        private ComboBox AddChoiceRow(string labelKey, string? toolTipKey, string[] texts, int selectedIndex)
        {
            // DropDownList stops free typing, so the selection can only be one of the listed
            // entries.
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            box.Items.AddRange(texts);
            box.SelectedIndex = selectedIndex;
            AddRow(labelKey, toolTipKey, box, null);
            return box;
        }

        /// <summary>
        /// Shows a prompt that records the next key pressed with its modifiers, such as
        /// "Shift+F12", the form the host's RegisterHotkey takes. Modifier keys alone are waited
        /// past; Escape closes the prompt and keeps the old combination.
        /// </summary>
        private void PromptHotkey()
        {
            using var prompt = new Form
            {
                Text = _host.T("bp.settings.hotkey_prompt.title"),
                Size = new Size(420, 150),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                BackColor = BackColor,
                ForeColor = ForeColor,
                Font = Font,
                KeyPreview = true
            };
            prompt.Controls.Add(new Label { Text = _host.T("bp.settings.hotkey_prompt.text"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            // KeyPreview lets the prompt's own KeyDown see each key before the label does.
            prompt.KeyDown += (s, e) =>
            {
                // Suppressing the press keeps the key from going on to any control.
                e.SuppressKeyPress = true;
                if (e.KeyCode == Keys.Escape) { prompt.DialogResult = DialogResult.Cancel; return; }
                // A lone Ctrl, Alt (Menu) or Shift returns without closing, so the prompt waits
                // for the key they modify.
                if (e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu) return;
                // Modifiers go in the fixed order Ctrl, Alt, Shift, then the key's Keys name:
                // Shift held with F12 gives "Shift+F12", and Ctrl and Shift held with P give
                // "Ctrl+Shift+P".
                var parts = new List<string>();
                if (e.Control) parts.Add("Ctrl");
                if (e.Alt) parts.Add("Alt");
                if (e.Shift) parts.Add("Shift");
                parts.Add(e.KeyCode.ToString());
                _hotkeyBox.Text = string.Join("+", parts);
                // Setting DialogResult ends the modal ShowDialog; only the text box changes, and
                // nothing is stored until Save & Close.
                prompt.DialogResult = DialogResult.OK;
            };
            prompt.ShowDialog(this);
        }

        private void SaveSettings()
        {
            _host.SetSetting("BP_SavePath_Originals", _originalsBox.Text);
            _host.SetSetting("BP_SavePath_Edited", _editedBox.Text);
            _host.SetSetting("BP_SavePath_Processed", _processedBox.Text);
            _host.SetSetting("BP_SavePath_HdrRaw", _hdrRawBox.Text);
            // The check box is stored as the string "true" or "false".
            _host.SetSetting("BP_IsNonDestructiveHdrEnabled", _hdrRawCheck.Checked ? "true" : "false");
            // Each drop-down stores the entry of its value array at the selected index: the enum
            // name for capture mode and guide type, the English colour name, or a device name or
            // "Primary" for the monitor.
            _host.SetSetting("BP_CaptureMode", _captureModes[_captureModeBox.SelectedIndex]);
            // NumericUpDown holds a decimal; the cast stores a whole number such as "85".
            _host.SetSetting("BP_SaveQuality", ((int)_qualityBox.Value).ToString());
            _host.SetSetting("BP_GuideType", _guideTypes[_guideTypeBox.SelectedIndex]);
            _host.SetSetting("BP_GuideColor", GuideColors[_guideColorBox.SelectedIndex]);
            _host.SetSetting("BP_TargetMonitor", _monitors[_monitorBox.SelectedIndex]);
            // The hotkey is stored as its text, for example "Shift+F12"; this call only writes the
            // setting.
            _host.SetSetting("BP_QuickCapture", _hotkeyBox.Text);
        }
    }
}
