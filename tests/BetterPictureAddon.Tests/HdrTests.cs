/*
 * Checks HDRProcessingService's tone mapping on a tiny made-up image, and the save path of the HDR
 * settings dialog. ToneMap builds a one-row 16-bit PNG of five linear greys plus an orange patch,
 * runs it through ProcessImageToMemoryAsync and returns each pixel as a vector, or null when the
 * service returns none. The parameter theory compares each setting with the defaults and writes
 * the result as a string of signs for each grey, then warmth and saturation. The dialog test opens
 * HDR Settings from the menu, types an exposure and saves, then checks the add-on's parameters and
 * its JSON file.
 */
using System.Numerics;
using System.Text.Json;
using BetterPictureAddon.HDR;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using HdrSettingsForm = global::BetterPictureAddon.Editor.UI.HdrSettingsForm;

namespace BetterPictureAddon.Tests
{
    public class HdrTests
    {
        /// <summary>Linear greys from deep shadow to near white, then one orange patch.</summary>
        private static readonly float[] Greys = { 0.02f, 0.12f, 0.25f, 0.75f, 0.95f };

        /// <summary>
        /// When input is given it replaces the built PNG, so a test can feed bytes that are not an
        /// image.
        /// </summary>
        private static Vector4[] ToneMap(HDRParameters parameters, Stream input = null)
        {
            using var raw = new Image<Rgba64>(Greys.Length + 1, 1);
            // Rgba64 scales the 0–1 components to 16 bits, so each grey keeps its precision.
            for (int i = 0; i < Greys.Length; i++) raw[i, 0] = new Rgba64(new Vector4(Greys[i], Greys[i], Greys[i], 1));
            // The patch has R > G > B, so changes in its saturation can be measured.
            raw[Greys.Length, 0] = new Rgba64(new Vector4(0.4f, 0.2f, 0.1f, 1));
            using var png = new MemoryStream();
            // 16-bit encoding, so the linear values reach the service nearly intact.
            raw.SaveAsPng(png, new PngEncoder { BitDepth = PngBitDepth.Bit16 });
            // Rewound so the service reads from the start.
            png.Position = 0;
            // .Result blocks the test until the async processing finishes.
            using var result = HDRProcessingService.ProcessImageToMemoryAsync(input ?? png, parameters).Result;
            // A null result passes through as null, which the non-image case expects.
            return result == null ? null : Enumerable.Range(0, raw.Width).Select(x => result[x, 0].ToVector4()).ToArray();
        }

        [Fact]
        public void SavingTheDialogFromTheMenuReachesTheAddon()
        {
            using var session = new HostSession();
            // 1 then 3 leads to Settings; 2 there is HDR Settings.
            session.Host.Execute("1");
            session.Host.Execute("3");
            session.Host.Post("2");
            var dialog = session.WaitForForm<HdrSettingsForm>();
            session.Host.Invoke(() =>
            {
                // The exposure field is found by its group box caption, searched through all
                // nested controls.
                var exposure = Descendants(dialog).OfType<GroupBox>().First(g => g.Text == "Exposure");
                Descendants(exposure).OfType<TextBox>().Single().Text = "1.5";
                // The save button is matched by the start of its caption.
                Descendants(dialog).OfType<Button>().First(b => b.Text.StartsWith("Speichern")).PerformClick();
            });
            // Polled, since the saved value may reach the add-on after the click returns.
            HostSession.WaitFor(() => session.Addon.GlobalHdrParameters.Exposure == 1.5f, "the saved exposure in the add-on");
            var saved = File.ReadAllText(Path.Combine(session.Addon.AddonDataPath, "global_hdr_settings.json"));
            Assert.Equal(1.5f, JsonSerializer.Deserialize<HDRParameters>(saved).Exposure);
        }

        private static IEnumerable<Control> Descendants(Control control)
            => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        [Fact]
        public void DefaultsOnlyEncodeWithOneOverGammaAndANonImageGivesNull()
        {
            var result = ToneMap(new HDRParameters());
            for (int i = 0; i < Greys.Length; i++)
                Assert.Equal(Math.Pow(Greys[i], 1 / 2.2), result[i].Y, 3);
            Assert.Equal(Math.Pow(0.4, 1 / 2.2), result[Greys.Length].X, 3);
            Assert.Equal(Math.Pow(0.1, 1 / 2.2), result[Greys.Length].Z, 3);

            // Five bytes that are not an image give a null result.
            Assert.Null(ToneMap(new HDRParameters(), new MemoryStream(new byte[] { 1, 2, 3, 4, 5 })));
        }

        /// <summary>
        /// Against the defaults: the change of each grey (darker, same, brighter), then '|', the
        /// change in warmth (red minus blue) of the 0.25 grey and in saturation of the orange patch.
        /// </summary>
        [Theory]
        [InlineData("Exposure=2", "+++++|00")]
        [InlineData("WhiteBalance=3000", "00000|++")]
        [InlineData("WhiteBalance=10000", "00000|--")]
        [InlineData("Contrast=1.5", "--+++|00")]
        [InlineData("ShadowLift=0.3", "++000|00")]
        [InlineData("ShadowContrast=1.4", "--000|00")]
        [InlineData("MidtoneContrast=1.4", "--+++|00")]
        [InlineData("HighlightRecovery=1", "00---|00")]
        [InlineData("HighlightContrast=1.4", "00+++|00")]
        [InlineData("HighlightCompression=1", "000--|00")]
        [InlineData("HighlightCompression=1 HighlightSmoothing=0", "0000-|00")]
        [InlineData("Saturation=0", "00000|0-")]
        [InlineData("Gamma=1", "-----|0+")]
        public void EachParameterMovesThePixelsItsWay(string settings, string expected)
        {
            var parameters = new HDRParameters();
            // Each name=value pair sets the property of that name through reflection; the
            // invariant culture keeps the decimal point a point.
            foreach (var setting in settings.Split(' '))
                typeof(HDRParameters).GetProperty(setting.Split('=')[0]).SetValue(parameters, float.Parse(setting.Split('=')[1], System.Globalization.CultureInfo.InvariantCulture));
            var before = ToneMap(new HDRParameters());
            var after = ToneMap(parameters);

            // Any change within the tolerance counts as 0.
            static char Sign(double change, double tolerance) => change > tolerance ? '+' : change < -tolerance ? '-' : '0';
            // One minus min/max is 0 for a grey and grows for purer colours; the raw patch 0.4,
            // 0.2, 0.1 gives 0.75.
            static double Saturation(Vector4 c) => 1 - Math.Min(c.X, Math.Min(c.Y, c.Z)) / Math.Max(c.X, Math.Max(c.Y, c.Z));
            // Index 2 is the 0.25 grey, whose red minus blue measures warmth; the saturation
            // tolerance of 0.005 is looser than the 0.001 used for the greys.
            var actual = string.Concat(Greys.Select((_, i) => Sign(after[i].Y - before[i].Y, 0.001)))
                + "|" + Sign((after[2].X - after[2].Z) - (before[2].X - before[2].Z), 0.001)
                + Sign(Saturation(after[Greys.Length]) - Saturation(before[Greys.Length]), 0.005);
            Assert.Equal(expected, actual);
        }
    }
}
