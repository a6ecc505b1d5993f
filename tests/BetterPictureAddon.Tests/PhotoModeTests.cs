/*
 * Tests photo mode through the host: entering it from the menu, the brightness slider's filter,
 * capture with its thumbnail and editor, leaving through the bar, the exclusive hotkey, and the
 * composition grid drawn from settings. InPhotoMode creates a session with the given settings,
 * enters photo mode with 1 then 1, waits for the bar, runs the test, and leaves photo mode again
 * unless the bar is already gone. Most checks read the host's output lines for the exclusive,
 * filter, passthrough and game input states.
 */
using System.Drawing;
using System.Reflection;
using BetterPictureAddon.PhotoMode;
using BetterPictureAddon.UI;
using Xunit;

namespace BetterPictureAddon.Tests
{
    public class PhotoModeTests
    {
        /// <summary>
        /// Starts photo mode from the menu and runs the test with the bar that opens; photo mode is
        /// left afterwards, so no bar or grid outlives the session and misleads the next test.
        /// </summary>
        private static void InPhotoMode(Action<HostSession, PhotoModeBarForm> test, params (string, string)[] settings)
        {
            // The settings reach the host before the add-on starts, so the grid tests can choose a
            // guide and a colour.
            using var session = new HostSession(settings);
            session.Host.Execute("1");
            // At the root 1 is BetterPicture, then 1 is Start Photo Mode.
            session.Host.Execute("1");
            var bar = session.WaitForForm<PhotoModeBarForm>();
            // Photo mode is left through the menu only while the bar still exists; a test that
            // left through the bar's Menu button has already disposed it.
            try { test(session, bar); }
            finally { if (!bar.IsDisposed) session.Host.Execute("1"); }
        }

        /// <summary>
        /// Searches only direct children; with no match given it takes the first control of the
        /// type.
        /// </summary>
        private static T Control<T>(Form form, Func<T, bool> match = null) where T : Control =>
            form.Controls.OfType<T>().First(c => match == null || match(c));

        [Fact]
        public void StartBrightnessCaptureAndExitThroughTheBar() => InPhotoMode((session, bar) =>
        {
            var grid = session.WaitForForm<CompositionGridForm>();
            // Entering photo mode prints these four lines in this order.
            Assert.True(session.Output.Contains("[exclusive] held by BetterPicture\n[menu] hidden\n[game input] blocked\n[passthrough] off\n"));
            // Cut at the last menu print, the output before it ends with the black filter at 0.00.
            Assert.EndsWith("[filter] Black 0.00\n", session.Output.Substring(0, session.Output.LastIndexOf("[menu]\n", StringComparison.Ordinal)));

            // Brightness: white above 0, black below, at |value|/250.
            var slider = Control<global::BetterPictureAddon.Editor.UI.HoloSlider>(bar);
            // Maximum gives White 0.50, so by the |value|/250 rule the maximum is 125.
            session.Host.Invoke(() => slider.Value = slider.Maximum);
            Assert.EndsWith("[filter] White 0.50\n", session.Output);
            // -50 gives 50/250 = 0.20 on the black side.
            session.Host.Invoke(() => slider.Value = -50);
            Assert.EndsWith("[filter] Black 0.20\n", session.Output);

            // Capture: bar and grid hide for it (the image holds neither) and come back.
            session.Host.Invoke(() => Control<Button>(bar, b => b.Text == "Capture (Shift+F12)").PerformClick());
            // The thumbnail form appearing marks the end of the capture.
            var thumbnail = session.WaitForForm<ThumbnailForm>();
            var file = Assert.Single(Directory.GetFiles(Path.Combine(session.Root, "Originals")));
            // SDR_ followed by the date and time in dash-separated fields.
            Assert.True(System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file), @"^SDR_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.png$"));
            using (var image = new Bitmap(file))
                Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(image.Width / 3, image.Height / 2).ToArgb());
            // Passthrough turns on for the capture and off again.
            Assert.True(session.Output.Contains("[passthrough] on\n[passthrough] off\n"));
            Assert.True(bar.Visible && grid.Visible);

            // A click on the thumbnail closes it and opens the editor on the saved file.
            session.Host.Invoke(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(thumbnail, new object[] { EventArgs.Empty }));
            var editor = session.WaitForForm<EditorForm>();
            Assert.True(thumbnail.IsDisposed);
            // The private field shows that the editor opened the captured file.
            Assert.Equal(file, typeof(EditorForm).GetField("_originalImagePath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor));
            session.Host.Invoke(editor.Close);

            session.Host.Invoke(() => Control<Button>(bar, b => b.Text == "Menu").PerformClick());
            // Leaving releases exclusive mode, hides the filter, turns passthrough off and
            // unblocks input, in that order.
            Assert.EndsWith("[exclusive] released\n[filter] hidden\n[passthrough] off\n[game input] unblocked\n", session.Output);
            Assert.True(bar.IsDisposed && grid.IsDisposed);
        });

        [Fact]
        public void ExclusiveHotkeySwitchesTheBarAndGameInput() => InPhotoMode((session, bar) =>
        {
            // Reads Enabled on the host's thread; true only when every control on the bar is
            // enabled.
            bool AllEnabled() { var enabled = false; session.Host.Invoke(() => enabled = bar.Controls.Cast<Control>().All(c => c.Enabled)); return enabled; }

            // The exclusive command toggles: the first call disables and dims the bar, the second
            // restores it.
            session.Host.Execute("exclusive");
            Assert.False(AllEnabled());
            Assert.True(bar.Opacity < 1);
            // The simulated click after the switch needs user32, which Mono lacks.
            Assert.True(session.Output.Contains("[game input] unblocked\n[error] Add-on call failed (EntryPointNotFoundException: mouse_event"));

            // Not interactive, a capture leaves mouse passthrough alone.
            var before = session.Output.Length;
            // Only output printed after the before mark is searched from here on.
            session.Host.Execute("key Shift+F12");
            HostSession.WaitFor(() => session.Output.IndexOf("Screenshot saved", before, StringComparison.Ordinal) > 0, "the capture");
            Assert.False(session.Output.Substring(before).Contains("[passthrough]"));

            session.Host.Execute("exclusive");
            Assert.True(AllEnabled());
            // Opacity returns to fully opaque.
            Assert.Equal(1.0, bar.Opacity);
            // Switching back blocks game input again and meets the same mouse_event failure.
            Assert.True(session.Output.Substring(before).Contains("[game input] blocked\n[error] Add-on call failed (EntryPointNotFoundException: mouse_event"));
        });

        [Theory]
        [InlineData("Grid", "Red")]
        [InlineData("Corners", "Cyan")]
        [InlineData("None", "White")]
        public void GridDrawsTheGuideFromTheSettingsInItsColour(string guide, string color) => InPhotoMode((session, bar) =>
        {
            var grid = session.WaitForForm<CompositionGridForm>();
            // The grid form's back colour is the guide colour from the settings.
            Assert.Equal(Color.FromName(color).ToArgb(), grid.BackColor.ToArgb());
            int w = grid.Width, h = grid.Height;
            // (w/3, h/2) lies on a third line, inside the region only for Grid.
            Assert.Equal(guide == "Grid", grid.Region.IsVisible(w / 3, h / 2));
            // (41, 41) lies near the top-left corner, inside the region only for Corners.
            Assert.Equal(guide == "Corners", grid.Region.IsVisible(41, 41));
            // The centre is outside the region for every guide, so the form is cut down to its
            // guide lines.
            Assert.False(grid.Region.IsVisible(w / 2, h / 2));
        }, ("BP_GuideType", guide), ("BP_GuideColor", color));
    }
}
