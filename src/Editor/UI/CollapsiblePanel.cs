using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public class CollapsiblePanel : Panel
    {
        public Panel Content { get; } = new Panel { Dock = DockStyle.Fill };

        public CollapsiblePanel(IAddonHost host, string title, bool collapsed)
        {
            Controls.Add(Content);
        }
    }
}
