using SCOverlay.API;

namespace BetterPictureAddon.UI
{
    public class ScreenshotFeedbackForm : Form
    {
        public ScreenshotFeedbackForm(IAddonHost host, string logoPath) { }
    }
}
