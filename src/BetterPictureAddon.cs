/*
 * Takes screenshots for the SCOverlay host, either from a hotkey or from a photo-mode bar, and
 * saves them in the background. A capture from CaptureService is put on a concurrent queue and
 * announced through an AutoResetEvent. One long-running loop drains that queue, writes a 16-bit
 * PNG (plus, for HDR with the non-destructive option, a raw copy and a JSON parameter file), and
 * posts thumbnails and a feedback form to the UI thread through a hidden control. Initialize must
 * run before anything else, because it sets the host, the capture service, the paths and that
 * loop; Shutdown cancels the token and signals the event so the loop can leave its wait.
 */
using SCOverlay.API;
using BetterPictureAddon.UI;
using BetterPictureAddon.Rendering;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using BetterPictureAddon.Editor.UI;
using BetterPictureAddon.HDR;
using BetterPictureAddon.PhotoMode;
using System.Drawing;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BetterPictureAddon.Shared.UI;
using System.Text.Json; // needed by Deserialize

namespace BetterPictureAddon
{
    [Addon]
    public class BetterPictureAddon : IAddon
    {
        #region State
        /// <summary>
        /// Root shows a single entry button, while Main and Settings each show three;
        /// GetMainMenuButtons switches on this value and GoBack resets it to Root.
        /// </summary>
        private enum MenuState { Root, Main, Settings }
        private MenuState _currentMenuState = MenuState.Root;
        /// <summary>
        /// Null until Initialize runs; almost every method returns early while it is null.
        /// </summary>
        private IAddonHost? _host;
        private string _addonPath = "";
        public string AddonDataPath { get; private set; } = "";
        private System.Media.SoundPlayer? _shutterSoundPlayer;
        /// <summary>
        /// Producer/consumer pair: OnQuickCaptureHotkey enqueues and then calls Set.
        /// ProcessCaptureQueue wakes and drains everything, because several Set calls before a wait
        /// collapse into one wake-up.
        /// </summary>
        private readonly ConcurrentQueue<CaptureResult> _captureQueue = new ConcurrentQueue<CaptureResult>();
        private readonly AutoResetEvent _captureQueueSignal = new AutoResetEvent(false);
        /// <summary>
        /// Only checked as a flag by the processing loop; it is not passed to any awaited call.
        /// </summary>
        private readonly CancellationTokenSource _shutdownTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Replaced and closed only inside delegates run through _uiThreadInvoker, so each new
        /// feedback form replaces the previous one.
        /// </summary>
        private ScreenshotFeedbackForm? _feedbackForm;
        private string? _feedbackLogoPath;
        private System.Threading.Tasks.Task? _processingTask;

        // An invisible control to marshal events from background threads to the UI thread
        private System.Windows.Forms.Control? _uiThreadInvoker;
        /// <summary>
        /// Added to on the UI thread when a thumbnail is posted and removed by each form's
        /// FormClosed handler; hidden and shown around photo-mode captures so thumbnails never
        /// appear in the picture.
        /// </summary>
        private readonly List<ThumbnailForm> _activeThumbnails = new List<ThumbnailForm>();
        
        /// <summary>
        /// Also read on the background loop, where it picks the file-name prefix and decides
        /// whether a thumbnail is built.
        /// </summary>
        private bool _isPhotoModeActive = false;
        private PhotoModeBarForm? _photoModeBar;
        private CompositionGridForm? _gridForm;
        /// <summary>
        /// Signed value from the bar's slider: the sign picks white or black for the filter
        /// overlay, and the magnitude divided by 250 gives its intensity.
        /// </summary>
        private int _brightness = 0;
        /// <summary>
        /// Assigned in Initialize; IsHdrSystemCurrentlyActive and every capture depend on it.
        /// </summary>
        private CaptureService _captureService;

        public string SavePathOriginals { get; private set; } = "";
        public string SavePathEdited { get; private set; } = "";
        public string SavePathProcessed { get; private set; } = ""; // Pfad für den Finalisierungs-Speicherort
        /// <summary>
        /// Parsed in ReloadSettings, falling back to 100 when the setting is not an integer.
        /// </summary>
        public int SaveQuality { get; private set; } = 100;
        public CaptureMode CaptureModeSetting { get; private set; } = CaptureMode.Auto;
        private CompositionGuide _guideType = CompositionGuide.Grid;
        private Color _guideColor = Color.White;
        /// <summary>
        /// True while the photo-mode bar receives the mouse and game input is blocked;
        /// OnExclusiveHotkey flips it and StartPhotoMode resets it to true.
        /// </summary>
        private bool _isBarInteractive = true;
        /// <summary>
        /// Win32 mouse_event flags; OR'd together (0x06) they make one call press and release the
        /// left button.
        /// </summary>
        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;

