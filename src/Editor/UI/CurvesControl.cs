using System.Drawing;
using System.Drawing.Drawing2D;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// A tone curve edited with the mouse. Points are in control pixels, sorted by X: input runs
    /// left to right, output bottom to top, so the default diagonal from (0, Height − 1) to
    /// (Width − 1, 0) leaves every level unchanged. The curve runs smoothly through the points
    /// (monotone cubic, so it never overshoots between them) and is flat beyond the end points.
    /// </summary>
    public class CurvesControl : Control
    {
        private readonly IAddonHost _host;
        private List<PointF> _points = new();
        /// <summary>Index of the point being dragged, or −1.</summary>
        private int _dragIndex = -1;

        /// <summary>Raised for every change: while dragging, and on SetPoints and ResetCurve.</summary>
        public event EventHandler? CurveChanged;
        /// <summary>Raised once when a drag ends.</summary>
        public event EventHandler? CurveChangeCommitted;

        public CurvesControl(IAddonHost host)
        {
            _host = host;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Field;
            Size = new Size(256, 256);
            ResetCurve();
        }

        public List<PointF> GetPoints() => new(_points);

        public void SetPoints(List<PointF> points)
        {
            _points = points.OrderBy(p => p.X).ToList();
            OnCurveChanged();
        }

        public void ResetCurve()
        {
            _points = new() { new PointF(0, Height - 1), new PointF(Width - 1, 0) };
            OnCurveChanged();
        }

        /// <summary>
        /// Output level for each of the 256 input levels: level i is read at x = i / 255 of the
        /// width, and the curve's height there becomes the output (bottom 0, top 255).
        /// </summary>
        public byte[] GetLUT()
        {
            var heights = SampleCurve(256);
            var lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                float level = (Height - 1 - heights[i]) / (Height - 1) * 255f;
                lut[i] = (byte)Math.Clamp((int)Math.Round(level), 0, 255);
            }
            return lut;
        }

        private void OnCurveChanged()
        {
            Invalidate();
            CurveChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The curve's y at count evenly spaced x from 0 to Width − 1, by monotone cubic Hermite
        /// interpolation (Fritsch–Carlson tangents).
        /// </summary>
        private float[] SampleCurve(int count)
        {
            int n = _points.Count;
            var secants = new float[n - 1];
            for (int k = 0; k < n - 1; k++) secants[k] = (_points[k + 1].Y - _points[k].Y) / (_points[k + 1].X - _points[k].X);
            var tangents = new float[n];
            tangents[0] = secants[0];
            tangents[n - 1] = secants[n - 2];
            for (int k = 1; k < n - 1; k++) tangents[k] = secants[k - 1] * secants[k] <= 0 ? 0 : (secants[k - 1] + secants[k]) / 2;
            // Limits the tangents so that each segment stays monotone.
            for (int k = 0; k < n - 1; k++)
            {
                if (secants[k] == 0) { tangents[k] = tangents[k + 1] = 0; continue; }
                float a = tangents[k] / secants[k], b = tangents[k + 1] / secants[k], s = a * a + b * b;
                if (s > 9) { float t = 3 / (float)Math.Sqrt(s); tangents[k] = t * a * secants[k]; tangents[k + 1] = t * b * secants[k]; }
            }

            var result = new float[count];
            int seg = 0;
            for (int i = 0; i < count; i++)
            {
                float x = i * (Width - 1) / (float)(count - 1);
                if (x <= _points[0].X) { result[i] = _points[0].Y; continue; }
                if (x >= _points[n - 1].X) { result[i] = _points[n - 1].Y; continue; }
                while (x > _points[seg + 1].X) seg++;
                var p0 = _points[seg];
                var p1 = _points[seg + 1];
                float h = p1.X - p0.X, u = (x - p0.X) / h, u2 = u * u, u3 = u2 * u;
                result[i] = (2 * u3 - 3 * u2 + 1) * p0.Y + (u3 - 2 * u2 + u) * h * tangents[seg]
                          + (-2 * u3 + 3 * u2) * p1.Y + (u3 - u2) * h * tangents[seg + 1];
            }
            return result;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            using (var grid = new Pen(Color.FromArgb(40, Theme.Text)))
            {
                for (int q = 1; q < 4; q++)
                {
                    g.DrawLine(grid, q * (Width - 1) / 4, 0, q * (Width - 1) / 4, Height - 1);
                    g.DrawLine(grid, 0, q * (Height - 1) / 4, Width - 1, q * (Height - 1) / 4);
                }
                g.DrawLine(grid, 0, Height - 1, Width - 1, 0);
            }
            if (Width < 2) return;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            var heights = SampleCurve(Width);
            var line = new PointF[Width];
            for (int x = 0; x < Width; x++) line[x] = new PointF(x, heights[x]);
            using (var pen = new Pen(Theme.Accent, 2 * _host.DpiScale)) g.DrawLines(pen, line);
            float r = 4 * _host.DpiScale;
            using var brush = new SolidBrush(Theme.HeaderText);
            foreach (var p in _points) g.FillRectangle(brush, p.X - r, p.Y - r, 2 * r, 2 * r);
        }

        /// <summary>
        /// A press near a point picks it up; elsewhere it adds a point there (or picks up the
        /// point already at that x), which then follows the mouse.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            float hit = 8 * _host.DpiScale;
            _dragIndex = _points.FindIndex(p => Math.Abs(p.X - e.X) <= hit && Math.Abs(p.Y - e.Y) <= hit);
            if (_dragIndex < 0) _dragIndex = _points.FindIndex(p => Math.Abs(p.X - e.X) < 1);
            if (_dragIndex < 0)
            {
                _dragIndex = _points.FindIndex(p => p.X > e.X);
                if (_dragIndex < 0) _dragIndex = _points.Count;
                _points.Insert(_dragIndex, e.Location);
            }
            MoveDraggedPoint(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragIndex >= 0) MoveDraggedPoint(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragIndex < 0) return;
            _dragIndex = -1;
            CurveChangeCommitted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps the point inside the control and strictly between its neighbours' x, so the
        /// points stay sorted and no two share an x.
        /// </summary>
        private void MoveDraggedPoint(Point location)
        {
            float minX = _dragIndex > 0 ? _points[_dragIndex - 1].X + 1 : 0;
            float maxX = _dragIndex < _points.Count - 1 ? _points[_dragIndex + 1].X - 1 : Width - 1;
            _points[_dragIndex] = new PointF(Math.Clamp(location.X, minX, maxX), Math.Clamp(location.Y, 0, Height - 1));
            OnCurveChanged();
        }
    }
}
