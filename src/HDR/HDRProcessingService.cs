using System.Numerics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace BetterPictureAddon.HDR
{
    /// <summary>
    /// Tone-maps a raw HDR PNG (16-bit, linear light) into a 16-bit display image. The tonal steps
    /// work on the luminance and scale the three channels with it, so they keep the hue; mid-grey
    /// is 0.18 in linear light.
    /// </summary>
    public static class HDRProcessingService
    {
        private const double MidGrey = 0.18;

        /// <summary>
        /// A stream that is not an image gives null, so the caller can keep its previous image.
        /// </summary>
        public static Task<Image<Rgba64>?> ProcessImageToMemoryAsync(Stream png, HDRParameters parameters)
            => Task.Run<Image<Rgba64>?>(() =>
            {
                Image<Rgba64> image;
                try { image = Image.Load<Rgba64>(png); }
                catch (ImageFormatException) { return null; }
                image.Mutate(c => c.ProcessPixelRowsAsVector4(row =>
                {
                    for (int x = 0; x < row.Length; x++) row[x] = ToneMapPixel(row[x], parameters);
                }));
                return image;
            });

        private static Vector4 ToneMapPixel(Vector4 pixel, HDRParameters p)
        {
            double r = pixel.X * p.Exposure, g = pixel.Y * p.Exposure, b = pixel.Z * p.Exposure;

            // 6500 K is neutral: a lower temperature adds red and takes blue (warmer), a higher
            // one does the opposite (cooler).
            double warmth = (6500.0 - p.WhiteBalance) / 6500.0;
            r *= 1 + warmth * 0.5;
            b *= 1 - warmth * 0.5;

            double luminance = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            double toned = ToneCurve(luminance, p);
            if (luminance > 0)
            {
                double scale = toned / luminance;
                r *= scale; g *= scale; b *= scale;
            }
            else r = g = b = toned;

            r = toned + (r - toned) * p.Saturation;
            g = toned + (g - toned) * p.Saturation;
            b = toned + (b - toned) * p.Saturation;

            return new Vector4(Encode(r, p.Gamma), Encode(g, p.Gamma), Encode(b, p.Gamma), pixel.W);
        }

        /// <summary>
        /// Maps linear luminance to linear luminance. Every step is the identity at its neutral
        /// value.
        /// </summary>
        private static double ToneCurve(double y, HDRParameters p)
        {
            y = MidGrey * Math.Pow(y / MidGrey, p.Contrast);

            if (y < MidGrey)
            {
                // The lift fades out toward mid-grey; shadow contrast spreads the shadows away
                // from mid-grey (above 1) or draws them toward it (below 1).
                double depth = 1 - y / MidGrey;
                y = Math.Max(0, y + p.ShadowLift * MidGrey * depth * depth);
                y = MidGrey * Math.Pow(y / MidGrey, p.ShadowContrast);
            }

            if (y > 0)
            {
                // Contrast in stops around mid-grey, weighted by a bell about 1.5 stops wide, so
                // deep shadows and bright highlights are barely touched.
                double stops = Math.Log(y / MidGrey, 2);
                double weight = Math.Exp(-stops * stops / 4.5);
                y = MidGrey * Math.Pow(2, stops * (1 + (p.MidtoneContrast - 1) * weight));
            }

            if (y > MidGrey)
            {
                // Recovery darkens the highlights by up to half, fading in from mid-grey to white.
                double t = Math.Min(1, (y - MidGrey) / (1 - MidGrey));
                y *= 1 - p.HighlightRecovery * 0.5 * t * t * (3 - 2 * t);
                y = MidGrey * Math.Pow(y / MidGrey, p.HighlightContrast);
            }

            // Above the knee the light rolls off toward 1 (full compression) with slope 1 at the
            // knee; the smoothing moves the knee below the threshold, widening it.
            double knee = p.HighlightThreshold * (1 - 0.5 * p.HighlightSmoothing);
            if (y > knee && knee < 1)
            {
                double over = y - knee;
                y = knee + over / (1 + p.HighlightCompression * over / (1 - knee));
            }
            return y;
        }

        private static float Encode(double linear, float gamma) => (float)Math.Pow(Math.Min(1, Math.Max(0, linear)), 1 / gamma);
    }
}
