using System.Drawing;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// A flat button in the theme colours. Active fills it with a dim accent; AccentOverride
    /// replaces the theme accent for its border and fill.
    /// </summary>
    public class HoloButton : Button
    {
        private bool _active;
        private Color? _accentOverride;

        public bool Active
        {
            get => _active;
            set { _active = value; ApplyColors(); }
        }

        public Color? AccentOverride
        {
            get => _accentOverride;
            set { _accentOverride = value; ApplyColors(); }
        }

        public HoloButton()
        {
            FlatStyle = FlatStyle.Flat;
            ApplyColors();
        }

        private void ApplyColors()
        {
            var accent = _accentOverride ?? Theme.Accent;
            BackColor = _active ? Theme.Blend(Theme.Field, accent, 0.35f) : Theme.Field;
            ForeColor = _active ? Theme.HeaderText : Theme.Text;
            FlatAppearance.BorderColor = accent;
            FlatAppearance.BorderSize = _active ? 2 : 1;
            FlatAppearance.MouseOverBackColor = Theme.Blend(Theme.Field, accent, 0.2f);
        }
    }
}
