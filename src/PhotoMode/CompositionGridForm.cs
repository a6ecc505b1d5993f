using System.Drawing;

namespace BetterPictureAddon.PhotoMode
{
    /// <summary>
    /// A borderless topmost window over a whole screen that consists only of the composition
    /// guide: its region is the guide's lines in the guide colour, so the game shows (and takes
    /// clicks) everywhere else.
    /// </summary>
    public class CompositionGridForm : Form
    {
        public CompositionGridForm(CompositionGuide guide, Color color, Screen screen)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            BackColor = color;
            Region = GuideRegion(guide, screen.Bounds.Width, screen.Bounds.Height);
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>Rule-of-thirds lines for Grid, a bracket in each corner for Corners, nothing for None.</summary>
        private static Region GuideRegion(CompositionGuide guide, int w, int h)
        {
            var region = new Region(Rectangle.Empty);
            if (guide == CompositionGuide.Grid)
            {
                for (int i = 1; i <= 2; i++)
                {
                    region.Union(new Rectangle(w * i / 3, 0, 1, h));
                    region.Union(new Rectangle(0, h * i / 3, w, 1));
                }
            }
            else if (guide == CompositionGuide.Corners)
            {
                // An L-shaped bracket in each corner, opening towards the middle.
                int inset = 40, length = Math.Min(w, h) / 10, thickness = 3;
                foreach (var (x, y, right, down) in new[] { (inset, inset, true, true), (w - inset, inset, false, true), (inset, h - inset, true, false), (w - inset, h - inset, false, false) })
                {
                    region.Union(new Rectangle(right ? x : x - length, down ? y : y - thickness, length, thickness));
                    region.Union(new Rectangle(right ? x : x - thickness, down ? y : y - length, thickness, length));
                }
            }
            return region;
        }
    }
}
