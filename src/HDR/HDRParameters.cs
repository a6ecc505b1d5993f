/*
 * Holds the thirteen float settings that the tone mapper reads, each with a default value.
 */
namespace BetterPictureAddon.HDR
{
    public class HDRParameters
    {
        public float Exposure { get; set; } = 1f;
        public float Contrast { get; set; } = 1f;
        public float Gamma { get; set; } = 2.2f;
        public float Saturation { get; set; } = 1f;
        public float WhiteBalance { get; set; } = 6500f;
        public float ShadowLift { get; set; }
        public float ShadowContrast { get; set; } = 1f;
        public float MidtoneContrast { get; set; } = 1f;
        public float HighlightRecovery { get; set; }
        public float HighlightContrast { get; set; } = 1f;
        public float HighlightCompression { get; set; }
        public float HighlightThreshold { get; set; } = 0.8f;
        public float HighlightSmoothing { get; set; } = 0.5f;

        public HDRParameters() { }

        public HDRParameters(HDRParameters other)
        {
            // Copies every public property by reflection, so a property added later is copied
            // without changing this constructor; since all are floats, the copy shares nothing
            // with other.
            foreach (var property in typeof(HDRParameters).GetProperties()) property.SetValue(this, property.GetValue(other));
        }
    }
}