        // Globale HDR-Einstellungen
        public string SavePathHdrRaw { get; private set; } = "";
        /// <summary>
        /// Not read from settings: ReloadSettings always derives it as the "HDR Raw Config"
        /// subfolder of SavePathOriginals.
        /// </summary>
        public string SavePathHdrConfig { get; private set; } = "";
        public bool IsNonDestructiveHdrEnabled { get; private set; } = false;
        /// <summary>
        /// Passed to every capture and written into the JSON config saved beside raw HDR data, so
        /// it reflects the state at capture time.
        /// </summary>
        public HDRParameters GlobalHdrParameters { get; private set; } = new HDRParameters();
        private Screen _selectedMonitor = Screen.PrimaryScreen!;
        /// <summary>
        /// Allow-list of guide colour names. Lookups use the default case-sensitive comparer, so a
        /// stored "red" or any unknown name falls back to White.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Color> _safeGuideColors = new() { { "White", Color.White }, { "Black", Color.Black }, { "Red", Color.Red }, { "Yellow", Color.Yellow }, { "Cyan", Color.Cyan }, { "Orange", Color.Orange } };
        #endregion

        #region IAddon Implementation
            /// <summary>
            /// With no move or absolute flag set, dx and dy do not move the pointer, so the click
            /// lands wherever the cursor already is.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
            public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);
        public string Name => "BetterPicture";
        public string Author => "Gemini & CalleZa";
        public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        /// <summary>
        /// Needs _captureService, so it is only valid after Initialize.
        /// </summary>
        public bool IsHdrSystemCurrentlyActive => _captureService.IsHdrSystemAvailable();
        
        /// <summary>
        /// The order matters here. The invoker is created before the loop starts so
        /// ShowScreenshotFeedback finds a live handle. Settings are loaded before the hotkey is
        /// registered, so the first capture already uses the configured paths and mode.
        /// </summary>
        public void Initialize(IAddonHost host)
        {
            _host = host;
            // Keep the Editor theme mirror in sync with SCOverlay so EditorForm /
            // controls / modals pick up the active theme without each being wired.
            Theme.Sync(host);
            _captureService = new CaptureService(_host);
            // Folder of the addon assembly; the logo and shutter sound are looked up under its
            // Resources subfolder.
            _addonPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            
            // Get the system's AppData\Roaming path for persistent storage
            var roamingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // For example, this gives %AppData%\SCOverlay\AddonData\BetterPicture. CreateDirectory
            // does nothing if the folder already exists.
            AddonDataPath = Path.Combine(roamingPath, "SCOverlay", "AddonData", Name);
            Directory.CreateDirectory(AddonDataPath);

            // Initialize the path to the feedback logo.
            _feedbackLogoPath = Path.Combine(_addonPath, "Resources", "feedback_logo.png");
            if (!File.Exists(_feedbackLogoPath))
            {
                _host.LogError($"[Feedback] Logo not found at expected path: {_feedbackLogoPath}");
                // A null path is the signal ShowScreenshotFeedback uses to skip the feedback form
                // entirely.
                _feedbackLogoPath = null; // Ensure it's null if not found to prevent attempts to load.
            }

            InitializeSoundPlayer();
            
            // Create the UI marshaling control here.
            _uiThreadInvoker = new System.Windows.Forms.Control();
            // Forces the window handle to exist on the thread running Initialize. IsHandleCreated
            // then turns true, and Invoke and BeginInvoke run delegates on that thread.
            _uiThreadInvoker.CreateControl();

            // Start the persistent background task for processing screenshots.
            _processingTask = Task.Run(ProcessCaptureQueue);

            // ReloadGlobalHdrSettings reads from AddonDataPath, which is set above.
            ReloadSettings();
            ReloadGlobalHdrSettings();

            // Shift+F12 is only the default key string; the stored setting overrides it.
            _host.RegisterHotkey(OnQuickCaptureHotkey, "BP_QuickCapture", _host.GetSetting("BP_QuickCapture", "Shift+F12"));
        }
        
