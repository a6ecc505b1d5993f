using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace BetterPictureAddon.HDR
{
    public static class HDRProcessingService
    {
        public static Task<Image<Rgba64>?> ProcessImageToMemoryAsync(Stream png, HDRParameters parameters)
            => throw new NotImplementedException();
    }
}
