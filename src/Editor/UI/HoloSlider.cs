namespace BetterPictureAddon.Editor.UI
{
    public class HoloSlider : TrackBar { }
}
