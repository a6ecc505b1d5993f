/*
 * Dialog for editing the global HDR settings, stored as indented JSON in global_hdr_settings.json
 * under the addon data path. Each setting listed in the constructor gets a slider and a text box,
 * built by AddSlider and kept in _controls under the property name. UpdateUIFromParameters copies
 * _parameters into the controls, and UpdateParametersFromUI copies the text boxes back. The
 * buttons save to the settings file and close, import or export another JSON file, or reset to
 * defaults. Sliders hold the value times 100, except WhiteBalance, which holds whole kelvin.
 */
using BetterPictureAddon.HDR;
using SCOverlay.API;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace BetterPictureAddon.Editor.UI
{
    public class HdrSettingsForm : Form
    {
        private readonly IAddonHost _host;
        private HDRParameters _parameters;
        private readonly string _settingsFilePath;
        private readonly TableLayoutPanel _mainLayout;

        private readonly Button _saveButton, _loadButton, _exportButton, _resetButton;
        /// <summary>
        /// Links a property name to its slider and text box; both update loops skip properties that
        /// have no entry here.
        /// </summary>
        private readonly Dictionary<string, (TrackBar slider, TextBox valueBox)> _controls = new();

        public HdrSettingsForm(IAddonHost host, string addonDataPath)
        {
            _host = host;
            _settingsFilePath = Path.Combine(addonDataPath, "global_hdr_settings.json");
            // Loaded before the controls exist; the controls are filled from it at the end of the
            // constructor, once every slider is registered.
            _parameters = LoadParametersFromFile();

            this.Text = "Globale HDR-Einstellungen";
            this.Size = new Size(500, 750);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = _host.Theme_Background_Opaque;
            this.ForeColor = _host.Theme_Text;
            this.Font = _host.Theme_TextFont;

            _mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 1, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(5) };

            AddHeader("Global Settings");
            AddSlider(nameof(HDRParameters.Exposure), "Exposure", 0, 200);
            AddSlider(nameof(HDRParameters.Contrast), "Contrast", 50, 200);
            AddSlider(nameof(HDRParameters.Gamma), "Gamma", 100, 300);
            AddSlider(nameof(HDRParameters.Saturation), "Saturation", 0, 200);
            AddSlider(nameof(HDRParameters.WhiteBalance), "WhiteBalance (K)", 2000, 12000);

            AddHeader("Shadow Control");
            AddSlider(nameof(HDRParameters.ShadowLift), "Shadow Lift", -50, 50);
            AddSlider(nameof(HDRParameters.ShadowContrast), "Shadow Contrast", 50, 150);

            AddHeader("Midtone Control");
            AddSlider(nameof(HDRParameters.MidtoneContrast), "Midtone Contrast", 50, 150);

            AddHeader("Highlight Control");
            AddSlider(nameof(HDRParameters.HighlightRecovery), "Highlight Recovery", 0, 100);
            AddSlider(nameof(HDRParameters.HighlightContrast), "Highlight Contrast", 50, 150);

            AddHeader("Highlight Compression Control");
            AddSlider(nameof(HDRParameters.HighlightCompression), "Compression", 0, 100);
            AddSlider(nameof(HDRParameters.HighlightThreshold), "Threshold", 50, 100);
            AddSlider(nameof(HDRParameters.HighlightSmoothing), "Smoothing", 0, 100);

            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(10) };
            _saveButton = new Button { Text = "Speichern & Schließen", AutoSize = true };
            _loadButton = new Button { Text = "Laden", AutoSize = true };
            _exportButton = new Button { Text = "Exportieren", AutoSize = true };
            _resetButton = new Button { Text = "Zurücksetzen", AutoSize = true };
            buttonPanel.Controls.Add(_saveButton);
            buttonPanel.Controls.Add(_loadButton);
            buttonPanel.Controls.Add(_exportButton);
            buttonPanel.Controls.Add(_resetButton);

            // Added before the bottom-docked button panel, so that with WinForms docking the
            // last-added control first, the panel claims the bottom and the layout fills the rest.
            this.Controls.Add(_mainLayout);
            this.Controls.Add(buttonPanel);

            // Text box values are copied into _parameters before saving, so the displayed values
            // are what gets written.
            _saveButton.Click += (s, e) => { UpdateParametersFromUI(); if (SaveParametersToFile()) this.Close(); };
            _loadButton.Click += (s, e) => { ImportParameters(); };
            _exportButton.Click += (s, e) => { ExportParameters(); };
            // Reset replaces the settings only in memory; the file changes only when Save
            // succeeds.
            _resetButton.Click += (s, e) => { _parameters = new HDRParameters(); UpdateUIFromParameters(); };

            UpdateUIFromParameters();
        }

        private void AddHeader(string text)
        {
            var header = new Label
            {
                Text = text,
                Font = new Font(_host.Theme_TextFont.FontFamily, _host.Theme_TextFont.Size * 1.2f, FontStyle.Bold),
                ForeColor = Color.DeepSkyBlue,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(5, 15, 5, 5)
            };
            _mainLayout.Controls.Add(header);
        }

        private void AddSlider(string paramName, string title, int min, int max)
        {
            // A name with no public property on HDRParameters creates no controls and is ignored
            // by both update loops.
            if (typeof(HDRParameters).GetProperty(paramName) == null) return;

            var groupBox = new GroupBox { Text = title, ForeColor = this.ForeColor, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), Margin = new Padding(5) };
            var layout = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoSize = true };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));

            var slider = new TrackBar { Minimum = min, Maximum = max, Dock = DockStyle.Fill, TickStyle = TickStyle.None };
            var valueBox = new TextBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };

            _controls[paramName] = (slider, valueBox);

            slider.ValueChanged += (s, e) => {
                // Slider 150 shows as 1.50, while a WhiteBalance slider at 6500 shows 6500.00.
                // Formatting uses the current culture, so the decimal mark may be a comma.
                float val = paramName == nameof(HDRParameters.WhiteBalance) ? slider.Value : slider.Value / 100f;
                valueBox.Text = val.ToString("F2", CultureInfo.CurrentCulture);
            };

            void CommitValueBoxText()
            {
                // Commas become dots before an invariant parse, so text shown with either decimal
                // mark reads back the same; for example, "1,25" gives 1.25 and slider 125.
                if (float.TryParse(valueBox.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out float result))
                {
                    // The cast truncates, and the clamp keeps typed values inside the slider's
                    // range; for example, 3.00 on a 0..200 slider becomes 200.
                    int sliderVal = paramName == nameof(HDRParameters.WhiteBalance) ? (int)result : (int)(result * 100);
                    slider.Value = Math.Clamp(sliderVal, min, max);
                }
                // Runs even when parsing fails, so invalid text is replaced by the slider's
                // current value.
                float formattedVal = paramName == nameof(HDRParameters.WhiteBalance) ? slider.Value : slider.Value / 100f;
                valueBox.Text = formattedVal.ToString("F2", CultureInfo.CurrentCulture);
            }
            valueBox.Leave += (s, e) => CommitValueBoxText();
            // Suppressing the key press keeps Enter from reaching the text box after the commit.
            valueBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { CommitValueBoxText(); e.SuppressKeyPress = true; } };

            layout.Controls.Add(slider, 0, 0);
            layout.Controls.Add(valueBox, 1, 0);
            groupBox.Controls.Add(layout);
            _mainLayout.Controls.Add(groupBox);
        }

        private void UpdateUIFromParameters()
        {
            foreach (var prop in typeof(HDRParameters).GetProperties())
            {
                if (prop == null || !_controls.TryGetValue(prop.Name, out var control)) continue;

                var value = prop.GetValue(_parameters);
                // Only float values are shown; properties of other types leave their controls
                // untouched.
                if (value is float floatVal)
                {
                    control.valueBox.Text = floatVal.ToString("F2", CultureInfo.CurrentCulture);
                    int sliderVal = prop.Name == nameof(HDRParameters.WhiteBalance) ? (int)floatVal : (int)(floatVal * 100);
                    // If this changes the slider, its ValueChanged handler rewrites the text with
                    // the clamped value. If the slider already held that value, the unclamped text
                    // set above stays.
                    control.slider.Value = Math.Clamp(sliderVal, control.slider.Minimum, control.slider.Maximum);
                }
            }
        }

        private void UpdateParametersFromUI()
        {
            foreach (var prop in typeof(HDRParameters).GetProperties())
            {
                if (prop == null || !_controls.TryGetValue(prop.Name, out var control)) continue;

                // Reads the text box rather than the slider; text that fails to parse leaves the
                // property as it was.
                if (float.TryParse(control.valueBox.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out float result))
                {
                    prop.SetValue(_parameters, result);
                }
            }
        }

        private HDRParameters LoadParametersFromFile()
        {
            // A missing file, unreadable JSON or a JSON null all fall back to default settings;
            // read errors are logged through the host.
            if (File.Exists(_settingsFilePath))
            {
                try { return JsonSerializer.Deserialize<HDRParameters>(File.ReadAllText(_settingsFilePath)) ?? new HDRParameters(); }
                catch (Exception ex) { _host.LogError("Fehler beim Laden der globalen HDR-Einstellungen.", ex); }
            }
            return new HDRParameters();
        }

        /// <summary>
        /// Errors are logged and give false, so the Save button keeps the dialog open when writing
        /// fails.
        /// </summary>
        private bool SaveParametersToFile()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(_parameters, options);
                File.WriteAllText(_settingsFilePath, json);
                return true;
            }
            catch (Exception ex) { _host.LogError("Fehler beim Speichern der globalen HDR-Einstellungen.", ex); return false; }
        }

        private void ExportParameters()
        {
            using (var saveFileDialog = new SaveFileDialog { Filter = "JSON|*.json", Title = "HDR-Einstellungen exportieren" })
            {
                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Current control values are exported even if unsaved, and the global settings
                    // file is not written.
                    UpdateParametersFromUI();
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    string json = JsonSerializer.Serialize(_parameters, options);
                    try { File.WriteAllText(saveFileDialog.FileName, json); }
                    catch (Exception ex) { MessageBox.Show("Die Datei konnte nicht geschrieben werden: " + ex.Message); }
                }
            }
        }

        private void ImportParameters()
        {
            using (var openFileDialog = new OpenFileDialog { Filter = "JSON|*.json", Title = "HDR-Einstellungen importieren" })
            {
                if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        // Imported values replace _parameters only in memory until Save. A JSON
                        // null leaves the current settings in place, and read or parse errors are
                        // shown in a message box.
                        var newParams = JsonSerializer.Deserialize<HDRParameters>(File.ReadAllText(openFileDialog.FileName));
                        if (newParams != null)
                        {
                            _parameters = newParams;
                            UpdateUIFromParameters();
                        }
                    }
                    catch (Exception ex) { MessageBox.Show("Die ausgewählte Datei konnte nicht gelesen werden: " + ex.Message); }
                }
            }
        }
    }
}
