using System.Drawing;
using SCOverlay.API;

namespace BetterPictureAddon.Editor.UI
{
    /// <summary>
    /// Asks what happens to the original file: Yes moves it to the processed folder, No deletes
    /// it, Cancel (also the Escape key and the window's close box) keeps it.
    /// </summary>
    public class SaveActionDialog : Form
    {
        public SaveActionDialog(IAddonHost host)
        {
            var text = new Label { Text = host.T("bp.editor.save_dialog.text"), AutoSize = true, MaximumSize = new Size((int)(420 * host.DpiScale), 0) };
            HoloUI.BuildDialog(this, host, host.T("bp.editor.save_dialog.title"), text,
                (host.T("bp.editor.save_dialog.move"), DialogResult.Yes),
                (host.T("bp.editor.save_dialog.delete"), DialogResult.No),
                (host.T("bp.editor.save_dialog.keep"), DialogResult.Cancel));
        }
    }
}
