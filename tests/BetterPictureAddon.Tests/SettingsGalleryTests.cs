/*
 * Drives the General Settings dialog and the gallery through the host. OpenSettings goes through
 * 1, 3, 1 and leaves the modal dialog open. RecordHotkey opens the hotkey prompt and feeds it key
 * presses through the protected OnKeyDown. After Save & Close or Cancel, the tests wait for the
 * root menu to print again before checking the host's settings and the add-on's properties. The
 * gallery tests fill the Originals and HDR raw folders with small PNGs, then check the listed
 * items, the opening of a picked image, and the warning above one hundred images.
 */
using System.Reflection;
using BetterPictureAddon.Rendering;
using BetterPictureAddon.UI;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace BetterPictureAddon.Tests
{
    public class SettingsGalleryTests
    {
        /// <summary>
        /// Depth first over all nested controls.
        /// </summary>
        private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// The first control of the type whose Text matches exactly; it throws when none does.
        /// </summary>
        private static T Find<T>(Control parent, string text) where T : Control => All(parent).OfType<T>().First(c => c.Text == text);

        /// <summary>Menu → Settings → General Settings, with the modal dialog left open.</summary>
        private static SettingsForm OpenSettings(HostSession session)
        {
            session.Host.Execute("1");
            session.Host.Execute("3");
            // Under Settings, 1 is General Settings.
            session.Host.Post("1");
            return session.WaitForForm<SettingsForm>();
        }

        private static Form OpenForm(HostSession session, string title)
        {
            Form form = null;
            // Matches a visible form by its exact title; null when none is open.
            session.Host.Invoke(() => form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title));
            return form;
        }

        /// <summary>Clicks Change... and presses each key combination in the prompt, as a user types them.</summary>
        private static void RecordHotkey(HostSession session, SettingsForm form, params Keys[] presses)
        {
            // BeginInvoke queues the click, so this Invoke returns before the prompt opens and the
            // test thread can wait for it.
            session.Host.Invoke(() => { var change = Find<Button>(form, "Change..."); change.BeginInvoke(new Action(change.PerformClick)); });
            Form prompt = null;
            HostSession.WaitFor(() => (prompt = OpenForm(session, "Set Hotkey")) != null, "the hotkey prompt");
            var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each press is a separate call on the host's thread, made in order.
            foreach (var keys in presses) session.Host.Invoke(() => onKeyDown.Invoke(prompt, new object[] { new KeyEventArgs(keys) }));
            // No close is sent here, so the presses themselves are expected to close the prompt.
            HostSession.WaitFor(() => OpenForm(session, "Set Hotkey") == null, "the prompt to close");
        }

        private static void WaitForRootMenu(HostSession session) =>
            HostSession.WaitFor(() => session.Output.EndsWith("[menu]\n  1. BetterPicture\n"), "the menu back at Root");

        [Fact]
        public void SavedOriginalsAndHotkeyAreWhereTheNextCaptureGoes()
        {
            using var session = new HostSession();
            var moved = Path.Combine(session.Root, "Moved");
            var form = OpenSettings(session);
            // The Originals text box is found by its current text, which is the session's
            // Originals path.
            session.Host.Invoke(() => Find<TextBox>(form, session.Addon.SavePathOriginals).Text = moved);
            // Shift alone first, then Shift+F11, as when a user holds Shift and presses F11.
            RecordHotkey(session, form, Keys.ShiftKey | Keys.Shift, Keys.F11 | Keys.Shift);
            session.Host.Invoke(() => Find<Button>(form, "Save & Close").PerformClick());
            WaitForRootMenu(session);

            session.Host.Execute("key Shift+F11");
            // Exactly one QC_SDR_*.png must appear in the new folder.
            HostSession.WaitFor(() => Directory.Exists(moved) && Directory.GetFiles(moved, "QC_SDR_*.png").Length == 1, "a capture in the new Originals folder");
            session.Host.Execute("key Shift+F12");
            // Shift+F12 no longer has anything bound to it.
            Assert.True(session.Output.Contains("[hotkey] nothing bound to Shift+F12"));
        }

        [Fact]
        public void SaveWritesEachShownValueBackInTheFormReloadSettingsParses()
        {
            // A non-default value for each setting the form shows, stored before the add-on
            // starts.
            var stored = new[]
            {
                ("BP_SavePath_Processed", "/tmp/p"), ("BP_SavePath_HdrRaw", "/tmp/raw"), ("BP_IsNonDestructiveHdrEnabled", "true"),
                ("BP_CaptureMode", "ForceHDR"), ("BP_GuideType", "Corners"), ("BP_GuideColor", "Cyan"), ("BP_SaveQuality", "80"),
                ("BP_TargetMonitor", "Primary"), ("BP_QuickCapture", "Ctrl+Alt+F9")
            };
            using var session = new HostSession(stored);
            var form = OpenSettings(session);
            // Escape in the prompt; the stored quick capture value is still expected back
            // unchanged.
            RecordHotkey(session, form, Keys.Escape);
            session.Host.Invoke(() => Find<Button>(form, "Save & Close").PerformClick());
            WaitForRootMenu(session);

            // Every stored value reads back unchanged after the form saves.
            foreach (var (key, value) in stored) Assert.Equal(value, session.Host.GetSetting(key, null));
            // The add-on has also parsed the saved capture mode.
            Assert.Equal(CaptureMode.ForceHDR, session.Addon.CaptureModeSetting);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CancelOrClosingChangesNothing(bool cancelButton)
        {
            using var session = new HostSession();
            var originals = session.Addon.SavePathOriginals;
            var form = OpenSettings(session);
            session.Host.Invoke(() =>
            {
                // The edit is made, then thrown away by Cancel or by closing the window.
                Find<TextBox>(form, originals).Text = "/tmp/elsewhere";
                if (cancelButton) Find<Button>(form, "Cancel").PerformClick();
                else form.Close();
            });
            WaitForRootMenu(session);

            Assert.Equal(originals, session.Host.GetSetting("BP_SavePath_Originals", null));
            Assert.Equal(originals, session.Addon.SavePathOriginals);
            // Nothing stored a quick capture hotkey.
            Assert.Null(session.Host.GetSetting("BP_QuickCapture", null));
            // The menu is released exactly once, whichever way the dialog ends.
            Assert.Single(session.Output.Split('\n'), line => line == "[menu] released");
        }

        [Fact]
        public void GalleryListsBothFoldersAndOpensThePickedImage()
        {
            using var session = new HostSession();
            var originals = session.Addon.SavePathOriginals;
            HostSession.SavePng(Path.Combine(originals, "a.png"), new Rgba32(255, 0, 0));
            HostSession.SavePng(Path.Combine(originals, "b.jpg"), new Rgba32(0, 255, 0));
            // A file that is not an image, which must not be listed.
            File.WriteAllText(Path.Combine(originals, "notes.txt"), "");
            var raw = Path.Combine(session.Addon.SavePathHdrRaw, "a.png");
            // The same name in the HDR raw folder, in blue.
            HostSession.SavePng(raw, new Rgba32(0, 0, 255));

            session.Host.Execute("1");
            session.Host.Post("2");
            var gallery = session.WaitForForm<GalleryForm>();
            session.Host.Invoke(() =>
            {
                var items = All(gallery).OfType<ListView>().Single().Items.Cast<ListViewItem>().ToList();
                // Names are compared sorted, so listing order does not matter; a.png appears
                // twice, once per folder.
                Assert.Equal(new[] { "a.png", "b.jpg", raw }.Select(Path.GetFileName).OrderBy(n => n), items.Select(i => Path.GetFileName((string)i.Tag)).OrderBy(n => n));
                // Only the raw image's item text starts with [HDR RAW], and its Tag holds the full
                // path.
                Assert.Equal(raw, (string)items.Single(i => i.Text.StartsWith("[HDR RAW]")).Tag);
                items.First(i => i.Tag.Equals(raw)).Selected = true;
                Find<Button>(gallery, "Open...").PerformClick();
            });

            session.WaitForForm<EditorForm>();
            // The gallery keeps the picked path after opening it.
            Assert.Equal(raw, gallery.SelectedImagePath);
        }

        [Theory]
        [InlineData(100, false)]
        [InlineData(101, true)]
        public void GalleryWarnsAboveOneHundredImages(int count, bool warned)
        {
            using var session = new HostSession();
            var folder = Path.Combine(session.Root, "many");
            // Tiny 4×4 images, enough to be counted.
            for (int i = 0; i < count; i++) HostSession.SavePng(Path.Combine(folder, i + ".png"), new Rgba32(0, 0, 0), 4, 4);
            session.Host.Invoke(() =>
            {
                // Built directly on the host's thread, with a folder that does not exist as the
                // second location.
                using var gallery = new GalleryForm(session.Host, folder, Path.Combine(session.Root, "missing"));
                Assert.Equal(count, All(gallery).OfType<ListView>().Single().Items.Count);
                // The warning is found by its translated text; it shows for 101 images but not for
                // 100.
                Assert.Equal(warned, All(gallery).Any(c => c.Text == session.Host.T("bp.gallery.performance_warning")));
            });
        }
    }
}
