/*
 * Holds one snapshot of editor settings (named slider values, curve points and HDR parameters),
 * and IsEqualTo compares two snapshots field by field, returning false for null.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using BetterPictureAddon.HDR;

namespace BetterPictureAddon
{
    public class EditorHistoryState
    {
        public Dictionary<string, int> SliderValues { get; set; } = new Dictionary<string, int>();
        public List<PointF> CurvePoints { get; set; } = new List<PointF>();
        public HDRParameters HdrParameters { get; set; }

        public bool IsEqualTo(EditorHistoryState other)
        {
            if (other == null) return false;

            // Equal counts plus every key matching means order is ignored: {a:1,b:2} equals
            // {b:2,a:1}.
            bool slidersEqual = SliderValues.Count == other.SliderValues.Count &&
                                SliderValues.All(kvp => other.SliderValues.TryGetValue(kvp.Key, out int value) && value == kvp.Value);

            // Order matters here, and PointF values must match exactly.
            bool curvesEqual = CurvePoints.SequenceEqual(other.CurvePoints);

            // HDR settings are compared by their serialized JSON; one side null means unequal.
            bool hdrEqual = (HdrParameters == null && other.HdrParameters == null) ||
                            (HdrParameters != null && other.HdrParameters != null &&
                             JsonSerializer.Serialize(HdrParameters) == JsonSerializer.Serialize(other.HdrParameters));

            return slidersEqual && curvesEqual && hdrEqual;
        }
    }
}
