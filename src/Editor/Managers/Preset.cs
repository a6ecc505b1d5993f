/*
 * Holds one named editing preset as plain data: integer adjustments keyed by name plus optional
 * curve points.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace BetterPictureAddon.Editor.Managers
{
    public class Preset
    {
        public string Name { get; set; } = "";
        public string Tooltip { get; set; } = "";
        public bool IsUserPreset { get; set; } = false;
        public Dictionary<string, int> Adjustments { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// Null when the preset carries no curve.
        /// </summary>
        public List<PointF>? CurvePoints { get; set; }
    }
}
