/*
 * Shows a small logo-and-text window and closes it 1.5 seconds after it appears, releasing its
 * timer and logo image on close.
 */
using System.Drawing;
using BetterPictureAddon.Editor.UI;
using SCOverlay.API;

namespace BetterPictureAddon.UI
{
    /// <summary>
    /// A small topmost window with the logo and the capture-done text, at the bottom right of the
    /// primary screen, that closes itself after a moment.
    /// </summary>
    public class ScreenshotFeedbackForm : Form
    {
        private readonly System.Windows.Forms.Timer _closeTimer = new System.Windows.Forms.Timer { Interval = 1500 };

        public ScreenshotFeedbackForm(IAddonHost host, string logoPath)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            HoloUI.ApplyTheme(this, host);
            Size = new Size(220, 72);
            var workingArea = Screen.PrimaryScreen!.WorkingArea;
            // The window sits 20 pixels in from the right and bottom of the primary screen's
            // working area, so it stays clear of the taskbar.
            Location = new Point(workingArea.Right - Width - 20, workingArea.Bottom - Height - 20);

            // Image.FromFile keeps the logo file open until the image is disposed, which the
            // FormClosed handler does.
            var logo = new PictureBox { Image = Image.FromFile(logoPath), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(8, 8, 56, 56) };
            var text = new Label { Text = host.T("bp.notify.capture_done"), TextAlign = ContentAlignment.MiddleLeft, Bounds = new Rectangle(72, 8, 140, 56) };
            Controls.Add(logo);
            Controls.Add(text);

            _closeTimer.Tick += (s, e) => Close();
            // The timer starts on Shown rather than in the constructor, so the 1500 ms count from
            // when the window is visible.
            Shown += (s, e) => _closeTimer.Start();
            FormClosed += (s, e) => { _closeTimer.Dispose(); logo.Image.Dispose(); };
        }
    }
}