        /// <summary>
        /// Load reads the WAV up front so Play at capture time does not wait on disk. On a load
        /// failure or missing file the player stays null, and captures are silent.
        /// </summary>
        private void InitializeSoundPlayer()
        {
            var soundPath = Path.Combine(_addonPath, "Resources", "picture.wav");
            if (File.Exists(soundPath))
            {
                try
                {
                    _shutterSoundPlayer = new System.Media.SoundPlayer(soundPath);
                    _shutterSoundPlayer.Load(); 
                }
                catch (Exception ex)
                {
                    _host?.LogError("[BetterPicture] Failed to load shutter sound.", ex);
                    _shutterSoundPlayer = null;
                }
            }
            else
            {
                _host?.LogError($"[BetterPicture] Shutter sound file not found at: {soundPath}");
            }
        }
        
        /// <summary>
        /// SavePathOriginals must be read first, because the defaults for the processed, raw and
        /// config paths are built from it. For example, an Originals setting of D:\Shots yields
        /// D:\Shots\processed and D:\Shots\HDR Raw unless those are set too.
        /// </summary>
        public void ReloadSettings()
        {
            if (_host == null) return;
            var defaultPicturePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "BetterPicture");

            SavePathOriginals = _host.GetSetting("BP_SavePath_Originals", Path.Combine(defaultPicturePath, "Originals"));
            SavePathEdited = _host.GetSetting("BP_SavePath_Edited", Path.Combine(defaultPicturePath, "Edited"));
            SavePathProcessed = _host.GetSetting("BP_SavePath_Processed", Path.Combine(SavePathOriginals, "processed"));
            
            // Pfade für HDR-Daten laden
            SavePathHdrRaw = _host.GetSetting("BP_SavePath_HdrRaw", Path.Combine(SavePathOriginals, "HDR Raw"));
            SavePathHdrConfig = Path.Combine(SavePathOriginals, "HDR Raw Config");
            // Only a stored value that parses as true enables the option; "True" works, while an
            // empty or unparsable value gives false.
            IsNonDestructiveHdrEnabled = bool.TryParse(_host.GetSetting("BP_IsNonDestructiveHdrEnabled", "false"), out var hdrVal) && hdrVal;

            // The true argument makes the enum match case-insensitive, so "hdr" and "HDR" parse
            // alike; an unknown name falls back to Auto.
            CaptureModeSetting = Enum.TryParse<CaptureMode>(_host.GetSetting("BP_CaptureMode", "Auto"), true, out var cm) ? cm : CaptureMode.Auto;
            _guideType = Enum.TryParse<CompositionGuide>(_host.GetSetting("BP_GuideType", "Grid"), true, out var gt) ? gt : CompositionGuide.Grid;
            SaveQuality = int.TryParse(_host.GetSetting("BP_SaveQuality", "100"), out var q) ? q : 100;
            var colorStr = _host.GetSetting("BP_GuideColor", "White");
            if (!_safeGuideColors.TryGetValue(colorStr, out _guideColor)) _guideColor = Color.White; // Fallback
            // Lade den Bildschirm: Eine Kombination aus DeviceName und Primary-Flag ist am sichersten.
            var targetMonitorDeviceName = _host.GetSetting("BP_TargetMonitor", "Primary");
            
            // "Primary" is a sentinel value; any other value must equal a screen's DeviceName
            // exactly.
            if (targetMonitorDeviceName == "Primary")
            {
                _selectedMonitor = Screen.PrimaryScreen!;
            }
            else
            {
                // FirstOrDefault returns null when no connected screen has that name, for example
                // after a monitor is unplugged, which the next check handles.
                _selectedMonitor = System.Linq.Enumerable.FirstOrDefault(Screen.AllScreens, s => s.DeviceName == targetMonitorDeviceName);
                if (_selectedMonitor == null) // Fallback für den Fall, dass der Monitor nicht mehr existiert
                {
                    _host.LogInfo($"[BetterPicture] Saved monitor '{targetMonitorDeviceName}' not found. Defaulting to primary.");
                    _selectedMonitor = Screen.PrimaryScreen!;
                }
            }

