/*
 * Builds one labelled slider row per tone-mapping property and keeps its own HDRParameters copy in
 * step with them. The static table drives construction: each row pairs the property found by
 * reflection with its slider, label and title, and the slider's handlers capture that row.
 * SetParameters pushes values into the sliders under the _updating guard. A slider the user moves
 * writes only its own property back through reflection and raises ParametersChanged, and releasing
 * the mouse raises ParametersChangeCommitted. GetParameters hands out a copy, so callers never
 * share the panel's instance.
 */
using System.Globalization;
using System.Reflection;
using BetterPictureAddon.HDR;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// A slider per HDRParameters property, with the ranges of HdrSettingsForm: hundredths of the
    /// value, except WhiteBalance in whole kelvin. The panel keeps its own copy of the
    /// parameters; a slider move changes only its own property, so values the sliders cannot show
    /// exactly survive SetParameters/GetParameters unchanged.
    /// </summary>
    public class HdrTonemappingPanel : UserControl
    {
        /// <summary>
        /// Integer slider range per property; for every entry but WhiteBalance the value is the
        /// slider position divided by 100, so Gamma's 100–300 covers 1.00–3.00.
        /// </summary>
        private static readonly (string name, string title, int min, int max)[] Sliders =
        {
            (nameof(HDRParameters.Exposure), "Exposure", 0, 200),
            (nameof(HDRParameters.Contrast), "Contrast", 50, 200),
            (nameof(HDRParameters.Gamma), "Gamma", 100, 300),
            (nameof(HDRParameters.Saturation), "Saturation", 0, 200),
            (nameof(HDRParameters.WhiteBalance), "WhiteBalance (K)", 2000, 12000),
            (nameof(HDRParameters.ShadowLift), "Shadow Lift", -50, 50),
            (nameof(HDRParameters.ShadowContrast), "Shadow Contrast", 50, 150),
            (nameof(HDRParameters.MidtoneContrast), "Midtone Contrast", 50, 150),
            (nameof(HDRParameters.HighlightRecovery), "Highlight Recovery", 0, 100),
            (nameof(HDRParameters.HighlightContrast), "Highlight Contrast", 50, 150),
            (nameof(HDRParameters.HighlightCompression), "Compression", 0, 100),
            (nameof(HDRParameters.HighlightThreshold), "Threshold", 50, 100),
            (nameof(HDRParameters.HighlightSmoothing), "Smoothing", 0, 100)
        };

        /// <summary>
        /// One entry per Sliders row, in table order; the title is kept so ShowValue can rebuild
        /// the label text.
        /// </summary>
        private readonly List<(PropertyInfo property, HoloSlider slider, Label label, string title)> _rows = new();
        private HDRParameters _parameters;
        /// <summary>Set while SetParameters moves the sliders, so that raises no events.</summary>
        private bool _updating;

        /// <summary>Raised while a slider moves.</summary>
        public event EventHandler? ParametersChanged;
        /// <summary>Raised when the mouse is released on a slider.</summary>
        public event EventHandler? ParametersChangeCommitted;

        public HdrTonemappingPanel(IAddonHost host, HDRParameters parameters)
        {
            _parameters = new HDRParameters(parameters);
            Dock = DockStyle.Top;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
            foreach (var (name, title, min, max) in Sliders)
            {
                var property = typeof(HDRParameters).GetProperty(name)!;
                var label = new Label { AutoSize = true, ForeColor = Theme.Text, Font = host.Theme_SmallFont };
                var slider = new HoloSlider { Minimum = min, Maximum = max, TickStyle = TickStyle.None, Dock = DockStyle.Top };
                var row = (property, slider, label, title);
                // Each iteration captures its own row tuple, so each handler updates only its own
                // property.
                slider.ValueChanged += (s, e) => Slider_ValueChanged(row);
                // Raised on any mouse release over the slider, whether or not the value moved, and
                // not held back by _updating.
                slider.MouseUp += (s, e) => ParametersChangeCommitted?.Invoke(this, EventArgs.Empty);
                _rows.Add(row);
                layout.Controls.Add(label);
                layout.Controls.Add(slider);
            }
            Controls.Add(layout);
            SetParameters(parameters);
        }

        public void SetParameters(HDRParameters parameters)
        {
            _parameters = new HDRParameters(parameters);
            _updating = true;
            try
            {
                foreach (var row in _rows)
                {
                    float value = (float)row.property.GetValue(_parameters)!;
                    // Example: Gamma 2.2 gives 220, while WhiteBalance 6500 stays 6500.
                    int sliderValue = IsKelvin(row.property) ? (int)Math.Round(value) : (int)Math.Round(value * 100);
                    // TrackBar.Value throws outside Minimum..Maximum, so out-of-range values are
                    // clamped: Exposure 2.5 puts the slider at 200 while _parameters keeps 2.5.
                    row.slider.Value = Math.Clamp(sliderValue, row.slider.Minimum, row.slider.Maximum);
                    // The label shows the stored value, so it reads 2.50 even when the slider is
                    // pinned at its end.
                    ShowValue(row.label, row.title, value);
                }
            }
            finally
            {
                // Cleared in finally, so slider moves are handled again even if a row throws.
                _updating = false;
            }
        }

        public HDRParameters GetParameters() => new HDRParameters(_parameters);

        private void Slider_ValueChanged((PropertyInfo property, HoloSlider slider, Label label, string title) row)
        {
            if (_updating) return;
            // Example: a Contrast slider at 150 stores 1.5f; WhiteBalance at 5000 stores 5000f.
            float value = IsKelvin(row.property) ? row.slider.Value : row.slider.Value / 100f;
            row.property.SetValue(_parameters, value);
            ShowValue(row.label, row.title, value);
            ParametersChanged?.Invoke(this, EventArgs.Empty);
        }

        private static bool IsKelvin(PropertyInfo property) => property.Name == nameof(HDRParameters.WhiteBalance);

        /// <summary>
        /// Two decimals in the user's culture, so the decimal separator may be a comma.
        /// </summary>
        private static void ShowValue(Label label, string title, float value) => label.Text = $"{title}: {value.ToString("F2", CultureInfo.CurrentCulture)}";
    }
}
