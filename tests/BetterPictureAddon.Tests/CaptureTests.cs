using System.Text.Json;
using BetterPictureAddon.HDR;
using BetterPictureAddon.Rendering;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using ScreenshotFeedbackForm = global::BetterPictureAddon.UI.ScreenshotFeedbackForm;

namespace BetterPictureAddon.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Known colour whose capture is looked for at (200, 175), which lies inside the swatch
        /// window spanning x 100–299 and y 100–249.
        /// </summary>
        private static readonly Rgba32 Swatch = new(30, 144, 255);

        /// <summary>Puts a borderless window of the swatch colour at (100, 100) on the screen.</summary>
        private static void ShowSwatch(HostSession session) => session.Host.Invoke(() => new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true,
            Bounds = new System.Drawing.Rectangle(100, 100, 200, 150), BackColor = System.Drawing.Color.FromArgb(Swatch.R, Swatch.G, Swatch.B), ShowInTaskbar = false
        }.Show());

        private static string CaptureWithHotkey(HostSession session)
        {
            ShowSwatch(session);
            // Gives the swatch window time to appear before the capture is taken.
            Thread.Sleep(300);
            session.Host.Execute("key Shift+F12");
            HostSession.WaitFor(() => session.Output.Contains("Screenshot saved"), "the saved capture");
            // Single fails the test if the capture wrote no file or more than one.
            return Directory.GetFiles(Path.Combine(session.Root, "Originals"), "QC_*.png").Single();
        }

        [Fact]
        public void QuickCaptureHotkeySavesTheScreenAs16BitPngAndShowsFeedback()
        {
            using var session = new HostSession();
            var file = CaptureWithHotkey(session);
            session.WaitForForm<ScreenshotFeedbackForm>();
            // Polls the open forms on the UI thread until no feedback window is left.
            HostSession.WaitFor(() => { bool open = true; session.Host.Invoke(() => open = Application.OpenForms.OfType<ScreenshotFeedbackForm>().Any()); return !open; }, "the feedback window to close itself");

            Assert.StartsWith("QC_SDR_", Path.GetFileName(file));
            Assert.Equal(PngBitDepth.Bit16, Image.Identify(file).Metadata.GetPngMetadata().BitDepth);
            using (var image = Image.Load<Rgba32>(file)) Assert.Equal(Swatch, image[200, 175]);
        }

        [Fact]
        public void ForcedHdrCaptureSavesImageRawAndParameters()
        {
            using var session = new HostSession(("BP_CaptureMode", "ForceHDR"), ("BP_IsNonDestructiveHdrEnabled", "true"));
            var file = CaptureWithHotkey(session);
            var name = Path.GetFileNameWithoutExtension(file);

            Assert.StartsWith("QC_HDR_", name);
            using (var image = Image.Load<Rgba32>(file)) Assert.Equal(Swatch, image[200, 175]);
            using (var raw = Image.Load<Rgba64>(Path.Combine(session.Root, "Originals", "HDR Raw", name + ".png")))
                Assert.Equal(Math.Pow(Swatch.G / 255.0, 2.2), raw[200, 175].G / 65535.0, 3);
            var config = File.ReadAllText(Path.Combine(session.Root, "Originals", "HDR Raw Config", name + ".json"));
            // Comparing serialized JSON checks every parameter value without relying on the type's
            // equality.
            Assert.Equal(JsonSerializer.Serialize(session.Addon.GlobalHdrParameters), JsonSerializer.Serialize(JsonSerializer.Deserialize<EditorHistoryState>(config).HdrParameters));
        }

        [Theory]
        [InlineData(CaptureMode.Auto, ImageType.SDR)]
        [InlineData(CaptureMode.ForceSDR, ImageType.SDR)]
        [InlineData(CaptureMode.ForceHDR, ImageType.HDR)]
        public void ModeChoosesTheDynamicRange(CaptureMode mode, ImageType expected)
        {
            using var session = new HostSession();
            var result = new CaptureService(session.Host).TakeScreenshotAsync(mode, new HDRParameters(), Screen.PrimaryScreen).Result;
            Assert.Equal(expected, result.Type);
            // Only an HDR result carries a raw source.
            Assert.Equal(expected == ImageType.HDR, result.RawHdrSource != null);
        }
    }
}