            _host.LogInfo($"[BetterPicture] Using monitor: {_selectedMonitor.DeviceName} (Primary: {_selectedMonitor.Primary})");
        }
        #endregion
        /// <summary>
        /// Any failure ends with default parameters: a missing file, unreadable JSON, or a file
        /// holding just null.
        /// </summary>
        public void ReloadGlobalHdrSettings()
        {
            var settingsPath = Path.Combine(AddonDataPath, "global_hdr_settings.json");
            if (File.Exists(settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(settingsPath);
                    GlobalHdrParameters = JsonSerializer.Deserialize<HDRParameters>(json) ?? new HDRParameters();
                    _host?.LogInfo("Globale HDR-Standardeinstellungen neu geladen.");
                }
                catch (Exception ex) { _host?.LogError("Fehler beim Neuladen der globalen HDR-Einstellungen.", ex); GlobalHdrParameters = new HDRParameters(); }
            }
            else { GlobalHdrParameters = new HDRParameters(); }
        }
        
        /// <summary>
        /// Treats an empty result, or a result equal to the key itself, as a missing translation.
        /// For example, if T("bp.menu.back") gives back "bp.menu.back", the caller gets "&lt;
        /// Zurück".
        /// </summary>
        private string SafeT(string key, string fallback = "")
        {
            if (_host == null) return fallback;
            var value = _host.T(key);
            return (string.IsNullOrEmpty(value) || value == key) ? fallback : value;
        }
        
        #region Capture & Save Logic
        /// <summary>
        /// Invoke blocks until the UI thread has closed the previous feedback form, so it cannot
        /// end up in the new shot. In photo mode every overlay window is hidden before the capture
        /// and shown again afterwards.
        /// </summary>
        private async void OnQuickCaptureHotkey()
        {
            if (_host == null) return;

            _shutterSoundPlayer?.Play();
            
            _uiThreadInvoker?.Invoke(() =>
            {
                _feedbackForm?.Close();
            });


            if (_isPhotoModeActive)
            {
                // Passthrough is switched on only while the bar is interactive, and switched back
                // off after the capture under the same condition.
                if (_isBarInteractive)
                    _host.Window.SetMousePassthrough(true);
                // Hide all forms that might be captured.
                _activeThumbnails.ForEach(f => f.Hide());
                _photoModeBar?.Hide();
                _gridForm?.Hide();
                
                // Gives the hidden windows time to leave the screen before the capture is taken.
                await Task.Delay(50);
            }

            // Forms are restored only after the capture has returned. TakeScreenshotAsync logs a
            // failed capture and gives null, so they are restored then too.
            var captureResult = await _captureService.TakeScreenshotAsync(CaptureModeSetting, GlobalHdrParameters, _selectedMonitor);

            // --- Wiederanzeigen ---
            if (_isPhotoModeActive)
            {
                if (_isBarInteractive)
                    _host.Window.SetMousePassthrough(false);
                _gridForm?.Show();
                 _photoModeBar?.Show();
                // Show forms again.
                _activeThumbnails.ForEach(f => f.Show());

            }
           

            // Das Ergebnis wird in die Warteschlange gestellt und der Aufrufer sofort freigegeben.
            if (captureResult != null)
            {
                // The item is enqueued before Set, so the loop is sure to find it once it wakes.
                _captureQueue.Enqueue(captureResult);
                _captureQueueSignal.Set();
            }
        }

        /// <summary>
        /// Each wake drains the whole queue and then shows one feedback form. For example, three
        /// captures queued before the wake give three saved files but one feedback form.
        /// </summary>
        private async Task ProcessCaptureQueue()
        {
            while (!_shutdownTokenSource.IsCancellationRequested)
            {
                // Blocks a thread-pool thread with no timeout; only a Set from a capture or from
                // Shutdown releases it.
                _captureQueueSignal.WaitOne();
                // Shutdown cancels before it signals, so this check exits without draining what is
                // still queued.
                if (_shutdownTokenSource.IsCancellationRequested) break;

                while (_captureQueue.TryDequeue(out var captureResult))
                {
                    await ProcessAndSaveScreenshot(captureResult);
                }
                ShowScreenshotFeedback();
            }
        }

        // Methode zur Verarbeitung, Speicherung und UI-Benachrichtigung.
        private async Task ProcessAndSaveScreenshot(CaptureResult captureResult)
        {
            if (_host == null) return;
            // Names look like HDR_yyyy-MM-dd_HH-mm-ss.png in photo mode, and like
            // QC_SDR_yyyy-MM-dd_HH-mm-ss.png for a quick capture outside it.
            var typePrefix = captureResult.Type == ImageType.HDR ? "HDR_" : "SDR_";
            if (!_isPhotoModeActive)
                typePrefix = "QC_" + typePrefix; // Prefix to indicate quick capture
            var baseFileName = $"{typePrefix}{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
            var imageFileName = baseFileName + ".png";
            var fullPath = Path.Combine(SavePathOriginals, imageFileName);

            try
            {
                // 16-bit PNG with fast compression
                Directory.CreateDirectory(SavePathOriginals);
                // The same encoder is reused for the raw HDR copy, so both files are 16-bit PNGs
                // written with the fastest compression.
                var pngEncoder = new SixLabors.ImageSharp.Formats.Png.PngEncoder
                {
                    BitDepth = SixLabors.ImageSharp.Formats.Png.PngBitDepth.Bit16,
                    CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.BestSpeed // Using "Fast" (BestSpeed)
                };

                // Speichere das (ggf. SDR-tonemappte) Ergebnis
                await captureResult.Image.SaveAsPngAsync(fullPath, pngEncoder);

                // Falls HDR und Non-Destructive aktiv: Sichere Rohdaten + Parameter
                if (captureResult.Type == ImageType.HDR && IsNonDestructiveHdrEnabled && captureResult.RawHdrSource != null)
                {
                    Directory.CreateDirectory(SavePathHdrRaw);
                    // The raw copy keeps the PNG's file name, and the config uses the same base
                    // name with .json, so the three files are tied together by name.
                    var rawPath = Path.Combine(SavePathHdrRaw, imageFileName);
                    await captureResult.RawHdrSource.SaveAsync(rawPath, pngEncoder); // 16-bit Rohdaten speichern
                    
                    Directory.CreateDirectory(SavePathHdrConfig);
                    var configPath = Path.Combine(SavePathHdrConfig, baseFileName + ".json");
                    // Wraps a snapshot of the global HDR parameters in an editor history state, so
                    // the editor can reload the exact settings used at capture time.
                    var stateToSave = new EditorHistoryState { HdrParameters = GlobalHdrParameters };
                    var json = System.Text.Json.JsonSerializer.Serialize(stateToSave, new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(configPath, json);
                }

                _host.LogInfo("[BetterPicture] Screenshot saved: " + fullPath);
            }
            catch (Exception ex)
            {
                // One catch covers the whole package: if the raw or config write fails, the main
                // PNG may already be on disk and only one error is logged.
                _host.LogError("[BetterPicture] Error saving screenshot file package.", ex);
            }
            
            // UI-Update nur im PhotoMode anzeigen
            if (_isPhotoModeActive)
            {
                if (_uiThreadInvoker != null && _uiThreadInvoker.IsHandleCreated)
                {
                    try
                    {
                        // A width of 200 with a height of 0 under ResizeMode.Max keeps the aspect
                        // ratio, so a 3840x2160 capture becomes about 200x112.
                        using var thumbDataImage = captureResult.Image.Clone(x => x.Resize(new ResizeOptions
                            {
                                Size = new SixLabors.ImageSharp.Size(200, 0),
                                Mode = ResizeMode.Max
                            }));
                            
                            // The thumbnail is passed through an in-memory BMP to turn the
                            // ImageSharp image into a System.Drawing Bitmap. The stream stays open,
                            // because GDI+ reads from it for as long as the Bitmap lives.
                            var stream = new MemoryStream(); 
                            thumbDataImage.SaveAsBmp(stream);
                            stream.Position = 0;
                            var thumbnailImage = new Bitmap(stream);

                        // The form is built and added to _activeThumbnails on the UI thread. Its
                        // click handler captures fullPath, so each thumbnail opens its own saved
                        // file.
                        _uiThreadInvoker.BeginInvoke(() =>
                        {
                            var thumbForm = new ThumbnailForm(_host, thumbnailImage);
                            thumbForm.OnThumbnailClicked += () => OpenEditorWithImage(fullPath);
                            _activeThumbnails.Add(thumbForm);
                            thumbForm.FormClosed += (s, e) => _activeThumbnails.Remove(thumbForm);
                            thumbForm.Show();
                        });
                    }
                    catch (Exception ex)
                    {
                        _host.LogError("[BetterPicture] Fehler bei der Thumbnail-Erstellung.", ex);
                    }
                }
            }
            
            // The images are owned here and disposed whether or not saving succeeded, after any
            // thumbnail clone has been taken.
            captureResult.Image.Dispose();
            captureResult.RawHdrSource?.Dispose();
        }
        
        private void ShowScreenshotFeedback()
        {
            if (_host == null) return;
            // Skipped when the logo was not found or the invoker has no handle yet.
            if (string.IsNullOrEmpty(_feedbackLogoPath) || _uiThreadInvoker == null || !_uiThreadInvoker.IsHandleCreated) return;

            _uiThreadInvoker.BeginInvoke(() => 
            { 
                _feedbackForm?.Close(); 
                _feedbackForm = new ScreenshotFeedbackForm(_host, _feedbackLogoPath);
                _feedbackForm.Show(); 
            });
        }

        /// <summary>
        /// A missing file returns silently; the editor opens modeless, so several can be open at
        /// once.
        /// </summary>
        private void OpenEditorWithImage(string imagePath)
        {
            if (_host == null || !File.Exists(imagePath))
                return;
            try
            {
                // Pass the AddonDataPath and SavePathProcessed via the constructor
                var editor = new EditorForm(_host, imagePath, SavePathEdited, SavePathProcessed, SavePathHdrRaw, SavePathHdrConfig, _addonPath, AddonDataPath); 
                editor.Show();
            }
            catch (Exception ex)
            {
                _host.LogError($"[BetterPicture] Error opening image in editor: {imagePath}", ex);
            }
        }
        #endregion

        #region UI and Interaction
        /// <summary>
        /// No settings UI is handed to the host; settings open in this addon's own forms from the
        /// Settings submenu.
        /// </summary>
        public UserControl? GetSettingsControl(IAddonHost host) => null;
        public System.Collections.Generic.IEnumerable<AddonControl> GetSettingsControls() => Array.Empty<AddonControl>();
        
        /// <summary>
        /// Only one instance can be open: an existing SettingsForm is brought to the front instead.
        /// On a save the settings are reloaded and the hotkey re-registered, so a changed key
        /// binding takes effect at once. The menu returns to Root either way.
        /// </summary>
        private void OpenSettingsWindow()
        {
            if (_host == null) return;
            var existingForm = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<SettingsForm>(System.Windows.Forms.Application.OpenForms));
            if (existingForm != null) { existingForm.Activate(); return; }
            using var settingsForm = new SettingsForm(_host, this);
            
            // Wir lauschen auf das spezifische SettingsClosed-Event.
            settingsForm.SettingsClosed += (bool saved) =>
            {
                if (saved)
                {
                    ReloadSettings();
                   _host.RegisterHotkey(OnQuickCaptureHotkey, "BP_QuickCapture", _host.GetSetting("BP_QuickCapture", "Shift+F12"));
                    _host.LogInfo("[BetterPicture] Settings saved and reloaded.");
                }
                GoBack();
            };
            _host.HideMenu();
            settingsForm.ShowDialog();
        }
        
        /// <summary>
        /// Global HDR settings are reloaded whenever the dialog closes, saved or not, because the
        /// form writes them to the JSON file under AddonDataPath.
        /// </summary>
        private void OpenHdrSettingsWindow()
        {
            if (_host == null) return;
            var existingForm = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<HdrSettingsForm>(System.Windows.Forms.Application.OpenForms));
            if (existingForm != null) { existingForm.Activate(); return; }
            using (var hdrSettingsForm = new HdrSettingsForm(_host, AddonDataPath))
            {
                _host.HideMenu();
                hdrSettingsForm.ShowDialog();
                ReloadGlobalHdrSettings(); // Einstellungen beim Schließen neu laden
            }
            GoBack();
        }

        /// <summary>
        /// An iterator evaluated anew each time the host enumerates it, and labels are lambdas read
        /// at draw time, so for example the photo-mode button switches between start and deactivate
        /// text by itself. The Root button hands menu control to this addon with GoBack as the
        /// return callback.
        /// </summary>
        public System.Collections.Generic.IEnumerable<AddonButton> GetMainMenuButtons()
        {
            if (_host == null) yield break;
            switch (_currentMenuState)
            {
                case MenuState.Root:
                    yield return new AddonButton("BP_Root", () => Name, () => {
                        _currentMenuState = MenuState.Main;
                        _host.TakeMenuControl(this, GoBack);
                    });
                    break;
                case MenuState.Main:
                    yield return new AddonButton("BP_TogglePhotoMode", () => _isPhotoModeActive ? _host.T("bp.menu.deactivate_photomode") : _host.T("bp.menu.start_photomode"), TogglePhotoMode);
                    yield return new AddonButton("BP_OpenGallery", () => _host.T("bp.menu.gallery"), OpenGalleryAndCloseMenu);
                    // InvalidateOverlay makes the host redraw, which enumerates the buttons again
                    // for the new state.
                    yield return new AddonButton("BP_OpenSettingsMenu", () => _host.T("bp.menu.settings"), () => { _currentMenuState = MenuState.Settings; _host.InvalidateOverlay(); });
                    break;
                case MenuState.Settings:
                    yield return new AddonButton("BP_OpenGlobalSettings", () => SafeT("bp.settings.general_title", "General Settings"), OpenSettingsWindow);
                    yield return new AddonButton("BP_OpenHdrSettings", () => SafeT("bp.settings.hdr.title", "HDR Settings"), OpenHdrSettingsWindow);
                    yield return new AddonButton("BP_Back", () => SafeT("bp.menu.back", "< Zurück"), () => { _currentMenuState = MenuState.Main; _host.InvalidateOverlay(); });
                    break;
            }
        }
        #endregion
        #region PhotoMode

        /// <summary>
        /// Switches focus between the photo-mode bar and the game. Going to the bar blocks game
        /// input, centres the cursor on the bar and clicks to activate it. Going back unblocks
        /// input, moves the cursor to the centre of the bar's monitor, hides it and clicks so the
        /// game takes focus; a bar at Left 100 and Width 400 gets the cursor at x = 300.
        /// </summary>
        public void OnExclusiveHotkey()
        {
            if (_host == null || !_isPhotoModeActive || _photoModeBar == null) return;
            _isBarInteractive = !_isBarInteractive;
            _photoModeBar.SetInteractivity(_isBarInteractive);
            if (_isBarInteractive)
            {
                
                _host.BlockGameInput(true);
                _photoModeBar.Activate();
                // Maus in die Mitte des SDR-Panels setzen
                System.Windows.Forms.Cursor.Position = new System.Drawing.Point(_photoModeBar.Left + (_photoModeBar.Width / 2), _photoModeBar.Top + (_photoModeBar.Height / 2));
                System.Windows.Forms.Cursor.Show();
                SimulateLeftClick();
            }
            else
            {
                _host.BlockGameInput(false);
                // Maus in die Mitte des Monitors der Leiste (außerhalb des Panels) setzen
                var barScreen = System.Windows.Forms.Screen.FromControl(_photoModeBar);
                System.Windows.Forms.Cursor.Position = new System.Drawing.Point(barScreen.Bounds.Left + (barScreen.Bounds.Width / 2), barScreen.Bounds.Top + (barScreen.Bounds.Height / 2));
                System.Windows.Forms.Cursor.Hide();
                SimulateLeftClick();
            }
        }

        /// <summary>
        /// Clicks at the current cursor position, where the caller has just moved the cursor.
        /// </summary>
        private void SimulateLeftClick()
        {
            uint x = (uint)System.Windows.Forms.Cursor.Position.X;
            uint y = (uint)System.Windows.Forms.Cursor.Position.Y;
            
            mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, x, y, 0, 0);
        }

        /// <summary>
        /// Exclusive hotkey control is requested first, and a refusal leaves nothing changed.
        /// ReloadSettings runs before the grid form is built so it uses the current guide type,
        /// colour and monitor. Resetting brightness to 0 starts the filter overlay at zero
        /// intensity.
        /// </summary>
        private void StartPhotoMode()
        {
            if (_host == null || _isPhotoModeActive) return;

            if (!_host.RequestExclusiveHotkeyControl(this))
            {
                _host.LogError("[BetterPicture] Could not get exclusive hotkey control.");
                _host.Window.ShowNotification("Hotkey is already in use by another addon!");
                return;
            }

            _isPhotoModeActive = true;
            _isBarInteractive = true;
            _host.InvalidateOverlay();
            _host.HideMenu();
            
            // Block game inputs and ensure passthrough is off initially.
            _host.BlockGameInput(true);
            _host.Window.SetMousePassthrough(false);
            
            ReloadSettings();
            _brightness = 0;
            UpdateFilterOverlay(); // Initialisiert das Overlay
            _gridForm = new CompositionGridForm(_guideType, _guideColor, _selectedMonitor);
            _gridForm.Show();
            _photoModeBar = new PhotoModeBarForm(_host, _selectedMonitor);
            // The bar's capture button goes through the same path as the hotkey, and its menu
            // button ends photo mode.
            _photoModeBar.OnCapture += OnQuickCaptureHotkey;
            _photoModeBar.OnMenu += ExitPhotoMode;
            _photoModeBar.OnBrightnessChanged += (val) => {
                _brightness = val;
                UpdateFilterOverlay();
            };            
            _photoModeBar.Show();
            _photoModeBar.Activate();
            // Maus in die Mitte des SDR-Panels setzen
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point(_photoModeBar.Left + (_photoModeBar.Width / 2), _photoModeBar.Top + (_photoModeBar.Height / 2));
            System.Windows.Forms.Cursor.Show();
        }

        /// <summary>
        /// Undoes StartPhotoMode. The forms are closed and set to null so the next start builds
        /// fresh ones; thumbnails already shown are not closed here.
        /// </summary>
        private void ExitPhotoMode()
        {
            if (_host == null || !_isPhotoModeActive) return;
            
            _host.ReleaseExclusiveHotkeyControl(this);
            _isPhotoModeActive = false;
            _host.InvalidateOverlay();
            _gridForm?.Close();
            _gridForm = null;
            _photoModeBar?.Close();
            _photoModeBar = null;
            _host.Window.HideFilterOverlay();
            _host.Window.SetMousePassthrough(false);
            
            // Restore game controls and cursor
            _host.BlockGameInput(false);
            System.Windows.Forms.Cursor.Show();
        }

        /// <summary>
        /// Both branches use the same formula and differ only in colour. For example, +50 gives
        /// white at 0.2, -125 gives black at 0.5, and 0 gives black at 0.0.
        /// </summary>
        private void UpdateFilterOverlay()
        {
            if (_host == null) return;

            Color overlayColor;
            float overlayIntensity;

            if (_brightness > 0) // Heller: Weißes Overlay
            {
                overlayColor = Color.White;
                overlayIntensity = Math.Abs(_brightness) / 250.0f; 
            }
            else // Dunkler: Schwarzes Overlay
            {
                overlayColor = Color.Black;
                overlayIntensity = Math.Abs(_brightness) / 250.0f;
            }

            _host.Window.ShowFilterOverlay(overlayColor, overlayIntensity);
        }

        private void TogglePhotoMode()
        {
            if (_isPhotoModeActive) ExitPhotoMode();
            else StartPhotoMode();
        }
        #endregion
        #region Navigation Logic
        private void OpenGalleryAndCloseMenu() => OpenGallery();
        /// <summary>
        /// Reached from the host's menu-return callback, after both settings windows, and when the
        /// overlay is hidden; it resets the state to Root and gives menu control back to the host.
        /// </summary>
        private void GoBack() {
            if (_host == null) return;
            _currentMenuState = MenuState.Root;
            _host.ReleaseMenuControl();
        }
        
        /// <summary>
        /// Modal: after the user confirms a selection, the editor opens once the dialog has closed,
        /// while still inside the gallery's using block.
        /// </summary>
        private void OpenGallery()
        {
            if (_host == null) return;
            _host.HideMenu();
            using (var galleryForm = new GalleryForm(_host, SavePathOriginals, SavePathHdrRaw))
            {
                if (galleryForm.ShowDialog() == System.Windows.Forms.DialogResult.OK && galleryForm.SelectedImagePath != null)
                {
                    OpenEditorWithImage(galleryForm.SelectedImagePath);
                }
            }
        }
        #endregion
        /// <summary>
        /// Draws nothing; all of the addon's visuals live in its own forms and the host's filter
        /// overlay.
        /// </summary>
        public void Draw(Graphics g, Rectangle bounds) { }
        public void OnOverlayVisibilityChanged(bool isVisible)
        {
            if (!isVisible) GoBack();
        }

        /// <summary>
        /// The event is set after the token is cancelled so the waiting loop wakes and exits.
        /// Thumbnails are closed from a copy of the list, because each Close fires FormClosed,
        /// which removes the form from _activeThumbnails.
        /// </summary>
        public void Shutdown()
        {
            _shutdownTokenSource.Cancel();
            _captureQueueSignal.Set(); // Wake up the task to allow it to exit the loop
            _captureQueueSignal.Dispose();
            _shutterSoundPlayer?.Dispose();
            if (_isPhotoModeActive && _host != null)
            {
                _host.ReleaseExclusiveHotkeyControl(this);
            }

            _uiThreadInvoker?.Dispose();
            foreach (var form in _activeThumbnails.ToList())
            {
                form.Close();
            }
            _activeThumbnails.Clear();
            _feedbackForm?.Close();
        }

        /// <summary>
        /// Supplies the English and German strings that the host's T lookups resolve.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, (string en, string de)>? GetLocalizations() => BetterPictureLoc.Map;
    }
}
