/*
 * Keeps the latest three per-channel bin arrays and, on each paint, fills one polygon per channel
 * under its bin heights, red then green then blue, against one shared maximum so the channels
 * compare directly.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// Draws the red, green and blue histograms as translucent areas over each other, all scaled
    /// to the highest bin of the three.
    /// </summary>
    public class HistogramControl : Control
    {
        /// <summary>
        /// Null until UpdateHistogram first runs; painting draws nothing until all three are set.
        /// </summary>
        private long[]? _r, _g, _b;

        public HistogramControl()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Field;
        }

        public void UpdateHistogram(long[] r, long[] g, long[] b)
        {
            _r = r; _g = g; _b = b;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_r == null || _g == null || _b == null) return;
            long max = Math.Max(_r.Max(), Math.Max(_g.Max(), _b.Max()));
            // An all-zero histogram draws nothing, which also avoids dividing by zero below.
            if (max == 0) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            DrawChannel(e.Graphics, _r, max, Color.FromArgb(110, 255, 60, 60));
            DrawChannel(e.Graphics, _g, max, Color.FromArgb(110, 60, 255, 60));
            DrawChannel(e.Graphics, _b, max, Color.FromArgb(110, 60, 120, 255));
        }

        private void DrawChannel(Graphics g, long[] bins, long max, Color color)
        {
            var points = new PointF[bins.Length + 2];
            // Spreads the bins across the width: 256 bins on a 256-pixel control give a step of 1.
            // Math.Max keeps a single bin from dividing by zero.
            float step = (Width - 1) / (float)Math.Max(bins.Length - 1, 1);
            for (int i = 0; i < bins.Length; i++) points[i] = new PointF(i * step, (Height - 1) * (1 - bins[i] / (float)max));
            // These two corners close the shape along the bottom edge, so the fill reaches down to
            // zero.
            points[bins.Length] = new PointF(Width - 1, Height - 1);
            points[bins.Length + 1] = new PointF(0, Height - 1);
            using var brush = new SolidBrush(color);
            g.FillPolygon(brush, points);
        }
    }
}
