using System.Drawing;

namespace BetterPictureAddon.PhotoMode
{
    public class CompositionGridForm : Form
    {
        public CompositionGridForm(CompositionGuide guide, Color color, Screen screen) { }
    }
}
