/*
 * Tests the editor window and its parts: opening it on a photo, what closing it does with the
 * original, the curve LUT, auto-adjust, the HDR tonemapping panel and watermark drawing. The
 * window tests reach private add-on and editor methods by reflection, run them on the host's UI
 * thread through Invoke, then wait for forms or results. The unit tests build a control or manager
 * directly with the session's host. AllControls flattens a control tree so tests can find controls
 * by type or text.
 */
using System.Drawing;
using System.Reflection;
using BetterPictureAddon.Editor.Managers;
using BetterPictureAddon.Editor.UI;
using BetterPictureAddon.HDR;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using PointF = System.Drawing.PointF;

namespace BetterPictureAddon.Tests
{
    public class EditorControlsTests
    {
        /// <summary>
        /// Walks the tree depth first, each control before its descendants, so ElementAt on the
        /// result follows nesting order.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        /// <summary>Opens the editor on a new photo in Originals, as clicking its thumbnail does.</summary>
        private static EditorForm OpenEditor(HostSession session, string photo)
        {
            HostSession.SavePng(photo, new Rgba32(40, 128, 230));
            // GetMethod returns null if the private method is renamed, so the Invoke below then
            // fails with a NullReferenceException.
            var open = typeof(global::BetterPictureAddon.BetterPictureAddon).GetMethod("OpenEditorWithImage", BindingFlags.NonPublic | BindingFlags.Instance);
            session.Host.Invoke(() => open.Invoke(session.Addon, new object[] { photo }));
            return session.WaitForForm<EditorForm>();
        }

        [Fact]
        public void EditorOpensOnAnImageWithItsControls()
        {
            using var session = new HostSession();
            var editor = OpenEditor(session, Path.Combine(session.Root, "Originals", "shot.png"));
            List<Control> controls = null;
            // Control trees are read on the UI thread that owns them.
            session.Host.Invoke(() => controls = AllControls(editor).ToList());
            Assert.Single(controls.OfType<HoloTitleBar>());
            Assert.Single(controls.OfType<HistogramControl>());
            // Ten collapsible sections; adding or removing one in the editor changes this count.
            Assert.Equal(10, controls.OfType<CollapsiblePanel>().Count());
            Assert.Equal(Enumerable.Range(0, 256).Select(i => (byte)i), controls.OfType<CurvesControl>().Single().GetLUT());

            session.Host.Invoke(editor.Close);
        }

        [Theory]
        [InlineData("Move to 'processed'", true, false)]
        [InlineData("Delete", false, false)]
        [InlineData("Keep", false, true)]
        public void ClosingTheEditorDoesWithTheOriginalWhatTheChosenButtonSays(string button, bool moved, bool kept)
        {
            using var session = new HostSession();
            var photo = Path.Combine(session.Root, "Originals", "shot.png");
            var editor = OpenEditor(session, photo);
            // Post, not Execute, so the test is not held while the save dialog this close message
            // opens stays open.
            session.Host.Post("page {\"action\":\"close\"}");
            var dialog = session.WaitForForm<SaveActionDialog>();
            // Single fails unless exactly one button carries the row's text.
            session.Host.Invoke(() => AllControls(dialog).OfType<Button>().Single(b => b.Text == button).PerformClick());
            HostSession.WaitFor(() => editor.IsDisposed, "the editor to close");
            // Move leaves only the copy in processed, Delete leaves neither file, and Keep leaves
            // the original in place.
            Assert.Equal(moved, File.Exists(Path.Combine(session.Root, "Originals", "processed", "shot.png")));
            Assert.Equal(kept, File.Exists(photo));
        }

        [Fact]
        public void CurveLutIsTheIdentityByDefaultAndARaisedMidpointBrightens()
        {
            using var session = new HostSession();
            var curve = new CurvesControl(session.Host);
            var identity = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            Assert.Equal(identity, curve.GetLUT());

            // Points in any order, as the auto-adjust analysis appends its midpoint last. The
            // midpoint at 35 % of the height from the top gives output 65 % of 255 there.
            float w = curve.Width - 1, h = curve.Height - 1;
            curve.SetPoints(new List<PointF> { new(0, h), new(w, 0), new(w / 2, h * 0.35f) });
            var lut = curve.GetLUT();
            Assert.Equal(0, lut[0]);
            Assert.Equal(255, lut[255]);
            // 65 % of 255 is 165.75, so the midpoint entry lands in 165–167.
            Assert.InRange(lut[128], 165, 167);
            // The curve lies on or above the identity and never falls between neighbouring
            // entries.
            Assert.All(Enumerable.Range(1, 254), i => Assert.True(lut[i] >= i && lut[i] >= lut[i - 1]));

            curve.ResetCurve();
            Assert.Equal(identity, curve.GetLUT());
        }

