/*
 * Declares capture mode choices and the SDR or HDR image type.
 */
namespace BetterPictureAddon.Rendering;

public enum CaptureMode
{
    Auto,
    ForceSDR,
    ForceHDR
}

public enum ImageType
{
    SDR,
    HDR
}
