namespace BetterPictureAddon.Editor.UI
{
    public class HistogramControl : Control
    {
        public void UpdateHistogram(long[] r, long[] g, long[] b) { }
    }
}
