/*
 * Runs a borderless image editor whose visible interface is a WebView2 page, while hidden WinForms
 * sliders, a curves control and other panels hold the adjustment values that page messages change.
 * A change sets those values and starts a debounced render: ImageProcessor runs on _baseImage on a
 * pool thread and replaces _processedImage. That result then feeds the picture box, the histogram
 * and a downscaled PNG that the page fetches from bp.local/preview.png. For an image inside the
 * HDR raw folder, _baseImage is first rebuilt from the decoded source by HDRProcessingService,
 * using tonemapping parameters that are also kept in a JSON sidecar. Undo and redo keep whole
 * snapshots of slider, curve and HDR values on two stacks. Export, close and version switching
 * write, move or delete files in the configured folders.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using BetterPictureAddon.Editor.AI;
using BetterPictureAddon.Editor.Managers;
using BetterPictureAddon.Editor.UI;
using BetterPictureAddon.Editor.Processing;
using BetterPictureAddon.HDR;
using BetterPictureAddon.Shared.UI;
using SCOverlay.API;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = System.Drawing.Color;
using Image = SixLabors.ImageSharp.Image;
using Point = System.Drawing.Point;
using PointF = System.Drawing.PointF;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

#endregion

namespace BetterPictureAddon
{
    /// <summary>
    /// Constructed once per opened image. The constructor chooses HDR or normal mode from the
    /// image's folder, and the form's Load event finishes setup. _imageLock is taken wherever
    /// _baseImage is replaced, read for analysis or EXIF, or where images are encoded for the page
    /// or disposed.
    /// </summary>
    public class EditorForm : Form
    {
        #region Constructors and Fields

        // --- Host ---
        private readonly IAddonHost _host;

        // --- Local Variables ---
        private readonly object _imageLock = new();

        /// <summary>
        /// Input of every creative render: the decoded file in normal mode, or the tone-mapped
        /// result of _hdrSourceImage in HDR mode. After construction it is replaced only under
        /// _imageLock, and the previous instance is disposed at that point.
        /// </summary>
        private Image<Rgba64> _baseImage;
        /// <summary>
        /// Full-size result of the last render, used for export, histogram, pixel readout and web
        /// preview. It is null until the first render finishes, and each render disposes the old
        /// instance after assigning the new one.
        /// </summary>
        private Image<Rgba64> _processedImage;

        // --- File Paths ---
        private readonly string _originalImagePath;

        private readonly string _savePathEdited;
        private readonly string _savePathProcessed;
        /// <summary>
        /// _savePathHdrRaw also marks HDR mode: an image whose directory equals it, ignoring case,
        /// opens as an HDR project. _savePathHdrConfig holds one JSON per image, named after the
        /// file name without its extension.
        /// </summary>
        private readonly string _savePathHdrRaw;
        private readonly string _savePathHdrConfig;
        private readonly string _addonExecutionPath;
        private readonly string _addonDataPath;

        // --- Helper instances ---
        private readonly Stack<EditorHistoryState> _undoStack = new();

        /// <summary>
        /// The top of _undoStack is the most recently recorded state. Undo moves it to _redoStack
        /// and needs at least two entries, because the bottom entry is the initial state recorded
        /// on Load.
        /// </summary>
        private readonly Stack<EditorHistoryState> _redoStack = new();
        private readonly ImageProcessor _imageProcessor;
        private readonly bool _isHdrProject;
        private Image _hdrSourceImage;
        private HDRParameters _hdrParameters;
        private CollapsiblePanel _hdrPanel;
        private HdrTonemappingPanel _hdrTonemappingControl;
        /// <summary>
        /// Set while a reset or a preset writes several values in a row. During that time slider
        /// ValueChanged, CurveChanged and ApplyCreativeAdjustments do nothing, so one render
        /// follows once all values are in place.
        /// </summary>
        private bool _isApplyingChange;
        /// <summary>
        /// Guards against overlapping renders; ApplyCreativeAdjustments sets it at the start and
        /// clears it in its finally block.
        /// </summary>
        private bool _isRendering;
        /// <summary>
        /// HDR changes rebuild after 150 ms without a further change, and creative changes render
        /// after 250 ms. Each Tick stops its own timer, so a burst of changes fires it only once.
        /// </summary>
        private readonly System.Windows.Forms.Timer _hdrDebounceTimer;
        private readonly System.Windows.Forms.Timer _creativeDebounceTimer;
        private readonly PresetManager _presetManager;
        private readonly ImageAnalyzer _imageAnalyzer;
        private readonly ToolTip _toolTip;
        /// <summary>
        /// Set while ApplyState writes a snapshot back. Slider, curve and HDR handlers then neither
        /// render nor push undo states for the values being restored.
        /// </summary>
        private bool _isUndoRedoOperation;


        // --- UI Control ---
        private PictureBox _pictureBox;

        private Button _saveButton;
        private Button _enhanceButton;
        private Button _undoButton;
        private Button _redoButton;

        // Sliders
        private HoloSlider _jpegQualitySlider;
        private HoloSlider _saturationSlider;
        private HoloSlider _vibranceSlider;
        private HoloSlider _vignetteSlider;
        private HoloSlider _sharpenSlider;
        private CurvesControl _curvesControl;
        private HistogramControl _histogramControl;
        private HoloSlider _redSlider;
        private HoloSlider _greenSlider;
        private HoloSlider _blueSlider;

        // Manager
        private readonly WatermarkManager _watermarkManager;
        private MetadataManager _metadataManager;
        private CollapsiblePanel _metadataPanel;
        private ComboBox _formatComboBox;
        private Panel _presetsContentPanel;
        private string _activePresetName; // tracked for the active highlighted chip
        private Label _pixelValueLabel;
        /// <summary>
        /// Set by SwitchToEditor so that FormClosing skips writing the HDR JSON while the
        /// replacement editor opens.
        /// </summary>
        private bool _isSwitchingFile;
        private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        /// <summary>
        /// Kept after initialization because OnWebResourceRequested needs it to build responses for
        /// intercepted preview requests.
        /// </summary>
        private Microsoft.Web.WebView2.Core.CoreWebView2Environment _webViewEnvironment;
        /// <summary>
        /// Latest downscaled preview encoded as PNG. A new array is assigned for each preview and
        /// never modified afterwards; volatile makes each read see the latest reference.
        /// </summary>
        private volatile byte[] _previewPng;
        /// <summary>
        /// Incremented for each pushed preview and sent to the page as "v" together with the
        /// preview message.
        /// </summary>
        private int _previewVersion;
        private Button _btnSwitchVersion;
        /// <summary>
        /// Win32 import used to load WebView2Loader.dll by full path from the add-in's native
        /// folder before the WebView2 environment is created.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Creates the WebView2 environment with its own user-data folder and maps the virtual host
        /// bp.local to the WebUI folder. It then sends preview.png requests to the in-memory PNG
        /// and navigates to editor.html. Runs from the Load handler registered in
        /// InitializeComponent; any failure is only logged, which leaves the WebView empty over the
        /// hidden native layout.
        /// </summary>
        private async System.Threading.Tasks.Task InitWebViewAsync()
        {
            try
            {
                // The executing assembly's folder is preferred; when it yields no directory, the
                // execution path and then the application base directory are used.
                var addonDir = Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location)
                    ?? _addonExecutionPath ?? AppContext.BaseDirectory;
                var loaderPath = Path.Combine(addonDir, "runtimes", "win-x64", "native", "WebView2Loader.dll");
                // Once this module is loaded, later loads of WebView2Loader.dll by name resolve to
                // it, so its folder need not be on the search path. When the file is absent, the
                // normal lookup applies.
                if (File.Exists(loaderPath)) LoadLibrary(loaderPath);

                // Without an add-in data path the folder is created beside the assembly.
                // CreateDirectory does nothing when the folder already exists.
                var userData = Path.Combine(_addonDataPath ?? addonDir, "WebView2Data");
                Directory.CreateDirectory(userData);

                // A null browser folder lets WebView2 use the installed runtime; only the
                // user-data folder is chosen here.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, userData);
                await _webView.EnsureCoreWebView2Async(env);
                // Stored only after EnsureCoreWebView2Async has succeeded. Until then
                // OnWebResourceRequested returns without a response.
                _webViewEnvironment = env;

                _webView.CoreWebView2.WebMessageReceived += OnWebMessage;

                // bp.local/preview.png → intern aus _previewPng (PNG)
                _webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://bp.local/preview.png*",
                    Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
                // Registered before navigation, so requests from the first page load already reach
                // the handler.
                _webView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;

                var webUiDir = Path.Combine(addonDir, "WebUI");
                _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "bp.local", webUiDir,
                    Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

                _webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                // Navigation starts the page. Its 'ready' message, handled in OnWebMessage,
                // triggers the first preview push.
                _webView.Source = new Uri("https://bp.local/editor.html");
                _host.LogInfo("[BetterPicture] WebView2 geladen.");
            }
            catch (Exception ex)
            {
                _host.LogError("[BetterPicture] WebView2-Init fehlgeschlagen.", ex);
            }
        }
        /// <summary>
        /// Dispatches JSON messages from the page by their 'action' string to the same handlers the
        /// native buttons use. A message without 'action', or with an unknown one, does nothing.
        /// Malformed JSON, or an 'adjust' message without 'param' or an integer 'value', throws and
        /// is only logged.
        /// </summary>
        private void OnWebMessage(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                var action = root.TryGetProperty("action", out var ap) ? ap.GetString() ?? "" : "";
                switch (action)
                {
                    case "ready":
                        // Before any render has finished there is nothing to show, so a render is
                        // forced; that render pushes the preview when it ends. Otherwise the
                        // existing result is pushed at once.
                        if (_processedImage == null) TriggerFinalCreativeRender();
                        else PushWebPreview();
                        break;
                    case "adjust":
                        // GetProperty throws for a missing field and GetInt32 throws for a
                        // non-integer value; both end in the catch below.
                        ApplyWebAdjust(root.GetProperty("param").GetString() ?? "",
                            root.GetProperty("value").GetInt32());
                        break;
                    case "reset":
                        ResetToOriginalImage();
                        break;
                    case "undo":
                        Undo_Click(this, EventArgs.Empty);
                        break;
                    case "redo":
                        Redo_Click(this, EventArgs.Empty);
                        break;
                    case "switchRaw":
                        SwitchToRaw_Click(this, EventArgs.Empty);
                        break;
                    case "export":
                        SaveButton_Click(this, EventArgs.Empty);
                        break;
                    case "close":
                        CloseButton_Click(this, EventArgs.Empty);
                        break;
                }
            }
            catch (Exception ex) { _host.LogError("[BetterPicture] WebMessage-Fehler.", ex); }
        }

        // Web-UI → Slider-Werte (gedrosselt werden die Slider-Events ausgelöst)
        private void ApplyWebAdjust(string param, int value)
        {
            // Web parameter names map to the hidden WinForms sliders, which remain the single
            // source of the values. An unknown name is ignored. Setting Value fires the slider's
            // ValueChanged, which starts the debounced render; the change is then recorded as an
            // undo step, as a slider's mouse-up does.
            HoloSlider slider = param switch
            {
                "red" => _redSlider,
                "green" => _greenSlider,
                "blue" => _blueSlider,
                "saturation" => _saturationSlider,
                "vibrance" => _vibranceSlider,
                "sharpen" => _sharpenSlider,
                "vignette" => _vignetteSlider,
                _ => null
            };
            if (slider == null) return;
            // Example: 150 for 'saturation' becomes 100, and -80 for 'red' becomes -50, because
            // these sliders span -100..100 and -50..50.
            slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
            // Pushing right away records each page adjustment as its own undo step. A value equal
            // to the top of the stack is not added twice.
            PushCurrentStateToUndoStack(false);
        }
        // bp.local/preview.png → letzter gerenderter PNG
        private void OnWebResourceRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                // Without a preview or an environment, e.Response stays unset and the request goes
                // on without an injected response.
                var png = _previewPng;
                if (png == null || _webViewEnvironment == null) return;
                // Repeats the filter's condition; the filter's trailing '*' also lets URLs with a
                // query string through.
                if (!e.Request.Uri.Contains("preview.png")) return;
                // Each request gets its own stream over the current array, so one request's read
                // position does not affect another.
                var ms = new MemoryStream(png);
                // no-cache keeps the browser from reusing an earlier preview without asking again.
                var headers = "Content-Type: image/png\r\nCache-Control: no-cache";
                e.Response = _webViewEnvironment.CreateWebResourceResponse(ms, 200, "OK", headers);
            }
            catch (Exception ex) { _host.LogError("[BetterPicture] Preview-Request-Fehler.", ex); }
        }
        // Rendert das aktuelle _processedImage verkleinert → _previewPng, benachrichtigt WebView
        private void PushWebPreview()
        {
            try
            {
                // Returns quietly until the WebView is initialized; the page's later 'ready'
                // message repeats the push.
                if (_webView?.CoreWebView2 == null) return;
                // Anzeige auf das Web-Viewport-Zielmaß begrenzen (spart Encodezeit/Bytes)
                const int maxDim = 1600;
                byte[] png;
                int w, h;
                // Cloning and encoding run under _imageLock, the same lock Dispose takes before
                // freeing _processedImage.
                lock (_imageLock)
                {
                    if (_processedImage == null) return;
                    // w and h stay the full-size dimensions. The page receives them as text, not
                    // the preview's scaled size.
                    w = _processedImage.Width; h = _processedImage.Height;
                    using var view = _processedImage.Clone(ctx =>
                    {
                        if (w > maxDim || h > maxDim)
                        {
                            double s = Math.Min((double)maxDim / w, (double)maxDim / h);
                            ctx.Resize((int)(w * s), (int)(h * s));
                        }
                    });
                    using var ms = new MemoryStream();
                    view.SaveAsPng(ms);
                    png = ms.ToArray();
                }
                // Published before the message is posted, so a request caused by the message gets
                // this PNG.
                _previewPng = png;
                int v = ++_previewVersion;
                var dims = $"{w} × {h}";
                // Message shape: {"type":"preview","v":n,"dims":"W × H"}; for example v 3 with
                // dims "4000 × 2000".
                _webView.CoreWebView2.PostWebMessageAsJson(
                    $"{{\"type\":\"preview\",\"v\":{v},\"dims\":\"{dims}\"}}");
            }
            catch (Exception ex) { _host.LogError("[BetterPicture] PushWebPreview fehlgeschlagen.", ex); }
        }
        #endregion

        // --- Randloses Fenster: Größenänderung über die Fensterkanten ---
        protected override void WndProc(ref Message m)
        {
            const int WM_NCHITTEST = 0x0084, HTCLIENT = 1,
                      HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
                      HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
            // Only a borderless window in normal state gets edge resizing. Maximized windows and
            // windows with a border fall through to default handling.
            if (m.Msg == WM_NCHITTEST && FormBorderStyle == FormBorderStyle.None
                && WindowState == FormWindowState.Normal)
            {
                // The default hit result is computed first, so only points that land in the client
                // area are reinterpreted. Any other result is returned unchanged.
                base.WndProc(ref m);
                if ((int)m.Result == HTCLIENT)
                {
                    // The band width scales with DPI: 7 px at scale 1.0, and 10 px at 1.5 because
                    // 10.5 is truncated.
                    int band = (int)(7f * (_host?.DpiScale ?? 1f));
                    // For WM_NCHITTEST, LParam holds screen coordinates, x in the low 16 bits and
                    // y in the high 16 bits. The short casts keep them signed, so positions left
                    // of or above the primary screen stay negative.
                    int lp = unchecked((int)m.LParam.ToInt64());
                    var p = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                    bool l = p.X <= band, r = p.X >= ClientSize.Width - band;
                    bool t = p.Y <= band, b = p.Y >= ClientSize.Height - band;
                    // Corners are tested before edges, so a point in two bands gets diagonal
                    // sizing. Example: with band 7 on an 800-wide client, (795, 3) lies in both
                    // the top and the right band and returns HTTOPRIGHT.
                    if (t && l) { m.Result = (IntPtr)HTTOPLEFT; return; }
                    if (t && r) { m.Result = (IntPtr)HTTOPRIGHT; return; }
                    if (b && l) { m.Result = (IntPtr)HTBOTTOMLEFT; return; }
                    if (b && r) { m.Result = (IntPtr)HTBOTTOMRIGHT; return; }
                    if (l) { m.Result = (IntPtr)HTLEFT; return; }
                    if (r) { m.Result = (IntPtr)HTRIGHT; return; }
                    if (t) { m.Result = (IntPtr)HTTOP; return; }
                    if (b) { m.Result = (IntPtr)HTBOTTOM; }
                }
                // Returns even when no band matched. m.Result then keeps the default value, and
                // base.WndProc is not called a second time.
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Stores the paths, creates the helpers and picks the mode. An image inside
        /// _savePathHdrRaw keeps its decoded source in _hdrSourceImage and takes HDR parameters
        /// from its JSON sidecar; any other image is decoded straight into _baseImage. After the UI
        /// is built, Load rebuilds the HDR base image, reads EXIF, records the initial undo state
        /// and renders.
        /// </summary>
        public EditorForm(IAddonHost host, string imagePath, string savePathEdited, string savePathProcessed, string savePathHdrRaw, string savePathHdrConfig, string addonExecutionPath, string addonDataPath)
        {
            _host = host;
            _originalImagePath = imagePath;
            _savePathEdited = savePathEdited;
            _savePathProcessed = savePathProcessed;
            _savePathHdrRaw = savePathHdrRaw;
            _savePathHdrConfig = savePathHdrConfig;
            _addonExecutionPath = addonExecutionPath;
            _addonDataPath = addonDataPath;
            _presetManager = new PresetManager(addonExecutionPath, addonDataPath);
            _imageAnalyzer = new ImageAnalyzer();
            _toolTip = new ToolTip();
            _watermarkManager = new WatermarkManager(this, addonExecutionPath, _host);
            _imageProcessor = new ImageProcessor();

            var currentDirectory = Path.GetDirectoryName(imagePath);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(imagePath);
            var jsonPath = Path.Combine(_savePathHdrConfig, fileNameWithoutExtension + ".json");

            // Compares the whole directory string and ignores only case, so an image in a
            // subfolder of the raw folder opens in normal mode.
            if (_savePathHdrRaw.Equals(currentDirectory, StringComparison.OrdinalIgnoreCase))
            {
                _isHdrProject = true;
                // The source stays decoded for the editor's lifetime and is re-encoded to PNG for
                // each rebuild.
                _hdrSourceImage = Image.Load(imagePath); // Load handles various formats
                _hdrParameters = new HDRParameters();
                if (File.Exists(jsonPath))
                {
                    try
                    {
                        // The sidecar holds an EditorHistoryState, but only its HdrParameters are
                        // used. A file without them keeps the default parameters.
                        var loadedState = JsonSerializer.Deserialize<EditorHistoryState>(File.ReadAllText(jsonPath));
                        if (loadedState?.HdrParameters != null) _hdrParameters = loadedState.HdrParameters;
                    }
                    catch (Exception ex)
                    {
                        _host.LogError($"Failed to load HDR project file '{jsonPath}'.", ex);
                        MessageBox.Show($"The project file '{Path.GetFileName(jsonPath)}' could not be read. It might be corrupt. The image will be loaded with default HDR settings.", "Project Load Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                // RebuildBaseImageFromHdr disposes this 1x1 image when it swaps in the tone-mapped
                // result during Load.
                _baseImage = new Image<Rgba64>(1, 1); // Placeholder, will be overwritten immediately
            }
            else
            {
                _isHdrProject = false;
                _hdrParameters = new HDRParameters();
                // Decoded straight to 16 bits per channel, so 8-bit sources are widened and the
                // pipeline and PNG export work at 16-bit precision.
                _baseImage = Image.Load<Rgba64>(imagePath);
            }

            _creativeDebounceTimer = new System.Windows.Forms.Timer { Interval = 250 };
            // Because TriggerCreativeRender restarts this timer on each change, only the last
            // change in a 250 ms burst renders.
            _creativeDebounceTimer.Tick += (s, e) => { _creativeDebounceTimer.Stop(); ApplyCreativeAdjustments(); };

            _hdrDebounceTimer = new System.Windows.Forms.Timer { Interval = 150 };
            // Each HDR parameter change restarts this timer, so the base image is rebuilt 150 ms
            // after the last change.
            _hdrDebounceTimer.Tick += (s, e) => { _hdrDebounceTimer.Stop(); HdrParameters_Changed(s, e); };

            InitializeComponent();
            HoloUI.ApplyTheme(this, _host);
            // Committed curve edits become undo steps, except while ApplyState is restoring
            // points.
            _curvesControl.CurveChangeCommitted += (s, e) => { if (!_isUndoRedoOperation) PushCurrentStateToUndoStack(false); };
            // Runs after the Load handler registered in InitializeComponent that starts WebView2.
            // The HDR base image is rebuilt before EXIF is read from it and before the initial
            // state is snapshotted and rendered.
            Load += async (s, e) =>
            {
                if (_isHdrProject)
                {
                    await RebuildBaseImageFromHdr();
                    _hdrTonemappingControl.SetParameters(_hdrParameters);
                }
                SetupSwitchButton();
                lock (_imageLock)
                {
                    _metadataManager.LoadExifData(_baseImage);
                }
                // Selecting an item raises SelectedIndexChanged, which runs
                // UpdateMetadataPanelState whenever the selection actually changes.
                _formatComboBox.SelectedItem = "PNG";
                UpdateMetadataPanelState();
                // The initial state is pushed without the duplicate check and stays at the bottom
                // of the stack; UpdateUndoRedoButtons keeps Undo disabled while it is the only
                // entry.
                PushCurrentStateToUndoStack(isInitialState: true);
                UpdateUndoRedoButtons();
                Activate();
                // Called directly rather than debounced, so the first result appears as soon as
                // the window loads.
                ApplyCreativeAdjustments();
            };

            // Pending HDR settings are written when the window closes. This is skipped when the
            // editor is being replaced by SwitchToEditor, or when closing moved or deleted the files.
            FormClosing += async (s, e) =>
            {
                // Save any pending HDR JSON changes to handle UI interactions without mouse-up.
                if (_isHdrProject && !_isSwitchingFile && File.Exists(_originalImagePath))
                {
                    await SaveHdrProjectFileAsync();
                }
            };
        }
        /// <summary>
        /// Shows the switch button only when the counterpart file exists. For an HDR project that
        /// is a same-named file in the Originals folder; otherwise it is a same-named file in the
        /// raw folder. It is called only from Load, so the click handler is attached once.
        /// </summary>
        private void SetupSwitchButton()
        {
            if (_isHdrProject)
            {
                // Example: for an edited folder X\Edited this gives X\Originals, a sibling of
                // Edited rather than a subfolder.
                var originalsPath = Path.Combine(Path.GetDirectoryName(_savePathEdited) ?? "", "Originals");
                var toneMappedPath = Path.Combine(originalsPath, Path.GetFileName(_originalImagePath));

                if (File.Exists(toneMappedPath))
                {
                    _btnSwitchVersion.Text = SafeT("bp.editor.button.switch_to_tonemapped", "Switch to ToneMapped");
                    _toolTip.SetToolTip(_btnSwitchVersion, SafeT("bp.editor.button.switch_to_tonemapped.tooltip", ""));
                    _btnSwitchVersion.Click += SwitchToToneMapped_Click;
                    _btnSwitchVersion.Visible = true;
                }
            }
            else
            {
                var rawFilePath = Path.Combine(_savePathHdrRaw, Path.GetFileName(_originalImagePath));

                if (File.Exists(rawFilePath))
                {
                    _btnSwitchVersion.Text = SafeT("bp.editor.button.switch_to_raw", "Switch to RAW");
                    _toolTip.SetToolTip(_btnSwitchVersion, SafeT("bp.editor.button.switch_to_raw.tooltip", ""));
                    _btnSwitchVersion.Click += SwitchToRaw_Click;
                    _btnSwitchVersion.Visible = true;
                }
            }
        }
        /// <summary>
        /// Checks again at click time, because the file can be moved or deleted after the button
        /// was shown. The page's 'switchRaw' message also comes here without any button check.
        /// </summary>
        private void SwitchToRaw_Click(object sender, EventArgs e)
        {
            var rawPath = Path.Combine(_savePathHdrRaw, Path.GetFileName(_originalImagePath));
            if (!File.Exists(rawPath))
            {
                MessageBox.Show("The associated RAW file could not be found.", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            SwitchToEditor(rawPath);
        }

        /// <summary>
        /// Builds the same Originals path as SetupSwitchButton and opens that file only if it still
        /// exists.
        /// </summary>
        private void SwitchToToneMapped_Click(object sender, EventArgs e)
        {
            var originalsPath = Path.Combine(Path.GetDirectoryName(_savePathEdited) ?? "", "Originals", Path.GetFileName(_originalImagePath));
            if (!File.Exists(originalsPath))
            {
                MessageBox.Show("The associated tone-mapped file could not be found.", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            SwitchToEditor(originalsPath);
        }


        /// <summary>
        /// Opens the given file in a new editor and closes this one. Close runs at once, while a
        /// pool thread waits 200 ms and then creates the new form on the UI thread of the first
        /// open form. _isSwitchingFile keeps this form's FormClosing from writing the HDR sidecar.
        /// </summary>
        private void SwitchToEditor(string imagePath)
        {
            _isSwitchingFile = true;

            // Prozess mit einer startvorbereitung starten
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                System.Threading.Thread.Sleep(200);
                // Die main Form finden und das neue fenster auf dem Haupt UI Thread aufrufen 
                var mainForm = Application.OpenForms.Cast<Form>().FirstOrDefault();
                // If no form is open when the pool thread looks, no new editor is created.
                if (mainForm != null)
                {
                    mainForm.Invoke(new Action(() =>
                    {
                        var newEditor = new EditorForm(_host, imagePath, _savePathEdited, _savePathProcessed, _savePathHdrRaw, _savePathHdrConfig, _addonExecutionPath, _addonDataPath);
                        newEditor.Show();
                    }));
                }
            });

            // Aktuelles editor Fenster schließen 
            Close();
        }

        /// <summary>
        /// Re-encodes the HDR source to PNG in memory and passes that stream with _hdrParameters to
        /// HDRProcessingService. The result is swapped into _baseImage under _imageLock, and the
        /// old base image is disposed. A null result leaves the previous base image in place, and
        /// exceptions reach the caller after the cursor has been reset.
        /// </summary>
        private async System.Threading.Tasks.Task RebuildBaseImageFromHdr()
        {
            if (!_isHdrProject || _hdrSourceImage == null) return;

            Cursor = Cursors.WaitCursor;
            try
            {
                using var memoryStream = new MemoryStream();
                await _hdrSourceImage.SaveAsync(memoryStream, new PngEncoder());
                // Rewound so the service reads the encoded data from its start.
                memoryStream.Position = 0;

                var newBaseImage = await HDRProcessingService.ProcessImageToMemoryAsync(memoryStream, _hdrParameters);
                if (newBaseImage != null)
                {
                    lock (_imageLock)
                    {
                        _baseImage.Dispose();
                        _baseImage = newBaseImage;
                    }
                }
            }
            finally
            {
                // reset the cursor on the UI thread while the form is still alive
                if (IsHandleCreated && !IsDisposed)
                    Invoke(new Action(() => Cursor = Cursors.Default));
            }
        }

        /// <summary>
        /// Writes the tonemapping control's current values as indented JSON in an
        /// EditorHistoryState whose other members are not set here. The name follows the image name
        /// without extension, as the constructor expects when it reads the sidecar. Write errors
        /// are only logged.
        /// </summary>
        private async System.Threading.Tasks.Task SaveHdrProjectFileAsync()
        {
            if (!_isHdrProject) return;
            var jsonPath = Path.Combine(_savePathHdrConfig, Path.GetFileNameWithoutExtension(_originalImagePath) + ".json");
            var projectState = new EditorHistoryState { HdrParameters = _hdrTonemappingControl.GetParameters() }; // Capture final state
            var options = new JsonSerializerOptions { WriteIndented = true };

            try
            {
                await File.WriteAllTextAsync(jsonPath, JsonSerializer.Serialize(projectState, options));
            }
            catch (Exception ex)
            {
                _host.LogError($"Failed to save HDR project file '{jsonPath}'.", ex);
            }
        }

        #region State Management (Undo/Redo)

        /// <summary>
        /// Snapshots all seven sliders under fixed keys, the curve points divided by the control's
        /// size minus one, and in HDR mode a copy of the HDR parameters. Example: on a 256 x 256
        /// control, point (255, 0) is stored as (1, 0) and (127.5, 127.5) as (0.5, 0.5). The
        /// divisor falls back to 1 when the control is one pixel or smaller.
        /// </summary>
        private EditorHistoryState GetCurrentState()
        {
            return new EditorHistoryState
            {
                SliderValues = new Dictionary<string, int>
                {
                    { "Saturation", _saturationSlider.Value },
                    { "Vibrance", _vibranceSlider.Value },
                    { "Sharpen", _sharpenSlider.Value },
                    { "Vignette", _vignetteSlider.Value },
                    { "Red", _redSlider.Value },
                    { "Green", _greenSlider.Value },
                    { "Blue", _blueSlider.Value }
                },
                CurvePoints = _curvesControl.GetPoints().Select(p => new PointF(
                    p.X / (_curvesControl.Width > 1 ? _curvesControl.Width - 1 : 1),
                    p.Y / (_curvesControl.Height > 1 ? _curvesControl.Height - 1 : 1)
                )).ToList(), // State stores curve points normalized.
                HdrParameters = _isHdrProject ? new HDRParameters(_hdrTonemappingControl.GetParameters()) : null
            };
        }
        /// <summary>
        /// Sets each creative slider to 0 and resets the curve under _isApplyingChange, so none of
        /// these writes renders. It then renders once and records the reset as an undo step. In HDR
        /// mode it also restores default tonemapping and rebuilds the base image before that
        /// render.
        /// </summary>
        private async void ResetToOriginalImage()
        {
            _isApplyingChange = true;
            try
            {
                // Reset Sliders
                SetSliderValue(_saturationSlider, 0);
                SetSliderValue(_vibranceSlider, 0);
                SetSliderValue(_sharpenSlider, 0);
                SetSliderValue(_vignetteSlider, 0);
                SetSliderValue(_redSlider, 0);
                SetSliderValue(_greenSlider, 0);
                SetSliderValue(_blueSlider, 0);

                // Reset Curves
                _curvesControl.ResetCurve();

                // Reset HDR if applicable
                if (_isHdrProject)
                {
                    _hdrParameters = new HDRParameters();
                    _hdrTonemappingControl.SetParameters(_hdrParameters);
                    await RebuildBaseImageFromHdr();
                }
            }
            finally
            {
                _isApplyingChange = false;
            }

            // The preset highlight is cleared because the values no longer match a chosen preset.
            _activePresetName = null;
            BuildPresetsUI();
            TriggerFinalCreativeRender();
            PushCurrentStateToUndoStack(isInitialState: false); // Add reset as new undo step
        }

        /// <summary>
        /// Writes a snapshot back into the controls. HDR parameters go first, and the rebuild is
        /// awaited so the render below uses the restored base; the sliders and the curve follow. A
        /// missing slider key falls back to 0, and curve points are scaled by the control's size
        /// minus one, the inverse of GetCurrentState. Undo and redo pass false because their stacks
        /// already hold the state.
        /// </summary>
        private async void ApplyState(EditorHistoryState state, bool addToUndoStack = true)
        {
            _isUndoRedoOperation = true;
            try
            {
                // A snapshot without HDR parameters leaves the current tonemapping as it is.
                if (_isHdrProject && state.HdrParameters != null)
                {
                    _hdrParameters = new HDRParameters(state.HdrParameters);
                    _hdrTonemappingControl.SetParameters(_hdrParameters);
                    await RebuildBaseImageFromHdr();
                }

                SetSliderValue(_saturationSlider, state.SliderValues.GetValueOrDefault("Saturation", 0));
                SetSliderValue(_vibranceSlider, state.SliderValues.GetValueOrDefault("Vibrance", 0));
                SetSliderValue(_sharpenSlider, state.SliderValues.GetValueOrDefault("Sharpen", 0));
                SetSliderValue(_vignetteSlider, state.SliderValues.GetValueOrDefault("Vignette", 0));
                SetSliderValue(_redSlider, state.SliderValues.GetValueOrDefault("Red", 0));
                SetSliderValue(_greenSlider, state.SliderValues.GetValueOrDefault("Green", 0));
                SetSliderValue(_blueSlider, state.SliderValues.GetValueOrDefault("Blue", 0));

                // Convert normalized points to absolute points
                var absolutePoints = state.CurvePoints.Select(p => new PointF(
                    p.X * (_curvesControl.Width - 1),
                    p.Y * (_curvesControl.Height - 1)
                )).ToList();
                _curvesControl.SetPoints(absolutePoints);
            }
            finally
            {
                _isUndoRedoOperation = false;
            }

            TriggerFinalCreativeRender();
            if (addToUndoStack)
            {
                PushCurrentStateToUndoStack(isInitialState: false);
            }
        }

        /// <summary>
        /// IsEqualTo compares with the top of the stack, so a mouse-up or commit without a real
        /// change adds nothing. Each accepted push empties the redo stack, so states undone before
        /// a new edit can no longer be redone.
        /// </summary>
        private void PushCurrentStateToUndoStack(bool isInitialState = false)
        {
            var currentState = GetCurrentState();

            // Avoid pushing an identical state, unless it's the very first state
            if (!isInitialState && _undoStack.Any() && currentState.IsEqualTo(_undoStack.Peek()))
            {
                return;
            }

            _undoStack.Push(currentState);
            _redoStack.Clear(); // Clear redo stack whenever a new action is performed
            UpdateUndoRedoButtons();
        }

        #endregion State Management (Undo/Redo)

        #region Update / Apply

        /// <summary>
        /// Stop followed by Start restarts the 250 ms countdown, so the render happens 250 ms after
        /// the last call of a burst.
        /// </summary>
        private void TriggerCreativeRender()
        {
            _creativeDebounceTimer.Stop();
            _creativeDebounceTimer.Start();
        }


        /// <summary>
        /// Cancels a pending debounced render and renders at once. Used for committed changes such
        /// as mouse-up, typed values, presets, reset and undo.
        /// </summary>
        private void TriggerFinalCreativeRender()
        {
            _creativeDebounceTimer.Stop();
            ApplyCreativeAdjustments();
        }
        /// <summary>
        /// This renders the adjustments and updates the picture box, histogram and web preview. A
        /// call made while a render is running restarts the debounce, so it renders after that
        /// render. Calls made while a reset or preset writes its values return at once.
        /// </summary>
        private async void ApplyCreativeAdjustments()
        {
            if (_isApplyingChange) return;
            // A call made during a render is deferred, not dropped: it restarts the timer, and the
            // timer retries every 250 ms until the running render has finished.
            if (_isRendering) { TriggerCreativeRender(); return; }
            _isRendering = true;

            try
            {
                Cursor = Cursors.WaitCursor;
                // The state, including the curve lookup table, is read on the UI thread before the
                // work moves to the pool.
                var currentState = GetCurrentStateAsEditorState();
                // The adjustments run on a pool thread from _baseImage. The previous
                // _processedImage stays in place, for export, until the new one replaces it.
                var previousImage = _processedImage;
                _processedImage = await Task.Run(() => _imageProcessor.ApplyAdjustments(_baseImage, currentState, true));
                previousImage?.Dispose(); // Alte Version des Bildes freigeben
                // The watermark is drawn only onto an 8-bit copy for display, so _processedImage
                // stays unmarked. Export applies the watermark separately.
                Image<Rgba32> displayImage = await Task.Run(() =>
                {
                    var img = _processedImage.CloneAs<Rgba32>();
                    _watermarkManager.ApplyWatermark(img);
                    return img;
                });
                // PictureBox und Histogramm auf dem UI-Thread aktualisieren
                if (IsHandleCreated && !IsDisposed)
                {
                    // Invoke runs the updates on the UI thread and waits for them.
                    // UpdatePictureBox takes ownership of displayImage and disposes it after
                    // copying.
                    Invoke(new Action(() =>
                    {
                        UpdatePictureBox(displayImage);
                        UpdateHistogram(_processedImage);
                        PushWebPreview();
                    }));
                }
                else
                {
                    // With the window gone, nothing takes the display copy, so it is disposed
                    // here.
                    displayImage.Dispose();
                }
            }
            finally
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    Invoke(new Action(() => Cursor = Cursors.Default));
                }
                // Cleared last, after the cursor reset, so a render retried by the timer can then
                // start.
                _isRendering = false;
            }
        }

        /// <summary>
        /// Runs from the 150 ms HDR debounce: it reads the control's parameters, rebuilds the base
        /// image and renders on top of it at once. Changes made while ApplyState restores a
        /// snapshot are skipped.
        /// </summary>
        private async void HdrParameters_Changed(object sender, EventArgs e)
        {
            if (_isUndoRedoOperation) return;
            _hdrParameters = _hdrTonemappingControl.GetParameters();
            await RebuildBaseImageFromHdr();
            ApplyCreativeAdjustments();
        }

        /// <summary>
        /// Runs when an HDR change is committed: it saves the sidecar JSON first, then records an
        /// undo step.
        /// </summary>
        private async void HdrParameters_ChangeCommitted(object sender, EventArgs e)
        {
            if (_isUndoRedoOperation) return;
            await SaveHdrProjectFileAsync();
            PushCurrentStateToUndoStack(false);
        }

        /// <summary>
        /// EXIF editing and the JPG quality group are enabled only when JPG is selected; otherwise
        /// the metadata panel is disabled and shows an explanatory tooltip. Choosing JPG reloads
        /// the EXIF fields from the base image under _imageLock.
        /// </summary>
        private void UpdateMetadataPanelState()
        {
            var isJpeg = _formatComboBox.SelectedItem?.ToString() == "JPG";
            _metadataPanel.Enabled = isJpeg;
            // The slider sits in a TableLayoutPanel inside a GroupBox, so Parent.Parent is the
            // titled group to show or hide.
            if (_jpegQualitySlider.Parent?.Parent != null)
            {
                _jpegQualitySlider.Parent.Parent.Visible = isJpeg;
            }
            if (!isJpeg)
            {
                _toolTip.SetToolTip(this._metadataPanel, SafeT("bp.editor.metadata.disabled_tooltip", "Metadata is fully supported for JPG format only."));
            }
            else
            {
                _toolTip.SetToolTip(this._metadataPanel, null);
                lock (_imageLock)
                {
                    _metadataManager.LoadExifData(_baseImage);
                }
            }
        }

        private void UpdateUndoRedoButtons()
        {
            // Example: the initial state plus two edits gives three entries and enables Undo.
            // After two undos one entry is left and Undo is disabled again.
            _undoButton.Enabled = _undoStack.Count > 1; // Enable only if there is more than the initial state
            _redoButton.Enabled = _redoStack.Any();
        }

        /// <summary>
        /// Rebuilds the preset chips from PresetManager whenever the active preset changes. The
        /// chip whose name equals _activePresetName is marked active, user presets get their own
        /// accent, and the create button is added last.
        /// </summary>
        private void BuildPresetsUI()
        {
            // The old buttons are disposed, so rebuilding does not leak their handles.
            var oldButtons = _presetsContentPanel.Controls.Cast<Control>().ToList();
            _presetsContentPanel.Controls.Clear();
            oldButtons.ForEach(b => b.Dispose());
            foreach (var preset in _presetManager.Presets)
            {
                var isActive = preset.Name == _activePresetName;
                // Each name is looked up as a translation key. Without a translation, the text
                // after the last dot is shown; for example 'bp.preset.cinematic' shows
                // 'cinematic'.
                var buttonText = SafeT(preset.Name, preset.Name.Split('.').LastOrDefault() ?? "Preset");
                // The lambda captures this iteration's preset, so each chip applies its own
                // preset.
                var button = CreateActionButton(buttonText, (s, e) => ApplyPreset(preset), preset.IsUserPreset, isActive);
                _toolTip.SetToolTip(button, SafeT(preset.Tooltip, "No description available."));
                _presetsContentPanel.Controls.Add(button);
            }

            var createButton = CreateActionButton(SafeT("bp.editor.button.create_preset", "+ Create New Preset"), CreatePreset_Click);
            _presetsContentPanel.Controls.Add(createButton);
        }

        /// <summary>
        /// Builds the processor's input from the live slider values and the curve's lookup table.
        /// GetCurrentState, by contrast, stores curve points for undo.
        /// </summary>
        private EditorState GetCurrentStateAsEditorState()
        {
            return new EditorState
            {
                Saturation = _saturationSlider.Value,
                Vibrance = _vibranceSlider.Value,
                Sharpen = _sharpenSlider.Value,
                Vignette = _vignetteSlider.Value,
                Red = _redSlider.Value,
                Green = _greenSlider.Value,
                Blue = _blueSlider.Value,
                CurvesLUT = _curvesControl.GetLUT()
            };
        }

        #endregion Update / Apply

        #region UI Interaction

        /// <summary>
        /// Copies an 8-bit RGBA image row by row into a new 32-bit GDI+ bitmap of the same size. It
        /// then swaps the bitmap into the picture box and disposes both the previous bitmap and the
        /// input image. A null input clears the box.
        /// </summary>
        private unsafe void UpdatePictureBox(Image<Rgba32> newImage)
        {
            if (newImage == null)
            {
                _pictureBox.Image?.Dispose();
                _pictureBox.Image = null;
                return;
            } // Der alte Behälter wird sicher freigegeben.

            // Erstelle IMMER einen neuen, frischen Bitmap-Behälter exakt der neuen Bildgröße
            var resultBitmap = new Bitmap(newImage.Width, newImage.Height, PixelFormat.Format32bppPArgb);
            var bmpData = resultBitmap.LockBits(new Rectangle(0, 0, resultBitmap.Width, resultBitmap.Height), ImageLockMode.WriteOnly, resultBitmap.PixelFormat);
            try
            {
                newImage.ProcessPixelRows(accessor =>
                {
                    for (var y = 0; y < accessor.Height; y++)
                    {
                        // Stride can be larger than Width x 4, so each row starts at Scan0 plus y
                        // times Stride.
                        var ptr = (byte*)bmpData.Scan0 + (y * bmpData.Stride);
                        var pixelRow = accessor.GetRowSpan(y);
                        for (var x = 0; x < accessor.Width; x++)
                        {
                            // GDI+ 32-bit pixel formats store bytes in B, G, R, A order in memory,
                            // so the RGBA channels are reordered here.
                            ptr[x * 4 + 0] = pixelRow[x].B;
                            ptr[x * 4 + 1] = pixelRow[x].G;
                            ptr[x * 4 + 2] = pixelRow[x].R;
                            ptr[x * 4 + 3] = pixelRow[x].A;
                        }
                    }
                });
            }
            finally
            {
                resultBitmap.UnlockBits(bmpData);
            }

            // The previous bitmap is released only after its replacement is complete.
            _pictureBox.Image?.Dispose();
            _pictureBox.Image = resultBitmap;

            // The caller hands over ownership, so newImage must not be used after this call.
            newImage.Dispose();
        }

        /// <summary>
        /// Counts 8-bit channel values over a copy scaled to 256 pixels wide; a height of 0 keeps
        /// the aspect ratio. The three 256-bin arrays go to the histogram control. Example: a 4000
        /// x 2000 image is counted over 256 x 128 = 32768 pixels per channel.
        /// </summary>
        private void UpdateHistogram(Image<Rgba64> sourceImage)
        {
            if (sourceImage == null) return;
            // Clone and resize for performance
            using var histogramImage = sourceImage.Clone(ctx => ctx.Resize(256, 0)); // Resize to 256 width, maintain aspect ratio
            using var image32 = histogramImage.CloneAs<Rgba32>();

            var rHist = new long[256];
            var gHist = new long[256];
            var bHist = new long[256];

            image32.ProcessPixelRows(accessor =>
            {
                for (var y = 0; y < accessor.Height; y++)
                {
                    var pixelRow = accessor.GetRowSpan(y);
                    for (var x = 0; x < pixelRow.Length; x++)
                    {
                        ref var pixel = ref pixelRow[x];
                        rHist[pixel.R]++;
                        gHist[pixel.G]++;
                        bHist[pixel.B]++;
                    }
                }
            });

            _histogramControl.UpdateHistogram(rHist, gHist, bHist);
        }

        /// <summary>
        /// Turns TopMost off while a modal dialog is open, so the dialog is not covered by this
        /// always-on-top window. The finally block restores TopMost even when ShowDialog throws.
        /// </summary>
        public DialogResult ShowDialogTemporarily(Form dialog)
        {
            TopMost = false;
            try
            {
                return dialog.ShowDialog(this);
            }
            finally
            {
                TopMost = true;
            }
        }

        /// <summary>
        /// Clamps and writes a value, then updates the text box stored in the slider's Tag. Setting
        /// Value can raise ValueChanged, whose handler does nothing under _isApplyingChange and
        /// skips rendering under _isUndoRedoOperation.
        /// </summary>
        private void SetSliderValue(HoloSlider slider, int value)
        {
            slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
            if (slider.Tag is TextBox valueBox)
            {
                valueBox.Text = slider.Value.ToString();
            }
        }

        /// <summary>
        /// Returns the host's translation unless it is empty or equal to the key, which counts as
        /// missing. Example: an untranslated 'bp.editor.title' yields 'BetterPicture Editor'.
        /// </summary>
        private string SafeT(string key, string fallback = "")
        {
            var s = _host.T(key);
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }

        #endregion UI Interaction


        #region UI Events

        #region Dispose

        /// <summary>
        /// Releases the timers, images and histogram control under _imageLock, the lock
        /// PushWebPreview and the EXIF reads take before using an image.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_imageLock)
                {
                    _hdrDebounceTimer?.Dispose();
                    _creativeDebounceTimer?.Dispose();
                    _baseImage?.Dispose();
                    _processedImage?.Dispose();
                    _pictureBox?.Image?.Dispose();
                    _histogramControl?.Dispose();
                    _hdrSourceImage?.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #endregion Dispose

        #region FormatComboBox

        private void FormatComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateMetadataPanelState();
        }

        #endregion FormatComboBox

        #region Actions

        /// <summary>
        /// The top entry is the current state, so it moves to redo and the entry below it is
        /// applied. Example: undo [A, B, C] with C on top becomes [A, B], redo holds C, and B is
        /// shown.
        /// </summary>
        private void Undo_Click(object sender, EventArgs e)
        {
            if (_undoStack.Count > 1)
            {
                var currentState = _undoStack.Pop();
                _redoStack.Push(currentState);
                var previousState = _undoStack.Peek();
                ApplyState(previousState, addToUndoStack: false);
                UpdateUndoRedoButtons();
            }
        }

        /// <summary>
        /// Moves the newest undone state back onto the undo stack and applies it without pushing
        /// again, so the top of the undo stack matches what is shown.
        /// </summary>
        private void Redo_Click(object sender, EventArgs e)
        {
            if (_redoStack.Any())
            {
                var nextState = _redoStack.Pop();
                _undoStack.Push(nextState);
                ApplyState(nextState, addToUndoStack: false);
                UpdateUndoRedoButtons();
            }
        }

        #endregion Actions

        #region Presets

        /// <summary>
        /// Builds a user preset in three steps. It refuses when every slider is 0 and the curve is
        /// the default, lets the user choose which adjustments to include, then asks for a name and
        /// saves. Curve points are stored normalized, as in undo snapshots, and the saved preset
        /// becomes the highlighted one.
        /// </summary>
        private void CreatePreset_Click(object sender, EventArgs e)
        {
            // Get current state
            var currentAdjustments = new Dictionary<string, int>
            {
                { "Saturation", _saturationSlider.Value }, { "Vibrance", _vibranceSlider.Value }, { "Sharpen", _sharpenSlider.Value },
                { "Vignette", _vignetteSlider.Value }, { "Red", _redSlider.Value }, { "Green", _greenSlider.Value }, { "Blue", _blueSlider.Value }
            };
            var currentCurvePoints = _curvesControl.GetPoints();

            // Check if a preset can even be created
            var isDefaultCurve = currentCurvePoints.Count == 2 &&
                Math.Abs(currentCurvePoints[0].X - 0f) < 0.00001f && Math.Abs(currentCurvePoints[0].Y - (_curvesControl.Height - 1)) < 0.00001f &&
                Math.Abs(currentCurvePoints[1].X - (_curvesControl.Width - 1)) < 0.00001f && Math.Abs(currentCurvePoints[1].Y - 0f) < 0.00001f;

            if (currentAdjustments.All(v => v.Value == 0) && isDefaultCurve)
            {
                MessageBox.Show(this, "No adjustments have been made to save as a preset.", "No Adjustments", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Show the selection dialog first
            using (var selectionForm = new PresetSelectionForm(_host, currentAdjustments, !isDefaultCurve))
            {
                if (ShowDialogTemporarily(selectionForm) != DialogResult.OK)
                {
                    return;
                }

                var selectedAdjustments = selectionForm.SelectedAdjustments;
                // Confirming the selection with nothing ticked also ends the action without
                // saving.
                if (!selectedAdjustments.Any()) return;

                // Filter values based on selection
                var values = currentAdjustments.Where(kvp => selectedAdjustments.Contains(kvp.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                // Filter curve points if selected
                List<PointF> curvePoints = null;
                if (selectedAdjustments.Contains("Curves"))
                {
                    // Normalize the curve points
                    curvePoints = currentCurvePoints.Select(p => new PointF(p.X / (_curvesControl.Width - 1), p.Y / (_curvesControl.Height - 1))).ToList();
                }

                // Now, show the name form
                using (var nameForm = new PresetNameForm(_host))
                {
                    if (ShowDialogTemporarily(nameForm) != DialogResult.OK) return;

                    try
                    {
                        // When curves were not selected, an empty point list is saved.
                        _presetManager.SaveUserPreset(nameForm.PresetName, values, curvePoints ?? []);
                        _activePresetName = nameForm.PresetName;
                        BuildPresetsUI();
                        PushCurrentStateToUndoStack(isInitialState: false);
                        _host.LogInfo($"[BetterPicture] User preset '{nameForm.PresetName}' saved.");
                    }
                    catch (InvalidDataException ex)
                    {
                        // An InvalidDataException from PresetManager is reported as a corrupt
                        // preset file. Any other exception shows its message through the formatted
                        // error text.
                        _host.LogError("[BetterPicture] Failed to save user preset due to corrupt file.", ex);
                        MessageBox.Show(this, _host.T("bp.editor.preset.save_error_corrupt"), _host.T("bp.editor.preset.save_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch (Exception ex)
                    {
                        _host.LogError("[BetterPicture] An unexpected error occurred while saving the user preset.", ex);
                        MessageBox.Show(this, string.Format(_host.T("bp.editor.preset.save_error_unexpected"), ex.Message), _host.T("bp.editor.preset.save_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        #endregion Presets

        #region AI Actions

        /// <summary>
        /// Analyzes a copy of the base image on a pool thread and applies the suggested values as a
        /// new undo step through ApplyState. The copy is taken under _imageLock, the lock an HDR
        /// rebuild holds while it swaps and disposes the base image.
        /// </summary>
        private async void AutoAdjust_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                // Deactivate any active preset, as auto-adjust is a new "custom" state
                _activePresetName = null;
                BuildPresetsUI();

                _host.LogInfo("[BetterPicture] Starting intelligent analysis...");
                Image<Rgba64> imageForAnalysis;
                lock (_imageLock)
                {
                    imageForAnalysis = _baseImage.Clone();
                }
                var analysisResult = await Task.Run(() => _imageAnalyzer.AnalyzeImage(imageForAnalysis));
                imageForAnalysis.Dispose();

                _host.LogInfo("[BetterPicture] --- Analysis Report ---");
                _host.LogInfo($"[BetterPicture] -> Suggested adjustments: {string.Join(", ", analysisResult.Adjustments.Select(kvp => $"{kvp.Key}={kvp.Value}"))}");

                // Construct the new state from the analysis result
                var newState = new EditorHistoryState();

                // Populate slider values from analysis
                newState.SliderValues["Saturation"] = analysisResult.Adjustments["Saturation"];
                // Vignette is not taken from the analysis; ApplyState uses 0 for it when the new
                // state holds no value under that key.
                newState.SliderValues["Vibrance"] = analysisResult.Adjustments["Vibrance"];
                newState.SliderValues["Sharpen"] = analysisResult.Adjustments["Sharpen"];
                newState.SliderValues["Red"] = analysisResult.Adjustments["Red"];
                newState.SliderValues["Green"] = analysisResult.Adjustments["Green"];
                newState.SliderValues["Blue"] = analysisResult.Adjustments["Blue"];

                // Populate curve points if they exist
                if (analysisResult.CurvePoints != null && analysisResult.CurvePoints.Any())
                {
                    // Without suggested points, the new state's own initial curve points are
                    // applied.
                    newState.CurvePoints = analysisResult.CurvePoints;
                }

                ApplyState(newState);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        #endregion AI Actions

        #region Save

        /// <summary>
        /// This exports the processed image with EXIF data and the watermark to the edited folder.
        /// The button stays disabled until the export finishes, so neither a second click nor the
        /// page's export can start a parallel save.
        /// </summary>
        private async void SaveButton_Click(object sender, EventArgs e)
        {
            if (_processedImage == null || !_saveButton.Enabled) return;

            _saveButton.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Export works on a clone, so EXIF and watermark steps do not touch
                // _processedImage, which a render may replace meanwhile.
                var imageToSave = _processedImage.Clone();

                _metadataManager.SetExifData(imageToSave);

                // Mit dem Wasserzeichen direkt vor dem Speichern arbeiten
                using (var imageWithWatermark = imageToSave.CloneAs<Rgba32>())
                {
                    _watermarkManager.ApplyWatermark(imageWithWatermark);

                    // Dispose original Image<Rgba64> imageToSave
                    imageToSave.Dispose();
                    // Set imageToSave to the clone with watermark so subsequent save logic uses the watermarked version
                    imageToSave = imageWithWatermark.CloneAs<Rgba64>();
                }

                // Control values are read here on the UI thread before the encoding moves to a
                // pool thread.
                var quality = _jpegQualitySlider.Value;
                var selectedFormat = _formatComboBox.SelectedItem?.ToString() ?? "PNG";

                var savedPath = await Task.Run(() =>
                    SaveImage(imageToSave, Path.GetFileNameWithoutExtension(_originalImagePath),
                              _savePathEdited, selectedFormat, quality));

                imageToSave.Dispose();

                // SaveImage logs its own exception and returns null, which shows the error dialog
                // here.
                if (savedPath != null)
                {
                    _host.LogInfo($"[BetterPicture] Edited image saved to: {savedPath}");
                    NotificationManager.ShowMessage(_host, _host.T("bp.editor.notify.saved"));
                }
                else
                {
                    MessageBox.Show(this, _host.T("bp.editor.save.error_file"), _host.T("bp.editor.save.error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                Cursor = Cursors.Default;
                _saveButton.Enabled = true;
            }
        }

        #endregion Save

        #region Close

        /// <summary>
        /// When the original still exists, a dialog asks what to do with it. Yes moves it into the
        /// processed folder, together with the HDR JSON and raw file in HDR mode; No deletes them;
        /// Cancel only closes. Each outcome ends in Close, and a failed move or delete is logged
        /// and shown before closing.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            if (File.Exists(_originalImagePath))
            {
                using (var saveDialog = new SaveActionDialog(_host))
                {
                    var result = ShowDialogTemporarily(saveDialog);

                    if (result == DialogResult.Cancel)
                    {
                        Close();
                        return;
                    }

                    var fileName = Path.GetFileName(_originalImagePath);
                    var jsonFileName = Path.GetFileNameWithoutExtension(_originalImagePath) + ".json";
                    var jsonPathInHdrConfig = Path.Combine(_savePathHdrConfig, jsonFileName);
                    var rawPathInHdrRaw = Path.Combine(_savePathHdrRaw, fileName);

                    try
                    {
                        if (result == DialogResult.Yes)
                        {
                            Directory.CreateDirectory(_savePathProcessed);
                            // File.Move throws when a file of that name already exists in the
                            // target folder; the catch below reports that.
                            File.Move(_originalImagePath, Path.Combine(_savePathProcessed, fileName));

                            if (_isHdrProject && File.Exists(jsonPathInHdrConfig))
                            {
                                // The json itself is the sidecar here — it belongs next to its original in
                                // Processed, not in a separate 'HDR Config' subfolder.
                                File.Move(jsonPathInHdrConfig, Path.Combine(_savePathProcessed, Path.GetFileName(jsonPathInHdrConfig)));
                            }

                            if (_isHdrProject && File.Exists(rawPathInHdrRaw))
                            {
                                var hdrRawPath = Path.Combine(_savePathProcessed, "HDR Raw");
                                Directory.CreateDirectory(hdrRawPath);
                                // The raw file goes into an 'HDR Raw' subfolder of the processed
                                // folder and keeps its file name.
                                File.Move(rawPathInHdrRaw, Path.Combine(hdrRawPath, fileName));
                            }
                        }
                        else if (result == DialogResult.No)
                        {
                            File.Delete(_originalImagePath);
                            if (_isHdrProject && File.Exists(jsonPathInHdrConfig))
                            {
                                File.Delete(jsonPathInHdrConfig);
                            }
                            if (_isHdrProject && File.Exists(rawPathInHdrRaw))
                            {
                                File.Delete(rawPathInHdrRaw);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure with any result other than Yes is reported with the delete
                        // message.
                        var messageKey = (result == DialogResult.Yes) ? "bp.editor.save.error_move" : "bp.editor.save.error_delete";
                        _host.LogError("[BetterPicture] Error processing original file package.", ex);
                        MessageBox.Show(this, _host.T(messageKey), _host.T("bp.editor.save.error_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }

            Close();
        }

        #endregion Close

        #region Preset Apply (Live mode)

        /// <summary>
        /// Writes the preset's curve and slider values under _isApplyingChange, so no write renders
        /// or clears the highlight. It then marks the preset active, renders once and records an
        /// undo step. Normalized points are scaled to the control size, and a preset without points
        /// resets the curve.
        /// </summary>
        private void ApplyPreset(Preset preset)
        {
            _isApplyingChange = true;
            try
            {
                // Apply curve points
                if (preset.CurvePoints != null && preset.CurvePoints.Any())
                {
                    // Convert normalized points back to absolute points for the control
                    var absolutePoints = preset.CurvePoints.Select(p => new PointF(
                        p.X * (_curvesControl.Width - 1),
                        p.Y * (_curvesControl.Height - 1)
                    )).ToList();
                    _curvesControl.SetPoints(absolutePoints);
                }
                else
                {
                    _curvesControl.ResetCurve(); // Reset curve if the preset doesn't define one
                }

                // Update sliders without triggering slider-specific logic
                SetSliderValue(_saturationSlider, _presetManager.GetValue(preset, "Saturation"));
                SetSliderValue(_vibranceSlider, _presetManager.GetValue(preset, "Vibrance"));
                SetSliderValue(_vignetteSlider, _presetManager.GetValue(preset, "Vignette"));
                SetSliderValue(_sharpenSlider, _presetManager.GetValue(preset, "Sharpen"));
                SetSliderValue(_redSlider, _presetManager.GetValue(preset, "Red"));
                SetSliderValue(_greenSlider, _presetManager.GetValue(preset, "Green"));
                SetSliderValue(_blueSlider, _presetManager.GetValue(preset, "Blue"));
            }
            finally
            {
                _isApplyingChange = false;
            }

            _activePresetName = preset.Name;
            BuildPresetsUI(); // Refresh to highlight the active preset
            TriggerFinalCreativeRender(); // Trigger render only after the preset was applied
            PushCurrentStateToUndoStack(isInitialState: false);
        }

        #endregion Preset Apply (Live mode)

        #region Watermark Events

        private void PictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            _watermarkManager.HandleMouseDown(e, _pictureBox.ClientSize, new SixLabors.ImageSharp.Size(_baseImage.Width, _baseImage.Height));
        }

        private void PictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            // Only a left-button drag with the watermark enabled moves it; the pixel readout below
            // updates on every move.
            if (e.Button == MouseButtons.Left && _watermarkManager.IsEnabled)
            {
                _watermarkManager.HandleMouseMove(e, _pictureBox.ClientSize, new SixLabors.ImageSharp.Size(_baseImage.Width, _baseImage.Height));
                // Dragging renders on every move so the watermark tracks the cursor. Overlapping
                // renders are deferred by the guard in ApplyCreativeAdjustments.
                ApplyCreativeAdjustments(); // Direkter Aufruf (also NICHT entprellt), damit das Wasserzeichen flüssig der Maus folgt
            }
            UpdatePixelValueLabel(e.Location);
        }

        private void PictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            // Each mouse-up, watermark or not, forces a final render and a snapshot. The duplicate
            // check keeps a plain click from adding an undo step.
            _watermarkManager.HandleMouseUp();
            TriggerFinalCreativeRender();
            PushCurrentStateToUndoStack(false);
        }

        #endregion Watermark Events

        #region Save

        /// <summary>
        /// Saves the given image to a new timestamped file in the target directory.
        /// Returns the full path of the saved file, or null on failure.
        /// The watermark is applied before this method is called.
        /// </summary>
        private string SaveImage(Image<Rgba64> image, string prefix, string targetFolder, string format, int quality)
        {
            try
            {
                Directory.CreateDirectory(targetFolder);
                // Any format other than JPG, compared case-insensitively, is written as PNG.
                var formatExtension = format.Equals("JPG", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ".png";
                // Example: prefix 'shot' saved as JPG becomes 'shot_edited_', then 14 digits of
                // local time from year to second, then '.jpg'.
                var fileName = $"{prefix}_edited_{DateTime.Now:yyyyMMddHHmmss}{formatExtension}";
                var fullPath = Path.Combine(targetFolder, fileName);

                if (formatExtension == ".jpg")
                {
                    // JPEG is 8-bit only, so convert to Rgba32 before encoding.
                    using var image32 = image.CloneAs<Rgba32>();
                    image32.Save(fullPath, new JpegEncoder { Quality = quality });
                }
                else // PNG
                {
                    var encoder = new PngEncoder
                    {
                        BitDepth = PngBitDepth.Bit16, // Explicitly save as 16-bit, regardless of input
                        CompressionLevel = PngCompressionLevel.BestCompression
                    };
                    // PNG keeps the 16-bit channels of the Rgba64 image.
                    image.Save(fullPath, encoder);
                }
                return fullPath;
            }
            catch (Exception ex)
            {
                _host.LogError($"[BetterPicture] Error saving screenshot to {targetFolder}.", ex);
                return null;
            }
        }
        #endregion Save
        #region 16-Bit Info
        /// <summary>
        /// Maps the cursor from the zoomed picture box to a pixel of _processedImage and shows its
        /// 16-bit R, G and B values. Example: in a 1000-wide display rectangle starting at x 100, a
        /// cursor at x 600 gives relX 0.5, which is column 2000 of a 4000-wide image.
        /// </summary>
        private void UpdatePixelValueLabel(Point mouseLocation)
        {
            try
            {
                if (_processedImage == null || _pictureBox.Image == null) return;

                // Get image dimensions within PictureBox
                var displayRect = GetImageDisplayRectangle();
                if (!displayRect.Contains(mouseLocation))
                {
                    _pixelValueLabel.Text = "16-Bit: -";
                    return;
                }

                // Calculate corresponding pixel coordinates in the original image
                var relX = (float)(mouseLocation.X - displayRect.X) / displayRect.Width;
                var relY = (float)(mouseLocation.Y - displayRect.Y) / displayRect.Height;

                var imgX = (int)(relX * _processedImage.Width);
                var imgY = (int)(relY * _processedImage.Height);

                // Prüfung, dass innerhalb der Grenzen
                if (imgX >= 0 && imgX < _processedImage.Width && imgY >= 0 && imgY < _processedImage.Height)
                {
                    var pixelRgb = _processedImage[imgX, imgY];
                    _pixelValueLabel.Text = $"16-Bit: R:{pixelRgb.R} G:{pixelRgb.G} B:{pixelRgb.B}";
                }
            }
            catch (ObjectDisposedException)
            {
                // A render can dispose _processedImage between the checks and the pixel read; the
                // label then shows the placeholder again.
                _pixelValueLabel.Text = "16-Bit: -";
            }
        }
        /// <summary>
        /// Computes where PictureBoxSizeMode.Zoom draws the image: scaled by the smaller of the
        /// width and height ratios, then centred. Example: a 1600 x 900 image in a 1000 x 800 box
        /// gives ratio 0.625 and a 1000 x 562 rectangle at (0, 119).
        /// </summary>
        private Rectangle GetImageDisplayRectangle()
        {
            if (_pictureBox.Image == null) return Rectangle.Empty;

            var controlRect = _pictureBox.ClientRectangle;
            var imageSize = _pictureBox.Image.Size;
            var ratio = Math.Min((float)controlRect.Width / imageSize.Width, (float)controlRect.Height / imageSize.Height);

            var displayWidth = (int)(imageSize.Width * ratio);
            var displayHeight = (int)(imageSize.Height * ratio);
            var displayX = (controlRect.Width - displayWidth) / 2;
            var displayY = (controlRect.Height - displayHeight) / 2;

            return new Rectangle(displayX, displayY, displayWidth, displayHeight);
        }
        #endregion 16-Bit Info

        #endregion UI Events

        #region Create UI Controls

        /// <summary>
        /// Builds the form borderless at 90 percent of the primary working area. The native picture
        /// box and panels are laid out inside a hidden layout behind a WebView2 that fills the
        /// client area. Those controls still hold every value the page edits, so each panel factory
        /// must run to create the fields used elsewhere. The Load handler added here starts
        /// WebView2 and runs before the one attached in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleMode = AutoScaleMode.Font;
            Font = _host.Theme_TextFont;
            this.Text = SafeT("bp.editor.title", "BetterPicture Editor");
            // echtes randloses Fenster
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1600, 900);
            Size = new Size((int)(wa.Width * 0.9), (int)(wa.Height * 0.9));
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(2);
            BackColor = _host.Theme_Background_Opaque;
            TopMost = true;

            // Designsprache: dünner Accent-Rahmen um die Form
            Paint += (s, e) =>
            {
                using var borderPen = new Pen(Color.FromArgb(170, Theme.Accent.R, Theme.Accent.G, Theme.Accent.B), 1f);
                e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            };

            var mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)(280 * _host.DpiScale)));

            _pictureBox = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = _host.Theme_Background_Opaque
            };
            _pictureBox.MouseDown += PictureBox_MouseDown;
            _pictureBox.MouseMove += PictureBox_MouseMove;
            _pictureBox.MouseUp += PictureBox_MouseUp;
            // Designsprache: Eck-Klammern um die Vorschau, dpiScale-skaliert
            _pictureBox.Paint += (s, e) =>
                HoloUI.DrawCornerBrackets(e.Graphics, new Rectangle(3, 3, _pictureBox.Width - 7, _pictureBox.Height - 7), Theme.Accent,
                    (int)(22 * _host.DpiScale), 2, 0);

            var scrollPanel = new Panel
            {
                Dock = DockStyle.Fill
            };
            scrollPanel.AutoScroll = true;
            scrollPanel.BackColor = _host.Theme_Background_Opaque;
            scrollPanel.HorizontalScroll.Enabled = false;
            scrollPanel.HorizontalScroll.Visible = false;
            var controlsLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding((int)(10 * _host.DpiScale))
            };
            scrollPanel.Controls.Add(controlsLayout);

            // --- CONTROLS ZUM LAYOUT HINZUFÜGEN ---
            controlsLayout.Controls.Add(CreateActionsPanel());
            controlsLayout.Controls.Add(CreateHdrPanel()); // HDR-Panel wird immer angelegt, Sichtbarkeit hängt vom Projekt ab
            controlsLayout.Controls.Add(CreateCurvesPanel());
            controlsLayout.Controls.Add(CreateColorGradingPanel());
            controlsLayout.Controls.Add(CreateAdjustmentsPanel());
            controlsLayout.Controls.Add(CreatePresetsPanel());
            controlsLayout.Controls.Add(CreateWatermarkPanel());
            controlsLayout.Controls.Add(CreateMetadataPanel());
            controlsLayout.Controls.Add(CreateAiToolsPanel());
            controlsLayout.Controls.Add(CreateExportPanel());

            _pixelValueLabel = new Label { Dock = DockStyle.Top, ForeColor = Color.Gray, Font = _host.Theme_SmallFont, Text = "16-Bit: -", TextAlign = ContentAlignment.MiddleRight, AutoSize = true };
            controlsLayout.Controls.Add(_pixelValueLabel);

            mainLayout.Controls.Add(_pictureBox, 0, 0);
            mainLayout.Controls.Add(scrollPanel, 1, 0);

            // Designsprache: maßgefertigte Titelleiste
            var titleBar = new HoloTitleBar(_host)
            {
                Dock = DockStyle.Top,
                TitleText = "BETTERPICTURE EDITOR",
                Breadcrumb = _isHdrProject ? "EDITOR · HDR" : "EDITOR"
            };
            Controls.Add(titleBar);
            Controls.Add(mainLayout);
            mainLayout.Visible = false; // kein natives Editor-UI mehr hinter der WebView2; relevante Controller bleiben als Wert-Träger gültig
            _webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            _webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(9, 16, 24);
            Controls.Add(_webView);
            _webView.BringToFront();
            Load += async (s, e) => await InitWebViewAsync();

            ResumeLayout(false);
        }

        /// <summary>
        /// The panel is always created, but only HDR projects get the tonemapping control. In
        /// normal mode _hdrTonemappingControl stays null, and callers check _isHdrProject before
        /// using it. ParametersChanged restarts the 150 ms debounce, and a committed change saves
        /// the sidecar and records undo.
        /// </summary>
        private CollapsiblePanel CreateHdrPanel()
        {
            _hdrPanel = new CollapsiblePanel(_host, "HDR RAW TONEMAPPING", true) { Dock = DockStyle.Top, AutoSize = true, Visible = _isHdrProject };

            if (_isHdrProject)
            {
                _hdrTonemappingControl = new HdrTonemappingPanel(_host, _hdrParameters);
                _hdrTonemappingControl.ParametersChanged += (s, e) => { _hdrDebounceTimer.Stop(); _hdrDebounceTimer.Start(); };
                _hdrTonemappingControl.ParametersChangeCommitted += HdrParameters_ChangeCommitted;
                _hdrPanel.Content.Controls.Add(_hdrTonemappingControl);
            }
            return _hdrPanel;
        }

        /// <summary>
        /// Undo and Redo share one row in two 50 percent columns, above Reset and the hidden switch
        /// button.
        /// </summary>
        private CollapsiblePanel CreateActionsPanel()
        {
            var panel = new CollapsiblePanel(_host, "ACTIONS", false) { Dock = DockStyle.Top, AutoSize = true };
            var undoRedoLayout = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Top, AutoSize = true };
            undoRedoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            undoRedoLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

            _undoButton = CreateActionButton(SafeT("bp.editor.button.undo", "↩ Undo"), Undo_Click);
            _redoButton = CreateActionButton(SafeT("bp.editor.button.redo", "↪ Redo"), Redo_Click);
            undoRedoLayout.Controls.Add(_undoButton, 0, 0);
            undoRedoLayout.Controls.Add(_redoButton, 1, 0);

            var resetButton = CreateActionButton(SafeT("bp.editor.reset", "Reset Adjustments"), (s, e) => ResetToOriginalImage());
            _btnSwitchVersion = CreateActionButton("Switch...", null); // Text/Click werden in SetupSwitchButton gesetzt
            _btnSwitchVersion.Visible = false;

            panel.Content.Controls.Add(undoRedoLayout);
            panel.Content.Controls.Add(resetButton);
            panel.Content.Controls.Add(_btnSwitchVersion);
            return panel;
        }

        private CollapsiblePanel CreateCurvesPanel()
        {
            var panel = new CollapsiblePanel(_host, "CURVES", false) { Dock = DockStyle.Top, AutoSize = true };
            _curvesControl = new CurvesControl(_host);

            // Curve edits render debounced unless a reset, preset or undo is writing the points.
            _curvesControl.CurveChanged += (s, e) =>
            {
                if (!_isApplyingChange && !_isUndoRedoOperation)
                {
                    TriggerCreativeRender();
                }
            };
            var resetCurveButton = CreateActionButton(SafeT("bp.editor.button.reset_curve", "Reset Curve"), (s, e) =>
            {
                _curvesControl.ResetCurve();
            });

            panel.Content.Controls.Add(_curvesControl);
            panel.Content.Controls.Add(resetCurveButton);
            return panel;
        }

        /// <summary>
        /// The three channel sliders run from -50 to 50 and start at 0, below the histogram.
        /// </summary>
        private CollapsiblePanel CreateColorGradingPanel()
        {
            var panel = new CollapsiblePanel(_host, "COLOR GRADING", true) { Dock = DockStyle.Top, AutoSize = true };
            _histogramControl = new HistogramControl { Dock = DockStyle.Top, Height = (int)(100 * _host.DpiScale) };
            panel.Content.Controls.Add(_histogramControl);

            _redSlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.channel.red", "Red Channel"), -50, 50, 0);
            _greenSlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.channel.green", "Green Channel"), -50, 50, 0);
            _blueSlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.channel.blue", "Blue Channel"), -50, 50, 0);

            return panel;
        }

        /// <summary>
        /// Saturation spans -100..100; vibrance, sharpen and vignette span 0..100. Each starts at
        /// 0, the value reset and ApplyState fall back to.
        /// </summary>
        private CollapsiblePanel CreateAdjustmentsPanel()
        {
            var panel = new CollapsiblePanel(_host, "ADJUSTMENTS", true) { Dock = DockStyle.Top, AutoSize = true };
            _saturationSlider = CreateSliderWithControls(panel.Content, SafeT("bp.live.saturation", "Saturation"), -100, 100, 0);
            _vibranceSlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.vibrance", "Vibrance"), 0, 100, 0);
            _sharpenSlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.effect.sharpen", "Sharpen"), 0, 100, 0);
            _vignetteSlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.vignette", "Vignette"), 0, 100, 0);

            return panel;
        }

        private CollapsiblePanel CreatePresetsPanel()
        {
            var panel = new CollapsiblePanel(_host, "PRESETS", true) { Dock = DockStyle.Top, AutoSize = true };
            _presetsContentPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            panel.Content.Controls.Add(_presetsContentPanel);

            // Runs once here so the chips exist before Load; later rebuilds follow preset changes.
            BuildPresetsUI();
            return panel;
        }

        /// <summary>
        /// Watermark settings go straight to WatermarkManager and render debounced. They are not
        /// part of undo snapshots or presets.
        /// </summary>
        private CollapsiblePanel CreateWatermarkPanel()
        {
            var panel = new CollapsiblePanel(_host, "WATERMARK", true) { Dock = DockStyle.Top, AutoSize = true };
            var watermarkEnabledCheckbox = new CheckBox { Text = SafeT("bp.editor.watermark.enable", "Enable Watermark"), ForeColor = Color.White, AutoSize = true };
            watermarkEnabledCheckbox.CheckedChanged += (s, e) =>
            {
                _watermarkManager.IsEnabled = watermarkEnabledCheckbox.Checked;
                TriggerCreativeRender();
            };
            var textButton = CreateActionButton(SafeT("bp.editor.button.set_text_watermark", "Set Text Watermark"), (s, e) => { _watermarkManager.SetTextWatermark(); TriggerCreativeRender(); });
            var imageButton = CreateActionButton(SafeT("bp.editor.button.set_image_watermark", "Set Image Watermark"), (s, e) => { _watermarkManager.SetImageWatermark(); TriggerCreativeRender(); });
            var watermarkOpacitySlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.watermark.opacity", "Opacity"), 0, 100, 70);
            watermarkOpacitySlider.ValueChanged += (s, e) => { _watermarkManager.UpdateOpacity(watermarkOpacitySlider.Value); TriggerCreativeRender(); };
            var watermarkSizeSlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.watermark.size", "Size"), 1, 100, 10);
            watermarkSizeSlider.ValueChanged += (s, e) => { _watermarkManager.UpdateSize(watermarkSizeSlider.Value); TriggerCreativeRender(); };

            panel.Content.Controls.Add(watermarkEnabledCheckbox);
            panel.Content.Controls.Add(textButton);
            panel.Content.Controls.Add(imageButton);
            return panel;
        }

        /// <summary>
        /// MetadataManager holds the three text boxes; they are filled from the base image's EXIF
        /// and written into the exported image.
        /// </summary>
        private CollapsiblePanel CreateMetadataPanel()
        {
            _metadataPanel = new CollapsiblePanel(_host, "METADATA (EXIF)", true) { Dock = DockStyle.Top, AutoSize = true };
            var authorBox = CreateTextInput(_metadataPanel.Content, SafeT("bp.editor.metadata.author", "Author"));
            var copyrightBox = CreateTextInput(_metadataPanel.Content, SafeT("bp.editor.metadata.copyright", "Copyright"));
            var descriptionBox = CreateTextInput(_metadataPanel.Content, SafeT("bp.editor.metadata.description", "Description"));
            _metadataManager = new MetadataManager(authorBox, copyrightBox, descriptionBox);
            return _metadataPanel;
        }

        private CollapsiblePanel CreateAiToolsPanel()
        {
            var panel = new CollapsiblePanel(_host, "AI TOOLS", true) { Dock = DockStyle.Top, AutoSize = true };

            // --- Intelligente Auto-Anpassung ---
            var autoAdjustButton = CreateActionButton(SafeT("bp.editor.ai.auto_adjust", "Auto-Adjust"), AutoAdjust_Click);
            _toolTip.SetToolTip(autoAdjustButton, SafeT("bp.editor.ai.auto_adjust.tooltip", "Analyzes image contrast and sharpness to suggest intelligent adjustments."));
            panel.Content.Controls.Add(autoAdjustButton);

            // 4K-Verbesserung: deaktivierter Button
            _enhanceButton = CreateActionButton(SafeT("bp.editor.enhance_4k", "Enhance for 4K Display"), (s, e) => { });
            _enhanceButton.Enabled = false;
            _toolTip.SetToolTip(_enhanceButton, SafeT("bp.editor.wip", "Work in progress..."));
            panel.Content.Controls.Add(_enhanceButton);

            return panel;
        }

        /// <summary>
        /// The format list starts with nothing selected, and Load selects PNG. The JPG quality
        /// group (70..100, default 100) starts hidden and is shown by UpdateMetadataPanelState when
        /// JPG is chosen.
        /// </summary>
        private CollapsiblePanel CreateExportPanel()
        {
            var panel = new CollapsiblePanel(_host, "EXPORT", true) { Dock = DockStyle.Top, AutoSize = true };

            // --- Export-Optionen ---
            _formatComboBox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            _formatComboBox.Items.AddRange(["PNG", "JPG"]);
            _formatComboBox.SelectedIndexChanged += FormatComboBox_SelectedIndexChanged;
            panel.Content.Controls.Add(_formatComboBox);

            _jpegQualitySlider = CreateSliderWithControls(panel.Content, SafeT("bp.editor.export.jpg_quality", "JPG Quality"), 70, 100, 100);
            if (_jpegQualitySlider.Parent?.Parent is { } sliderGrp) sliderGrp.Visible = false;
            _toolTip.SetToolTip(_jpegQualitySlider, SafeT("bp.editor.export.jpg_quality.tooltip", "Higher values mean better quality and larger file size. 100 is recommended for best results."));

            _saveButton = CreateActionButton(SafeT("bp.editor.export_image", "Export Image..."), SaveButton_Click);
            var closeButton = CreateActionButton(SafeT("bp.editor.close_editor", "Close Editor"), CloseButton_Click);
            _toolTip.SetToolTip(closeButton, SafeT("bp.editor.close_editor.tooltip", "Closes the editor. If the original file still exists, you will be asked what to do with it."));

            panel.Content.Controls.Add(_saveButton);
            panel.Content.Controls.Add(closeButton);
            return panel;
        }

        #region Control Factories

        /// <summary>
        /// The box is added before its label because both dock to Top, where the control added
        /// later is placed above. The label therefore appears above its box.
        /// </summary>
        private TextBox CreateTextInput(Control parent, string label)
        {
            var lbl = new Label { Text = label, Dock = DockStyle.Top, AutoSize = true, ForeColor = Theme.Text };
            var textBox = new TextBox { Dock = DockStyle.Top, BackColor = Theme.Field, ForeColor = Theme.HeaderText, BorderStyle = BorderStyle.FixedSingle };
            parent.Controls.Add(textBox);
            parent.Controls.Add(lbl);
            return textBox;
        }

        /// <summary>
        /// Creates a titled group holding a slider and a numeric text box, linked through
        /// slider.Tag, adds it to parent and returns the slider. Moving the slider updates the box,
        /// clears the preset highlight and renders debounced. Typed values are handled by the
        /// Validated event.
        /// </summary>
        private HoloSlider CreateSliderWithControls(Control parent, string title, int min, int max, int value)
        {
            var group = new GroupBox
            {
                Text = title,
                ForeColor = Theme.Accent,
                Font = _host.Theme_TextFont,
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(5, 2, 5, 5),
                Margin = new Padding(0, 0, 0, 8)
            };
            var sliderLayout = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, AutoSize = true };
            sliderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            sliderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int)(50 * _host.DpiScale)));

            var slider = new HoloSlider { Minimum = min, Maximum = max, Value = value, Dock = DockStyle.Fill, TickStyle = TickStyle.None };
            var valueBox = new TextBox { Text = value.ToString(), Dock = DockStyle.Fill, Width = (int)(45 * _host.DpiScale), BackColor = Theme.Field, ForeColor = Theme.HeaderText, Font = _host.Theme_TextFont, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };

            slider.Tag = valueBox;
            slider.ValueChanged += (s, e) =>
            {
                if (!_isApplyingChange) // to not trigger logic during programmable change
                {
                    valueBox.Text = slider.Value.ToString();
                    // A manual change deactivates the active preset chip
                    if (_activePresetName != null) { _activePresetName = null; BuildPresetsUI(); }
                    if (!_isUndoRedoOperation)
                    {
                        TriggerCreativeRender(); // Call debounce-triggering function
                    }
                }
            };

            // Recorded on mouse-up rather than on each ValueChanged, so one drag becomes one undo
            // step.
            slider.MouseUp += (s, e) => { if (!_isUndoRedoOperation) PushCurrentStateToUndoStack(false); };
            valueBox.Validated += (s, e) =>
            {
                // Example: typing 250 into the saturation box sets 100, and SetSliderValue then
                // shows 100. Typing 'abc' restores the previous number.
                if (int.TryParse(valueBox.Text, out var manualValue))
                {
                    SetSliderValue(slider, manualValue);
                    if (_activePresetName != null) { _activePresetName = null; BuildPresetsUI(); }
                    TriggerFinalCreativeRender();
                    PushCurrentStateToUndoStack(false);
                }
                else
                {
                    valueBox.Text = slider.Value.ToString();
                }
            };

            sliderLayout.Controls.Add(slider, 0, 0);
            sliderLayout.Controls.Add(valueBox, 1, 0);
            group.Controls.Add(sliderLayout);
            parent.Controls.Add(group);
            return slider;
        }

        /// <summary>
        /// The height is 2.8 times the theme font height. A null onClick leaves the button without
        /// a handler, as for the switch button before SetupSwitchButton runs.
        /// </summary>
        private Button CreateActionButton(string text, EventHandler onClick, bool isUserPreset = false, bool isActive = false)
        {
            var button = new HoloButton
            {
                Text = text,
                Dock = DockStyle.Top,
                Font = _host.Theme_TextFont,
                Height = (int)(_host.Theme_TextFont.Height * 2.8f),
                Active = isActive
            };
            if (isUserPreset) button.AccentOverride = System.Drawing.Color.FromArgb(218, 165, 32); // goldener Akzent für User-Preset-Chips
            if (onClick != null) button.Click += onClick;
            return button;
        }

        #endregion Control Factories
        #endregion Create UI
    }
}
