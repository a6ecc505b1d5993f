using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// A titled section: clicking the header shows or hides Content. The arrow in the header shows
    /// the state (▾ open, ▸ collapsed).
    /// </summary>
    public class CollapsiblePanel : Panel
    {
        private readonly Label _header;
        private readonly string _title;

        public Panel Content { get; } = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };

        public CollapsiblePanel(IAddonHost host, string title, bool collapsed)
        {
            _title = title;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _header = new Label
            {
                Dock = DockStyle.Top,
                Height = (int)(28 * host.DpiScale),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(host.Theme_TextFont, FontStyle.Bold),
                ForeColor = Theme.Accent,
                BackColor = Theme.Field,
                Cursor = Cursors.Hand
            };
            _header.Click += (s, e) => SetCollapsed(Content.Visible);
            Content.Padding = new Padding((int)(4 * host.DpiScale));
            // The control added last docks first, so the header sits above the content.
            Controls.Add(Content);
            Controls.Add(_header);
            SetCollapsed(collapsed);
        }

        private void SetCollapsed(bool collapsed)
        {
            Content.Visible = !collapsed;
            _header.Text = (collapsed ? "▸ " : "▾ ") + _title;
        }
    }
}
