/*
 * Passes a message straight to the host overlay window's notification display.
 */
using SCOverlay.API;

namespace BetterPictureAddon.Shared.UI
{
    public static class NotificationManager
    {
        public static void ShowMessage(IAddonHost host, string message) => host.Window.ShowNotification(message);
    }
}
