using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    public static class HoloUI
    {
        /// <summary>
        /// Gives the form the host's background, text colour and font, and its text boxes the
        /// field colours (Theme, synced by the add-on's Initialize). Controls added later keep
        /// their own colours.
        /// </summary>
        public static void ApplyTheme(Form form, IAddonHost host)
        {
            form.BackColor = host.Theme_Background_Opaque;
            form.ForeColor = Theme.Text;
            form.Font = host.Theme_TextFont;
            ApplyFieldColors(form.Controls);
        }

        private static void ApplyFieldColors(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                if (control is TextBoxBase)
                {
                    control.BackColor = Theme.Field;
                    control.ForeColor = Theme.HeaderText;
                }
                ApplyFieldColors(control.Controls);
            }
        }

        /// <summary>
        /// Draws an L-shaped bracket of the given arm length into each corner of rect, shrunk by
        /// inset on every side.
        /// </summary>
        public static void DrawCornerBrackets(Graphics g, Rectangle rect, Color color, int length, int thickness, int inset)
        {
            var r = Rectangle.Inflate(rect, -inset, -inset);
            using var pen = new Pen(color, thickness);
            int left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
            g.DrawLines(pen, new[] { new Point(left, top + length), new Point(left, top), new Point(left + length, top) });
            g.DrawLines(pen, new[] { new Point(right - length, top), new Point(right, top), new Point(right, top + length) });
            g.DrawLines(pen, new[] { new Point(left, bottom - length), new Point(left, bottom), new Point(left + length, bottom) });
            g.DrawLines(pen, new[] { new Point(right - length, bottom), new Point(right, bottom), new Point(right, bottom - length) });
        }

        /// <summary>
        /// Lays out a small themed modal dialog: body above a right-aligned row of buttons, each
        /// closing the dialog with its result. The first button is the Enter button, the last the
        /// Escape button.
        /// </summary>
        internal static void BuildDialog(Form form, IAddonHost host, string title, Control body, params (string text, DialogResult result)[] buttons)
        {
            int Scale(int value) => (int)(value * host.DpiScale);
            form.Text = title;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MinimizeBox = form.MaximizeBox = false;
            form.ShowInTaskbar = false;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            form.Padding = new Padding(Scale(12));

            var buttonRow = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, Scale(8), 0, 0) };
            foreach (var (text, result) in Enumerable.Reverse(buttons))
            {
                var button = new HoloButton { Text = text, DialogResult = result, AutoSize = true, MinimumSize = new Size(Scale(90), Scale(30)), Margin = new Padding(Scale(4)) };
                buttonRow.Controls.Add(button);
                if (form.CancelButton == null) form.CancelButton = button;
                form.AcceptButton = button;
            }
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1 };
            layout.Controls.Add(body);
            layout.Controls.Add(buttonRow);
            form.Controls.Add(layout);
            ApplyTheme(form, host);
        }
    }
}
