using System.Drawing;
using BetterPictureAddon.Editor.UI;
using SCOverlay.API;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;

namespace BetterPictureAddon.UI
{
    /// <summary>
    /// Lists the png and jpg images of the Originals and HDR Raw folders as thumbnails, newest
    /// first, the HDR raw ones marked. Choosing one sets SelectedImagePath and closes with OK.
    /// </summary>
    public class GalleryForm : Form
    {
        private const int WarningThreshold = 100;
        private static readonly Size ThumbnailSize = new(160, 90);

        private readonly IAddonHost _host;
        private readonly ListView _listView;
        private readonly ImageList _thumbnails = new() { ImageSize = ThumbnailSize, ColorDepth = ColorDepth.Depth32Bit };

        public string? SelectedImagePath { get; private set; }

        public GalleryForm(IAddonHost host, string originalsPath, string hdrRawPath)
        {
            _host = host;
            Text = host.T("bp.menu.gallery");
            Size = new Size(960, 680);
            StartPosition = FormStartPosition.CenterScreen;
            HoloUI.ApplyTheme(this, host);

            _listView = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.LargeIcon,
                LargeImageList = _thumbnails,
                MultiSelect = false,
                BackColor = BackColor,
                ForeColor = ForeColor
            };
            _listView.ItemActivate += (s, e) => ChooseSelected();

            var files = ListImages(originalsPath, false).Concat(ListImages(hdrRawPath, true))
                .OrderByDescending(f => File.GetLastWriteTime(f.path)).ToList();
            foreach (var (path, isHdrRaw) in files)
            {
                var item = new ListViewItem(isHdrRaw ? "[HDR RAW] " + Path.GetFileName(path) : Path.GetFileName(path)) { Tag = path };
                if (isHdrRaw) item.ForeColor = Color.DeepSkyBlue;
                var thumbnail = LoadThumbnail(path);
                if (thumbnail != null)
                {
                    _thumbnails.Images.Add(thumbnail);
                    item.ImageIndex = _thumbnails.Images.Count - 1;
                }
                _listView.Items.Add(item);
            }

            var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
            var openButton = new Button { Text = host.T("bp.settings.button.open_text"), AutoSize = true };
            var cancelButton = new Button { Text = host.T("bp.settings.button.cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            openButton.Click += (s, e) => ChooseSelected();
            buttonPanel.Controls.Add(cancelButton);
            buttonPanel.Controls.Add(openButton);
            CancelButton = cancelButton;

            Controls.Add(_listView);
            if (files.Count > WarningThreshold)
                Controls.Add(new Label { Text = host.T("bp.gallery.performance_warning"), Dock = DockStyle.Top, AutoSize = true, ForeColor = Color.Orange, Padding = new Padding(8) });
            Controls.Add(buttonPanel);
        }

        /// <summary>The png and jpg files directly in the folder; a missing folder gives none.</summary>
        private static IEnumerable<(string path, bool isHdrRaw)> ListImages(string folder, bool isHdrRaw)
        {
            if (!Directory.Exists(folder)) return Enumerable.Empty<(string, bool)>();
            return Directory.GetFiles(folder)
                .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".png" or ".jpg")
                .Select(f => (f, isHdrRaw));
        }

        /// <summary>
        /// Loads through ImageSharp, which reads the 16-bit captures, and pads the picture to the
        /// thumbnail size so the image list does not stretch it. An unreadable file is logged and
        /// listed without a picture.
        /// </summary>
        private Bitmap? LoadThumbnail(string path)
        {
            try
            {
                using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
                image.Mutate(x => x.Resize(new ResizeOptions { Size = new SixLabors.ImageSharp.Size(ThumbnailSize.Width, ThumbnailSize.Height), Mode = ResizeMode.Pad }));
                // The stream stays open: GDI+ may read a bitmap's stream for as long as it lives.
                var stream = new MemoryStream();
                image.SaveAsBmp(stream);
                stream.Position = 0;
                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                _host.LogError($"[BetterPicture] Gallery could not load {path}", ex);
                return null;
            }
        }

        private void ChooseSelected()
        {
            if (_listView.SelectedItems.Count == 0) return;
            SelectedImagePath = (string)_listView.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _thumbnails.Dispose();
            base.Dispose(disposing);
        }
    }
}
