using BetterPictureAddon.HDR;
using SCOverlay.API;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BetterPictureAddon.Rendering
{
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

        public Task<CaptureResult?> TakeScreenshotAsync(CaptureMode mode, HDRParameters parameters, Screen screen)
            => throw new NotImplementedException();
    }
}
