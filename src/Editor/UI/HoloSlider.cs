namespace BetterPictureAddon.Editor.UI
{
    /// <summary>A TrackBar in the theme's field colour.</summary>
    public class HoloSlider : TrackBar
    {
        public HoloSlider()
        {
            BackColor = Theme.Field;
        }
    }
}
