using System.Drawing;

namespace BetterPictureAddon.PhotoMode
{
    /// <summary>
    /// A borderless topmost window over a whole screen that shows only the composition guide;
    /// the rest is the transparency key, so the game shows (and takes clicks) through it.
    /// </summary>
    public class CompositionGridForm : Form
    {
        private readonly CompositionGuide _guide;
        private readonly Color _color;

        public CompositionGridForm(CompositionGuide guide, Color color, Screen screen)
        {
            _guide = guide;
            _color = color;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            // Magenta is none of the guide colours the settings offer.
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var w = ClientSize.Width;
            var h = ClientSize.Height;
            // Drawn without anti-aliasing: blended edges would show the key colour.
            using var brush = new SolidBrush(_color);
            if (_guide == CompositionGuide.Grid)
            {
                // Rule of thirds: two vertical and two horizontal lines.
                for (int i = 1; i <= 2; i++)
                {
                    e.Graphics.FillRectangle(brush, w * i / 3, 0, 1, h);
                    e.Graphics.FillRectangle(brush, 0, h * i / 3, w, 1);
                }
            }
            else if (_guide == CompositionGuide.Corners)
            {
                // An L-shaped bracket in each corner, opening towards the middle.
                int inset = 40, length = Math.Min(w, h) / 10, thickness = 3;
                foreach (var (x, y, right, down) in new[] { (inset, inset, true, true), (w - inset, inset, false, true), (inset, h - inset, true, false), (w - inset, h - inset, false, false) })
                {
                    e.Graphics.FillRectangle(brush, right ? x : x - length, down ? y : y - thickness, length, thickness);
                    e.Graphics.FillRectangle(brush, right ? x : x - thickness, down ? y : y - length, thickness, length);
                }
            }
        }
    }
}
