using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// The title bar of a borderless window: the title in the accent colour, the breadcrumb after
    /// it, and a left-button drag that moves the window.
    /// </summary>
    public class HoloTitleBar : Control
    {
        private readonly IAddonHost _host;
        private string _titleText = "";
        private string _breadcrumb = "";
        private Point _dragStartCursor;
        private Point _dragStartLocation;

        public string TitleText
        {
            get => _titleText;
            set { _titleText = value; Invalidate(); }
        }

        public string Breadcrumb
        {
            get => _breadcrumb;
            set { _breadcrumb = value; Invalidate(); }
        }

        public HoloTitleBar(IAddonHost host)
        {
            _host = host;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Height = (int)(34 * host.DpiScale);
            BackColor = Theme.Field;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int pad = (int)(10 * _host.DpiScale);
            using var titleFont = new Font(_host.Theme_TextFont, FontStyle.Bold);
            var titleSize = TextRenderer.MeasureText(e.Graphics, _titleText, titleFont);
            TextRenderer.DrawText(e.Graphics, _titleText, titleFont, new Rectangle(pad, 0, titleSize.Width, Height), Theme.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            TextRenderer.DrawText(e.Graphics, _breadcrumb, _host.Theme_SmallFont, new Rectangle(pad * 2 + titleSize.Width, 0, Width, Height), Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            using var line = new Pen(Color.FromArgb(120, Theme.Accent));
            e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var form = FindForm();
            if (e.Button != MouseButtons.Left || form == null) return;
            _dragStartCursor = Cursor.Position;
            _dragStartLocation = form.Location;
        }

        /// <summary>
        /// The window follows the cursor's offset from where the drag began, measured in screen
        /// pixels, so moving the window under the cursor does not feed back into the offset.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var form = FindForm();
            if (e.Button != MouseButtons.Left || form == null) return;
            var cursor = Cursor.Position;
            form.Location = new Point(_dragStartLocation.X + cursor.X - _dragStartCursor.X, _dragStartLocation.Y + cursor.Y - _dragStartCursor.Y);
        }
    }
}
