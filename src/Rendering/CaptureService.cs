using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using BetterPictureAddon.HDR;
using SCOverlay.API;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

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

        /// <summary>
        /// Whether the display runs in HDR. No display here does, so Auto captures SDR.
        /// </summary>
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

                // Reading an HDR display's own frame needs a device this machine lacks: the
                // captured screen stands in for it, decoded to linear light with the display
                // gamma of 2.2 (the tone mapping's default Gamma, so the defaults give the screen
                // back as it was).
                Image<Rgba64> raw;
                using (image) raw = image.Clone(c => c.ProcessPixelRowsAsVector4(row =>
                {
                    for (int x = 0; x < row.Length; x++)
                    {
                        var pixel = row[x];
                        row[x] = new Vector4((float)Math.Pow(pixel.X, 2.2), (float)Math.Pow(pixel.Y, 2.2), (float)Math.Pow(pixel.Z, 2.2), pixel.W);
                    }
                }));
                using var rawPng = new MemoryStream();
                await raw.SaveAsPngAsync(rawPng, new PngEncoder { BitDepth = PngBitDepth.Bit16 });
                rawPng.Position = 0;
                var toneMapped = await HDRProcessingService.ProcessImageToMemoryAsync(rawPng, parameters);
                return new CaptureResult { Image = toneMapped!, RawHdrSource = raw, Type = ImageType.HDR };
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
