/*
 * Applies a fixed sequence of photo adjustments to an image in 16-bit RGBA, driven by the integer
 * settings in EditorState. ApplyAdjustments runs the tone curve first, then ImageSharp's
 * saturation and sharpening, then hand-written per-pixel passes for colour balance, vibrance and
 * vignette. Each of these passes edits pixels in place, and none of the hand-written passes
 * touches alpha.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.ColorSpaces;
using SixLabors.ImageSharp.ColorSpaces.Conversion;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Numerics;

namespace BetterPictureAddon.Editor.Processing
{
    public class EditorState
    {
        public int Saturation { get; set; }
        public int Vibrance { get; set; }
        public int Sharpen { get; set; }
        public int Vignette { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        /// <summary>
        /// Lookup table indexed by 8-bit channel value, so it needs at least 256 entries; null
        /// skips the curve pass.
        /// </summary>
        public byte[]? CurvesLUT { get; set; }
    }

    public class ImageProcessor
    {
        public Image<Rgba64> ApplyAdjustments(Image sourceImage, EditorState state, bool cloneSource = true)
        {
            // With cloneSource false, the source must already be an Image<Rgba64> or the cast
            // throws, and that same image is adjusted in place and returned.
            Image<Rgba64> resultImage = cloneSource ? sourceImage.CloneAs<Rgba64>() : (Image<Rgba64>)sourceImage;

            if (state.CurvesLUT != null) ApplyCurves(resultImage, state.CurvesLUT);

            resultImage.Mutate(ctx =>
            {
                // Saturation -100 gives factor 0 (grey), and 50 gives 1.5.
                if (state.Saturation != 0) ctx.Saturate(1 + (state.Saturation / 100.0f));
                // Sharpen 25 gives a sigma of 0.5; zero and negative values skip sharpening.
                if (state.Sharpen > 0) ctx.GaussianSharpen(state.Sharpen / 50.0f);
            });

            if (state.Red != 0 || state.Green != 0 || state.Blue != 0) ApplyColorBalance(resultImage, state.Red, state.Green, state.Blue);
            if (state.Vibrance > 0) ApplyVibrance(resultImage, state.Vibrance);
            if (state.Vignette > 0) ApplyVignette(resultImage, state.Vignette);

            return resultImage;
        }

        private void ApplyCurves(Image<Rgba64> image, byte[] lut)
        {
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var pixelRow = accessor.GetRowSpan(y);
                    for (int x = 0; x < pixelRow.Length; x++)
                    {
                        ref Rgba64 pixel = ref pixelRow[x];
                        // Dividing by 257 maps 0..65535 onto 0..255 (65535 / 257 = 255), and
                        // multiplying by 257 maps back, so the curve works at 8-bit precision. For
                        // example, 32896 / 257 = 128 indexes lut[128].
                        byte r8 = (byte)(pixel.R / 257); byte g8 = (byte)(pixel.G / 257); byte b8 = (byte)(pixel.B / 257);
                        pixel.R = (ushort)(lut[r8] * 257); pixel.G = (ushort)(lut[g8] * 257); pixel.B = (ushort)(lut[b8] * 257);
                    }
                }
            });
        }

        private void ApplyColorBalance(Image<Rgba64> image, int r, int g, int b)
        {
            // Offsets are given in 8-bit units and scaled to 16 bits: Red 10 adds 2570 to every
            // red channel, clamped to 0..65535.
            int r16 = r * 257; int g16 = g * 257; int b16 = b * 257;
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var pixelRow = accessor.GetRowSpan(y);
                    for (int x = 0; x < pixelRow.Length; x++)
                    {
                        ref Rgba64 pixel = ref pixelRow[x];
                        pixel.R = (ushort)Math.Clamp(pixel.R + r16, 0, 65535);
                        pixel.G = (ushort)Math.Clamp(pixel.G + g16, 0, 65535);
                        pixel.B = (ushort)Math.Clamp(pixel.B + b16, 0, 65535);
                    }
                }
            });
        }

        private void ApplyVibrance(Image<Rgba64> image, int amount)
        {
            float vibrance = amount / 100f;
            var converter = new ColorSpaceConverter();
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var pixelRow = accessor.GetRowSpan(y);
                    for (int x = 0; x < pixelRow.Length; x++)
                    {
                        ref Rgba64 pixel = ref pixelRow[x];
                        var source = new Rgb(pixel.R / 65535f, pixel.G / 65535f, pixel.B / 65535f);
                        var hsl = converter.ToHsl(in source);
                        float s = hsl.S;
                        // Less saturated pixels get a larger boost, and above 0.6 the boost tapers
                        // linearly to zero at full saturation. With Vibrance 50, s = 0.2 gains 0.4
                        // and ends at 0.6, while s = 0.8 gains 0.1 × 0.5 = 0.05.
                        float amt = (1f - Math.Abs(s)) * vibrance;
                        if (s > 0.6f) amt *= 1 - (s - 0.6f) / 0.4f;
                        var hsl2 = new Hsl(hsl.H, Math.Clamp(s + amt, 0f, 1f), hsl.L);
                        var rgb = converter.ToRgb(in hsl2);
                        // The casts truncate toward zero rather than round.
                        pixel.R = (ushort)(rgb.R * 65535); pixel.G = (ushort)(rgb.G * 65535); pixel.B = (ushort)(rgb.B * 65535);
                    }
                }
            });
        }

        private void ApplyVignette(Image<Rgba64> image, int amount)
        {
            // Amount 0..100 maps to an exponent of 1..3, so stronger vignettes also stay flatter
            // near the centre.
            float strength = 1f + (amount / 100f) * 2f;
            Vector2 center = new(image.Width / 2f, image.Height / 2f);
            // The radius is the half-diagonal, so dist runs from 0 at the centre to 1 at the
            // corners.
            float radius = (float)Math.Sqrt(center.X * center.X + center.Y * center.Y);
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var pixelRow = accessor.GetRowSpan(y);
                    for (int x = 0; x < pixelRow.Length; x++)
                    {
                        float dist = Vector2.Distance(center, new(x, y)) / radius;
                        // At Vignette 100 a corner gets factor 0 and a point halfway out gets 1 -
                        // 0.5³ = 0.875. Amounts above 100 can make factor negative, which the
                        // clamp holds at 0.
                        float factor = 1f - (float)Math.Pow(dist, strength) * (amount / 100f);
                        ref Rgba64 pixel = ref pixelRow[x];
                        pixel.R = (ushort)Math.Clamp(pixel.R * factor, 0, 65535);
                        pixel.G = (ushort)Math.Clamp(pixel.G * factor, 0, 65535);
                        pixel.B = (ushort)Math.Clamp(pixel.B * factor, 0, 65535);
                    }
                }
            });
        }
    }
}
