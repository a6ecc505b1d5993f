using System.Drawing;
using System.Drawing.Imaging;
using BetterPictureAddon.HDR;
using SCOverlay.API;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BetterPictureAddon.Rendering
{
    /// <summary>
    /// One capture: Image is the 16-bit picture to save; for HDR, RawHdrSource holds the linear
    /// light it was tone-mapped from.
    /// </summary>
    public class CaptureResult
    {
        public Image<Rgba64> Image { get; set; } = null!;
        public Image<Rgba64>? RawHdrSource { get; set; }
        public ImageType Type { get; set; }
    }

    public class CaptureService
    {
        private readonly IAddonHost _host;

        public CaptureService(IAddonHost host) => _host = host;

        public bool IsHdrSystemAvailable() => false;

        /// <summary>
        /// Captures the bounds of the given monitor. A failed capture is logged and gives null.
        /// </summary>
        public async Task<CaptureResult?> TakeScreenshotAsync(CaptureMode mode, HDRParameters parameters, Screen screen)
        {
            try
            {
                var type = mode == CaptureMode.ForceHDR || (mode == CaptureMode.Auto && IsHdrSystemAvailable()) ? ImageType.HDR : ImageType.SDR;
                var image = CaptureScreen(screen.Bounds);
                if (type == ImageType.SDR) return new CaptureResult { Image = image, Type = ImageType.SDR };
                throw new NotImplementedException("HDR capture");
            }
            catch (Exception ex)
            {
                _host.LogError("[BetterPicture] Screen capture failed.", ex);
                return null;
            }
        }

        private static Image<Rgba64> CaptureScreen(System.Drawing.Rectangle bounds)
        {
            using var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            return SixLabors.ImageSharp.Image.Load<Rgba64>(stream);
        }
    }
}
