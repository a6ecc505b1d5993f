using System.Drawing;
using BetterPictureAddon.Editor.UI;
using SCOverlay.API;

namespace BetterPictureAddon.PhotoMode
{
    /// <summary>
    /// The photo-mode bar: a borderless topmost strip at the bottom middle of the photo-mode
    /// screen with Capture, a brightness slider (-125 to 125) and Menu, left to right.
    /// </summary>
    public class PhotoModeBarForm : Form
    {
        public event Action? OnCapture;
        public event Action? OnMenu;
        public event Action<int>? OnBrightnessChanged;

        public PhotoModeBarForm(IAddonHost host, Screen screen)
        {
            var scale = host.DpiScale;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            HoloUI.ApplyTheme(this, host);

            var captureButton = new HoloButton
            {
                Text = string.Format(host.T("bp.live.capture_hotkey"), host.GetSetting("BP_QuickCapture", "Shift+F12")),
                Size = new Size((int)(180 * scale), (int)(34 * scale))
            };
            captureButton.Click += (s, e) => OnCapture?.Invoke();
            var brightnessLabel = new Label { Text = host.T("bp.live.brightness"), AutoSize = true };
            var brightnessSlider = new HoloSlider { Minimum = -125, Maximum = 125, Value = 0, TickStyle = TickStyle.None, Width = (int)(240 * scale) };
            brightnessSlider.ValueChanged += (s, e) => OnBrightnessChanged?.Invoke(brightnessSlider.Value);
            var menuButton = new HoloButton { Text = "Menu", Size = new Size((int)(90 * scale), (int)(34 * scale)) };
            menuButton.Click += (s, e) => OnMenu?.Invoke();

            // Lays the controls out in one row, each centred on the bar's height.
            int padding = (int)(10 * scale), x = padding;
            Height = (int)(56 * scale);
            foreach (Control control in new Control[] { captureButton, brightnessLabel, brightnessSlider, menuButton })
            {
                Controls.Add(control);
                control.Location = new Point(x, (Height - control.Height) / 2);
                x += control.Width + padding;
            }
            Width = x;
            Location = new Point(screen.Bounds.Left + (screen.Bounds.Width - Width) / 2, screen.Bounds.Bottom - Height - (int)(40 * scale));
        }

        /// <summary>Interactive: opaque with its controls enabled; not: dimmed with them disabled.</summary>
        public void SetInteractivity(bool interactive)
        {
            Opacity = interactive ? 1.0 : 0.5;
            foreach (Control control in Controls) control.Enabled = interactive;
        }
    }
}
