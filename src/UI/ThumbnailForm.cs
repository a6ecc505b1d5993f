using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.UI
{
    /// <summary>
    /// A small topmost preview of the last capture near the bottom right of the primary screen.
    /// A click raises OnThumbnailClicked and closes it; it closes itself after a few seconds. It
    /// owns the bitmap and disposes it when closed.
    /// </summary>
    public class ThumbnailForm : Form
    {
        private readonly Bitmap _thumbnail;
        private readonly System.Windows.Forms.Timer _closeTimer = new System.Windows.Forms.Timer { Interval = 5000 };

        public event Action? OnThumbnailClicked;

        public ThumbnailForm(IAddonHost host, Bitmap thumbnail)
        {
            _thumbnail = thumbnail;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackgroundImage = thumbnail;
            BackgroundImageLayout = ImageLayout.Stretch;
            Cursor = Cursors.Hand;
            ClientSize = thumbnail.Size;
            // Sits above the bottom-right corner, where the capture feedback window shows.
            var area = Screen.PrimaryScreen!.WorkingArea;
            Location = new Point(area.Right - Width - (int)(20 * host.DpiScale), area.Bottom - Height - (int)(110 * host.DpiScale));

            // Closes before raising the event, so the window is gone before the editor the click
            // opens appears over it.
            Click += (s, e) => { Close(); OnThumbnailClicked?.Invoke(); };
            _closeTimer.Tick += (s, e) => Close();
            _closeTimer.Start();
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closeTimer.Dispose();
            base.OnFormClosed(e);
            BackgroundImage = null;
            _thumbnail.Dispose();
        }
    }
}
