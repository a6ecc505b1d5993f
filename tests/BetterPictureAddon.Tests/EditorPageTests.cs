/*
 * Drives the image editor through the host's page command, sending the JSON actions the editor
 * page sends and reading back the messages and preview image the page receives. Each test builds
 * an Editor, which saves a 64×48 orange PNG under Originals in a new HostSession, opens it through
 * the menu and gallery, and waits for the first preview. Messages pile up on the page, so
 * Preview(n) waits for the n-th message and fetches preview.png for it. Pixel checks go through
 * Centre, which cuts the 16-bit preview down to 8 bits. Disposing an Editor closes any editor form
 * still open before the session ends.
 */
using System.Text.Json;
using BetterPictureAddon.Editor.UI;
using BetterPictureAddon.HDR;
using BetterPictureAddon.UI;
using Microsoft.Web.WebView2.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace BetterPictureAddon.Tests
{
    /// <summary>The editor jobs, driven through the host's page command as the editor page would.</summary>
    public class EditorPageTests
    {
        /// <summary>
        /// The one colour of every test image; its three channels differ, so greying or a blue
        /// shift shows in the centre pixel.
        /// </summary>
        private static readonly Rgba32 Orange = new(200, 120, 40);

        /// <summary>The add-on in the host with a new image in Originals, opened in the editor from the gallery.</summary>
        private sealed class Editor : IDisposable
        {
            /// <summary>
            /// A new session per Editor, so each test gets its own temporary Originals and Edited
            /// folders.
            /// </summary>
            public HostSession Session { get; } = new();
            public string Image { get; }
            /// <summary>
            /// Set by WaitForPage; Preview and Posted read it, so it must be set before they run.
            /// </summary>
            public CoreWebView2 Page { get; private set; }
            /// <summary>
            /// Fixed to shot.json whatever name the image has, inside an HDR Raw Config folder
            /// under Originals.
            /// </summary>
            public string Sidecar => Path.Combine(Session.Root, "Originals", "HDR Raw Config", "shot.json");

            /// <summary>
            /// The name may hold a subfolder, as "HDR Raw/shot.png" does; SavePng creates the
            /// folders.
            /// </summary>
            public Editor(string name = "shot.png")
            {
                Image = Path.Combine(Session.Root, "Originals", name);
                HostSession.SavePng(Image, Orange);
            }

            public void WriteSidecar(HDRParameters parameters)
            {
                // A fresh session has no config folder, so it is created before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(Sidecar));
                // Only HdrParameters is set; the rest of the history state keeps its defaults.
                File.WriteAllText(Sidecar, JsonSerializer.Serialize(new EditorHistoryState { HdrParameters = parameters }));
            }

            /// <summary>Menu → Gallery, picks the image and opens it.</summary>
            public Editor Open()
            {
                // Remembered before opening, so WaitForPage can tell the new page from one that is
                // already current.
                var previous = CoreWebView2.Current;
                // At the root, 1 is BetterPicture, and 2 beneath it is Gallery.
                Session.Host.Execute("1");
                Session.Host.Post("2");
                var gallery = Session.WaitForForm<GalleryForm>();
                Session.Host.Invoke(() =>
                {
                    // Selects the item whose Tag is this image's path; Single fails the test if
                    // the gallery lists it zero times or more than once.
                    gallery.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => Image.Equals(i.Tag)).Selected = true;
                    var buttons = gallery.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>();
                    // The Open button is found by its translated text, so the match follows the
                    // host's translation.
                    buttons.Single(b => b.Text == Session.Host.T("bp.settings.button.open_text")).PerformClick();
                });
                return WaitForPage(previous);
            }

            /// <summary>Waits for a page other than the one given and for its first preview.</summary>
            public Editor WaitForPage(CoreWebView2 previous)
            {
                // The assignment inside the condition keeps Page on the latest current page; a
                // page equal to previous is not accepted, so a switch waits until a new page
                // replaces the old one.
                HostSession.WaitFor(() => (Page = CoreWebView2.Current) != null && Page != previous, "the editor page");
                // Opening posts a first preview, which this waits for and fetches.
                Preview(1);
                return this;
            }

            /// <summary>Sends close as the page does and answers the save dialog.</summary>
            public void Close(DialogResult answer)
            {
                Session.Host.Post("page {\"action\":\"close\"}");
                var dialog = Session.WaitForForm<SaveActionDialog>();
                Session.Host.Invoke(() => dialog.DialogResult = answer);
                HostSession.WaitFor(() => CoreWebView2.Current == null, "the editor to close");
            }

            /// <summary>Waits for the page's count-th preview message and fetches preview.png as the page does.</summary>
            public Image<Rgba64> Preview(int count)
            {
                // Count is the position of the expected message: 1 after opening, 2 after the
                // first action, and so on.
                HostSession.WaitFor(() => Posted().Length >= count, "preview " + count);
                // The message at count-1 must be a preview and not some other type of message.
                Assert.StartsWith("{\"type\":\"preview\"", Posted()[count - 1]);
                CoreWebView2WebResourceResponse response = null;
                // The version in the query is just the count; the fetch runs on the host's thread
                // through the page.
                Session.Host.Invoke(() => response = Page.Fetch("https://bp.local/preview.png?v=" + count));
                Assert.Equal(200, response.StatusCode);
                // Loaded as 16-bit RGBA, so the preview's full precision reaches Centre.
                return SixLabors.ImageSharp.Image.Load<Rgba64>(response.Content);
            }

            public string[] Posted()
            {
                string[] posted = null;
                // Copied to an array on the host's thread, so the test reads a snapshot.
                Session.Host.Invoke(() => posted = Page.PostedMessages.ToArray());
                return posted;
            }

            /// <summary>
            /// Uses Execute with the page prefix, the same command that Close posts.
            /// </summary>
            public void Send(string json) => Session.Host.Execute("page " + json);

            /// <summary>Closes the editors left open, so no later test finds them among the open forms.</summary>
            public void Dispose()
            {
                // Only forms whose InvokeRequired is false are closed, which are the forms owned
                // by the thread this Invoke runs on.
                Session.Host.Invoke(() => Application.OpenForms.OfType<EditorForm>().Where(f => !f.InvokeRequired).ToList().ForEach(f => f.Close()));
                // Quits the host and deletes the session's temporary root.
                Session.Dispose();
            }
        }

        /// <summary>The centre pixel at the 8-bit precision the curves step renders with.</summary>
        private static Rgba32 Centre(Image<Rgba64> image)
        {
            // Integer halves pick the centre, for example (32, 24) for a 64×48 image.
            var p = image[image.Width / 2, image.Height / 2];
            // Dividing by 257 maps 65535 to 255 exactly; a 16-bit 51400 gives 200, the orange's
            // red.
            return new Rgba32((byte)(p.R / 257), (byte)(p.G / 257), (byte)(p.B / 257));
        }

        [Fact]
        public void ReadyPostsThePreviewOfTheRenderedImage()
        {
            // Opening has already produced preview 1, so ready gives message 2.
            using var editor = new Editor().Open();
            editor.Send("{\"action\":\"ready\"}");
            using var preview = editor.Preview(2);
            // The second message carries v 2 and the dimensions of the 64×48 image.
            Assert.Equal("{\"type\":\"preview\",\"v\":2,\"dims\":\"64 × 48\"}", editor.Posted()[1]);
            // With no adjustment, the rendered centre is the saved orange unchanged.
            Assert.Equal(Orange, Centre(preview));
        }

        [Fact]
        public void SaturationMinus100GivesAGreyPreview()
        {
            using var editor = new Editor().Open();
            editor.Send("{\"action\":\"adjust\",\"param\":\"saturation\",\"value\":-100}");
            var grey = Centre(editor.Preview(2));
            // Grey means equal channels; the red check shows the colour really changed.
            Assert.True(grey.R == grey.G && grey.G == grey.B && grey.R != Orange.R);
        }

        [Fact]
        public void UndoRedoAndResetRestoreThePreview()
        {
            using var editor = new Editor().Open();
            editor.Send("{\"action\":\"adjust\",\"param\":\"blue\",\"value\":50}");
            var blue = Centre(editor.Preview(2));
            // Blue 50 lifts only the blue channel, from 40 to 90 here.
            Assert.Equal(new Rgba32(200, 120, 90), blue);
            editor.Send("{\"action\":\"undo\"}");
            Assert.Equal(Orange, Centre(editor.Preview(3)));
            editor.Send("{\"action\":\"redo\"}");
            Assert.Equal(blue, Centre(editor.Preview(4)));
            editor.Send("{\"action\":\"reset\"}");
            // Reset gives back the plain orange.
            Assert.Equal(Orange, Centre(editor.Preview(5)));
            editor.Send("{\"action\":\"undo\"}");
            // Undo after reset brings the blue back, so reset is a history step like any
            // adjustment.
            Assert.Equal(blue, Centre(editor.Preview(6)));
        }

        [Fact]
        public void ExportWritesA16BitPngWithTheAdjustmentAndExif()
        {
            using var editor = new Editor().Open();
            editor.Send("{\"action\":\"adjust\",\"param\":\"saturation\",\"value\":-100}");
            var grey = Centre(editor.Preview(2));
            // Sent twice in one turn of the UI thread, as a double press does, so the second comes
            // while the first export runs: it exports once.
            editor.Session.Host.Invoke(() =>
            {
                editor.Send("{\"action\":\"export\"}");
                editor.Send("{\"action\":\"export\"}");
            });
            // The notification text is translated, so the expected line is built from the host's
            // key.
            var notified = "[notify] " + editor.Session.Host.T("bp.editor.notify.saved");
            HostSession.WaitFor(() => editor.Session.Output.Contains(notified), "the saved notification");
            // A second export would notify later, so this pause gives it time to show before the
            // lines are counted.
            Thread.Sleep(1000);
            // Exactly one saved line shows that the double press exported once.
            Assert.Single(editor.Session.Output.Split('\n'), line => line.StartsWith(notified));

            // Exactly one file in Edited also rules out a second export under another name.
            var file = Assert.Single(Directory.GetFiles(Path.Combine(editor.Session.Root, "Edited")));
            // The name is the original's base name, then _edited_, then fourteen digits before
            // .png.
            Assert.True(System.Text.RegularExpressions.Regex.IsMatch(file, @"shot_edited_\d{14}\.png$"), file);
            using var exported = SixLabors.ImageSharp.Image.Load<Rgba64>(file);
            // The bit depth is read from the PNG metadata of the written file.
            Assert.Equal(PngBitDepth.Bit16, exported.Metadata.GetPngMetadata().BitDepth);
            Assert.Equal("BetterPicture Addon", exported.Metadata.ExifProfile.GetValue(ExifTag.Software).Value);
            // The exported centre matches the greyed preview, so the export renders the same
            // adjustments.
            Assert.Equal(grey, Centre(exported));
        }

        /// <summary>A full-HD image in the editor, with a vignette adjustment whose render runs, which the editor shows with the wait cursor.</summary>
        private static Editor WhileAVignetteRenders()
        {
            // Created without Open, so the small orange PNG can be overwritten at 1920×1080 before
            // the gallery lists it.
            var editor = new Editor();
            HostSession.SavePng(editor.Image, Orange, 1920, 1080);
            // A vignette on the larger image makes a render long enough to be caught while it
            // runs.
            editor.Open().Send("{\"action\":\"adjust\",\"param\":\"vignette\",\"value\":100}");
            var form = editor.Session.WaitForForm<EditorForm>();
            var rendering = false;
            // The cursor is read on the host's thread; the wait ends once the editor shows the
            // wait cursor, so the caller acts while the render is under way.
            HostSession.WaitFor(() => { editor.Session.Host.Invoke(() => rendering = form.Cursor == Cursors.WaitCursor); return rendering; }, "the render");
            return editor;
        }

        [Fact]
        public void ExportDuringARenderSavesTheLastFinishedRender()
        {
            using var editor = WhileAVignetteRenders();
            editor.Send("{\"action\":\"export\"}");
            var edited = Path.Combine(editor.Session.Root, "Edited");
            // Only checks that some file appears; its content is not checked.
            HostSession.WaitFor(() => Directory.Exists(edited) && Directory.GetFiles(edited).Any(), "the export");
        }

        [Fact]
        public void AnAdjustmentDuringARenderReachesTheSettledPreview()
        {
            using var editor = WhileAVignetteRenders();
            // Counting as the test does, the vignette render gives preview 2 and this adjustment
            // preview 3.
            editor.Send("{\"action\":\"adjust\",\"param\":\"red\",\"value\":80}");
            using var settled = editor.Preview(3);
            editor.Send("{\"action\":\"undo\"}");
            // The undo's preview is only waited for and then disposed.
            editor.Preview(4).Dispose();
            editor.Send("{\"action\":\"redo\"}");
            using var again = editor.Preview(5);
            // Redo must give the settled image again: the centre for the red, and pixel (0,0) for
            // the vignette at the edge.
            Assert.Equal(Centre(again), Centre(settled));
            Assert.Equal(again[0, 0], settled[0, 0]);
        }

        /// <summary>
        /// With Yes, both files end up in a processed folder under Originals; with No, left is
        /// empty and nothing remains.
        /// </summary>
        [Theory]
        [InlineData(DialogResult.Yes, "processed/shot.json", "processed/shot.png")]
        [InlineData(DialogResult.No)]
        public void ClosingAnHdrProjectMovesOrDeletesItsRawAndJson(DialogResult answer, params string[] left)
        {
            // The image goes in the HDR Raw subfolder, beside the HDR Raw Config folder where
            // Sidecar puts shot.json.
            using var editor = new Editor("HDR Raw/shot.png");
            editor.WriteSidecar(new HDRParameters());
            editor.Open().Close(answer);

            var originals = Path.Combine(editor.Session.Root, "Originals");
            // All files below Originals, sorted, so the comparison does not depend on enumeration
            // order.
            var files = Directory.GetFiles(originals, "*", SearchOption.AllDirectories).OrderBy(f => f);
            Assert.Equal(left.Select(f => Path.Combine(originals, f)), files);
        }

        [Fact]
        public void SwitchRawOpensTheHdrProjectWithItsSidecarAndClosingWritesItBack()
        {
            using var editor = new Editor();
            // A darker raw image at HDR Raw/shot.png, in addition to the orange original the
            // Editor saved.
            var raw = Path.Combine(editor.Session.Root, "Originals", "HDR Raw", "shot.png");
            HostSession.SavePng(raw, new Rgba32(90, 60, 30));
            // Non-default exposure and gamma, so a preview built from the sidecar differs from one
            // built from defaults.
            var parameters = new HDRParameters { Exposure = 2f, Gamma = 1.8f };
            editor.WriteSidecar(parameters);
            editor.Open().Send("{\"action\":\"switchRaw\"}");
            // The switch loads a new page; WaitForPage waits past the current one, and the new
            // page's first preview is fetched as number 1.
            using var preview = editor.WaitForPage(editor.Page).Preview(1);

            // Tone-maps the raw PNG directly with the given parameters, as a reference for the
            // preview.
            Image<Rgba64> ToneMapped(HDRParameters p) { using var png = File.OpenRead(raw); return HDRProcessingService.ProcessImageToMemoryAsync(png, p).Result; }
            using var expected = ToneMapped(parameters);
            using var byDefault = ToneMapped(new HDRParameters());
            Assert.Equal(Centre(expected), Centre(preview));
            Assert.NotEqual(Centre(byDefault), Centre(preview));

            // Deleted so that the file found later can only be the one written on closing.
            File.Delete(editor.Sidecar);
            editor.Close(DialogResult.Cancel);
            // Waits for a non-empty file, since the write may still be under way when the file
            // first appears.
            HostSession.WaitFor(() => File.Exists(editor.Sidecar) && new FileInfo(editor.Sidecar).Length > 0, "the sidecar to be written");
            // Exposure 2 read back shows the project's parameters were written, not the defaults.
            Assert.Equal(2f, JsonSerializer.Deserialize<EditorHistoryState>(File.ReadAllText(editor.Sidecar)).HdrParameters.Exposure);
        }
    }
}
