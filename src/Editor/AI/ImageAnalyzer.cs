/*
 * Derives suggested edit settings from an image's brightness and edge strength. AnalyzeImage makes
 * one 8-bit grayscale copy and counts its values into a 256-bin histogram. The histogram feeds
 * CalculateAverageLuminance, and the same copy feeds CalculateSharpnessInternal. Those two
 * measures set a tone curve, a sharpen level and fixed colour adjustments, returned with the raw
 * measures in an AnalysisResult.
 */
using System.Drawing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using PointF = System.Drawing.PointF;

namespace BetterPictureAddon.Editor.AI;

public class AnalysisResult
{
    public Dictionary<string, int> Adjustments { get; set; } = new();
    public List<PointF> CurvePoints { get; set; }
    /// <summary>
    /// Mean grayscale value scaled to 0..1.
    /// </summary>
    public float AverageLuminance { get; set; }
    /// <summary>
    /// Mean absolute Laplacian over interior pixels; 0 when the image is under 3 pixels in either
    /// dimension.
    /// </summary>
    public double SharpnessValue { get; set; }
}

public class ImageAnalyzer
{
    public AnalysisResult AnalyzeImage(Image<Rgba64> image)
    {
        long[] histogram = new long[256];
        long pixelCount = (long)image.Width * image.Height;

        // L8 values run 0..255, so each one indexes the histogram directly; the copy is disposed
        // when the method returns.
        using var grayscaleImage = image.CloneAs<L8>();
        grayscaleImage.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                var pixelRow = accessor.GetRowSpan(y);
                for (int x = 0; x < pixelRow.Length; x++)
                {
                    ref L8 pixel = ref pixelRow[x];
                    histogram[pixel.PackedValue]++;
                }
            }
        });

        float avgLuminance = CalculateAverageLuminance(histogram, pixelCount);
        double sharpness = CalculateSharpnessInternal(grayscaleImage);

        Dictionary<string, int> adjustments = new()
        {
            { "Saturation", 0 }, { "Vibrance", 0 }, { "Sharpen", 0 },
            { "Red", 0 }, { "Green", 0 }, { "Blue", 0 }
        };

        // Positive when the image is darker than 0.45; e.g. an average of 0.25 gives diff 0.2 and
        // contrastAmount 0.02 + 0.02 = 0.04, with the 0.08 cap reached at |diff| 0.6.
        float diff = 0.45f - avgLuminance;
        float contrastAmount = Math.Clamp(0.02f + Math.Abs(diff) * 0.1f, 0.02f, 0.08f);
        // With contrastAmount 0.04 the points are (0,1), (0.25,0.79), (0.75,0.21) and (1,0).
        var curvePoints = new List<PointF>
        {
            new PointF(0, 1), new PointF(0.25f, 1 - (0.25f - contrastAmount)),
            new PointF(0.75f, 0.25f - contrastAmount), new PointF(1, 0)
        };
        // The midpoint is appended after (1,0), so the list is not in x order; for diff 0.2 it is
        // (0.5, 0.44).
        if (Math.Abs(diff) > 0.05) curvePoints.Add(new PointF(0.5f, 0.5f - diff * 0.3f));
        
        if (sharpness > 15) adjustments["Sharpen"] = 8;
        else adjustments["Sharpen"] = 4;

        adjustments["Vibrance"] = 5;
        // Applies only to images averaging below 0.4 luminance.
        if (avgLuminance < 0.4) adjustments["Blue"] = -3;

        return new AnalysisResult
        {
            Adjustments = adjustments,
            CurvePoints = curvePoints,
            AverageLuminance = avgLuminance,
            SharpnessValue = sharpness
        };
    }

    /// <summary>
    /// Weights each bin count by its grey level and divides by pixel count and 255; half the pixels
    /// at 0 and half at 255 gives 0.5. An empty image returns 0.
    /// </summary>
    private float CalculateAverageLuminance(long[] histogram, long pixelCount)
    {
        if (pixelCount == 0) return 0;
        
        long totalLuminanceSum = 0;
        for (int i = 0; i < histogram.Length; i++)
        {
            // Kept in long because the sum can reach 255 × pixelCount.
            totalLuminanceSum += histogram[i] * i;
        }
        return (float)totalLuminanceSum / pixelCount / 255.0f;
    }
    
    /// <summary>
    /// Applies a 4-neighbour Laplacian to every pixel except the one-pixel border; a flat area
    /// scores 0, a lone 255 pixel among zeros scores 1020.
    /// </summary>
    private double CalculateSharpnessInternal(Image<L8> grayscaleImage)
    {
        long sumOfMagnitudes = 0;
        long pixelProcessed = 0;

        grayscaleImage.ProcessPixelRows(accessor =>
        {
            for (int y = 1; y < accessor.Height - 1; y++)
            {
                var upRow = accessor.GetRowSpan(y - 1);
                var currentRow = accessor.GetRowSpan(y);
                var downRow = accessor.GetRowSpan(y + 1);

                for (int x = 1; x < accessor.Width - 1; x++)
                {
                    long laplacianValue = 
                                 (long)currentRow[x].PackedValue * 4
                                 - (upRow[x].PackedValue
                                   + currentRow[x - 1].PackedValue
                                   + currentRow[x + 1].PackedValue
                                   + downRow[x].PackedValue
                                 );
                    sumOfMagnitudes += Math.Abs(laplacianValue);
                    pixelProcessed++;
                }
            }
        });

        if (pixelProcessed == 0)
            return 0;

        return (double)sumOfMagnitudes / pixelProcessed;
    }
}