        [Fact]
        public void AutoAdjustGivesACurveThatDarkensShadowsAndBrightensHighlights()
        {
            using var session = new HostSession();
            var editor = OpenEditor(session, Path.Combine(session.Root, "Originals", "shot.png"));
            // The page has no Auto-Adjust button; the editor's own handler runs it.
            CurvesControl curve = null;
            var autoAdjust = typeof(EditorForm).GetMethod("AutoAdjust_Click", BindingFlags.NonPublic | BindingFlags.Instance);
            session.Host.Invoke(() =>
            {
                curve = AllControls(editor).OfType<CurvesControl>().Single();
                autoAdjust.Invoke(editor, new object[] { editor, EventArgs.Empty });
            });
            byte[] lut = null;
            // The analysis finishes later, so this polls until entry 64 moves off its identity
            // value.
            HostSession.WaitFor(() => { session.Host.Invoke(() => lut = curve.GetLUT()); return lut[64] != 64; }, "the analysed curve");
            // An S-shaped curve: below the identity at 64 and above it at 191.
            Assert.True(lut[64] < 64 && lut[191] > 191, $"{lut[64]}, {lut[191]}");
            session.Host.Invoke(editor.Close);
        }

        [Fact]
        public void HdrPanelGivesBackTheParametersItWasGivenAndASliderChangesOnlyItsOwn()
        {
            using var session = new HostSession();
            var values = new HDRParameters { Exposure = 1.234f, Gamma = 2.4f, WhiteBalance = 20000f, ShadowLift = -0.3f, HighlightThreshold = 0.9f };
            var panel = new HdrTonemappingPanel(session.Host, new HDRParameters());
            int changes = 0;
            panel.ParametersChanged += (s, e) => changes++;
            panel.SetParameters(values);
            foreach (var property in typeof(HDRParameters).GetProperties())
                Assert.Equal(property.GetValue(values), property.GetValue(panel.GetParameters()));
            // SetParameters fills the sliders without raising ParametersChanged.
            Assert.Equal(0, changes);

            // The third slider in tree order is Gamma, shown as the value times 100: 2.4 gives
            // 240, and 180 reads back as 1.8.
            var gamma = AllControls(panel).OfType<HoloSlider>().ElementAt(2);
            Assert.Equal(240, gamma.Value);
            gamma.Value = 180;
            Assert.Equal(1, changes);
            Assert.Equal(1.8f, panel.GetParameters().Gamma);
            Assert.Equal(1.234f, panel.GetParameters().Exposure);
        }

        [Fact]
        public void WatermarkIsDrawnOnlyWhenEnabledAtItsPlaceSizeAndOpacity()
        {
            using var session = new HostSession();
            var manager = new WatermarkManager(null, "", session.Host);
            // Sets private fields of the manager by name, bypassing its UI.
            void Set(string field, object value) => typeof(WatermarkManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, value);
            Set("_position", new PointF(50, 20));
            Set("_opacity", 0.5f);

            // An image watermark is scaled to 10 % of the image width: 20 × 20 here.
            Set("_image", new Image<Rgba32>(10, 10, new Rgba32(255, 255, 255)));
            using var image = new Image<Rgba32>(200, 100, new Rgba32(0, 0, 0));
            manager.ApplyWatermark(image);
            // The watermark is still disabled, so the image is left black.
            Assert.Equal(new Rgba32(0, 0, 0), image[55, 25]);
            manager.IsEnabled = true;
            manager.ApplyWatermark(image);
            // White at opacity 0.5 over black gives R near 127.5; (50, 20) and (69, 39) are the
            // corners of the 20 × 20 mark.
            Assert.InRange(image[50, 20].R, 126, 129);
            Assert.InRange(image[69, 39].R, 126, 129);
            // Points one pixel outside each edge stay black.
            foreach (var (x, y) in new[] { (49, 25), (70, 25), (55, 19), (55, 40) }) Assert.Equal(0, image[x, y].R);

            // Text is 10 % of the image height tall, and starts at the same place.
            Set("_image", null);
            Set("_text", "WM");
            using var textImage = new Image<Rgba32>(200, 100, new Rgba32(0, 0, 0));
            manager.ApplyWatermark(textImage);
            var lit = Enumerable.Range(0, 200).SelectMany(x => Enumerable.Range(0, 100).Where(y => textImage[x, y].R > 0).Select(y => (x, y))).ToList();
            Assert.NotEmpty(lit);
            // The bounds allow up to 15 pixels of height and 30 of width from the start at (50,
            // 20), leaving room around the 10-pixel text height.
            Assert.True(lit.Min(p => p.x) >= 50 && lit.Min(p => p.y) >= 20 && lit.Max(p => p.y) < 20 + 15 && lit.Max(p => p.x) < 50 + 30);
        }
    }
}
