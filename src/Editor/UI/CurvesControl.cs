using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public class CurvesControl : Control
    {
        private List<PointF> _points = new();

        public event EventHandler? CurveChanged;
        public event EventHandler? CurveChangeCommitted;

        public CurvesControl(IAddonHost host)
        {
            Size = new Size(256, 256);
            ResetCurve();
        }

        public List<PointF> GetPoints() => new(_points);
        public void SetPoints(List<PointF> points) => _points = new(points);
        public void ResetCurve() => _points = new() { new PointF(0, Height - 1), new PointF(Width - 1, 0) };

        public byte[] GetLUT()
        {
            var lut = new byte[256];
            for (int i = 0; i < 256; i++) lut[i] = (byte)i;
            return lut;
        }
    }
}
