// Stand-in for the overlay host program. It does the host's part for one add-on and no more: it
// creates the add-on, runs it on a Windows Forms UI thread, keeps its settings in a JSON file,
// binds its hotkeys and prints what a host would show (logs, menu, notifications, overlay state)
// as lines. Typed commands drive it (see Execute).
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using SCOverlay.API;

namespace SCOverlay.Host
{
    public class StandInHost : IAddonHost
    {
        private readonly TextWriter _output;
        private readonly string _settingsPath;
        private readonly Dictionary<string, string> _settings;
        private readonly Dictionary<string, (string keys, Action callback)> _hotkeys = new();
        private IDictionary<string, (string en, string de)> _texts = new Dictionary<string, (string en, string de)>();
        private IAddon? _exclusiveHolder;
        private OverlayWindow? _window;

        // The process's one UI thread, as a host program has one, shared by every StandInHost the
        // process starts (tests start many). Mono's WindowsFormsSynchronizationContext posts await
        // continuations through a control made on the first UI thread, so on a second UI thread
        // they would run on the first.
        private static Control? _uiThread;
        private static StandInHost? _started;

        public IAddon? Addon { get; private set; }
        public IOverlayWindow Window => _window!;
        public float DpiScale => 1f;
        public Font Theme_TextFont { get; } = new Font(FontFamily.GenericSansSerif, 9f);
        public Font Theme_SmallFont { get; } = new Font(FontFamily.GenericSansSerif, 7.5f);
        public Color Theme_Text => Color.FromArgb(225, 230, 235);
        public Color Theme_Background_Opaque => Color.FromArgb(18, 22, 28);

        public StandInHost(TextWriter output, string dataFolder)
        {
            _output = TextWriter.Synchronized(output);
            Directory.CreateDirectory(dataFolder);
            _settingsPath = Path.Combine(dataFolder, "settings.json");
            _settings = File.Exists(_settingsPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_settingsPath)) ?? new()
                : new();
        }

        /// <summary>Creates the [Addon] class of the assembly at the given path.</summary>
        public static IAddon LoadAddon(string dllPath)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            var type = assembly.GetTypes().First(t => t.IsDefined(typeof(AddonAttribute), false));
            return (IAddon)Activator.CreateInstance(type)!;
        }

        /// <summary>Opens the overlay window on the UI thread, initializes the add-on there and shows the menu.</summary>
        public void Start(IAddon addon)
        {
            Addon = addon;
            _texts = addon.GetLocalizations() ?? _texts;
            _started = this;
            UiThread().Invoke(new Action(() =>
            {
                _window = new OverlayWindow(this);
                _window.Show();
                Guard(() => addon.Initialize(this));
                PrintMenu();
            }));
        }

        /// <summary>Starts the UI thread and its message loop at the first call; unhandled exceptions there are logged.</summary>
        private static Control UiThread()
        {
            lock (typeof(StandInHost))
            {
                if (_uiThread != null) return _uiThread;
                using var started = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    Application.ThreadException += (s, e) => _started?.LogError("Unhandled add-on exception", e.Exception);
                    _uiThread = new Control();
                    _uiThread.CreateControl();
                    started.Set();
                    Application.Run();
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                started.Wait();
                return _uiThread!;
            }
        }

        /// <summary>Reads commands until "quit" or the end of input, each run on the UI thread.</summary>
        public void Run(TextReader input)
        {
            string? line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0) Post(line);
            }
            Execute("quit");
        }

        /// <summary>Runs a command on the UI thread without waiting for it (a dialog it opens may stay open).</summary>
        public void Post(string command) => _window!.BeginInvoke(new Action(() => Handle(command)));

        /// <summary>Runs a command on the UI thread and waits until it returns.</summary>
        public void Execute(string command) => Invoke(() => Handle(command));

        /// <summary>Runs the action on the UI thread and waits until it returns.</summary>
        public void Invoke(Action action) => _window!.Invoke(action);

        private void Handle(string command)
        {
            var parts = command.Trim().Split(new[] { ' ' }, 2);
            var argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "menu": PrintMenu(); break;
                case "key": PressKeys(argument); break;
                case "exclusive": Guard(() => _exclusiveHolder?.OnExclusiveHotkey()); break;
                case "hide": Guard(() => Addon!.OnOverlayVisibilityChanged(false)); break;
                case "show": Guard(() => Addon!.OnOverlayVisibilityChanged(true)); break;
                case "page": Guard(() => CurrentPage().DeliverWebMessage(argument)); break;
                case "fetch": Guard(() => Fetch(argument)); break;
                case "quit":
                    Guard(() => Addon!.Shutdown());
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
                    break;
                default:
                    if (int.TryParse(parts[0], out var number)) Click(number);
                    else _output.WriteLine($"unknown command: {parts[0]} (menu, <number>, key, exclusive, hide, show, page, fetch, quit)");
                    break;
            }
        }

        private void PrintMenu()
        {
            var texts = new List<string>();
            Guard(() => texts = Addon!.GetMainMenuButtons().Select(b => b.Text()).ToList());
            _output.WriteLine("[menu]");
            for (int i = 0; i < texts.Count; i++) _output.WriteLine($"  {i + 1}. {texts[i]}");
        }

        private void Click(int number)
        {
            var buttons = new List<AddonButton>();
            Guard(() => buttons = Addon!.GetMainMenuButtons().ToList());
            if (number < 1 || number > buttons.Count) { _output.WriteLine($"no menu button {number}"); return; }
            Guard(buttons[number - 1].OnClick);
            PrintMenu();
        }

        private void PressKeys(string keys)
        {
            var bound = _hotkeys.Values.Where(h => SameKeys(h.keys, keys)).ToList();
            if (bound.Count == 0) _output.WriteLine($"[hotkey] nothing bound to {keys}");
            foreach (var hotkey in bound) Guard(hotkey.callback);
        }

        private static bool SameKeys(string a, string b) => string.Equals(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

        private static CoreWebView2 CurrentPage() => CoreWebView2.Current ?? throw new InvalidOperationException("No editor page is open.");

        private void Fetch(string argument)
        {
            var parts = argument.Split(new[] { ' ' }, 2);
            if (parts.Length < 2) { _output.WriteLine("usage: fetch <url> <file>"); return; }
            var response = CurrentPage().Fetch(parts[0]);
            using (var file = File.Create(parts[1])) response.Content?.CopyTo(file);
            _output.WriteLine($"[fetch] {parts[0]}: {response.StatusCode} {response.ReasonPhrase}, {new FileInfo(parts[1]).Length} bytes in {parts[1]}");
        }

        /// <summary>An exception from an add-on call is logged, and the host goes on.</summary>
        private void Guard(Action call)
        {
            try { call(); }
            catch (Exception ex) { LogError("Add-on call failed", ex); }
        }

        internal void Print(string line) => _output.WriteLine(line);

        public void LogInfo(string message) => _output.WriteLine("[info] " + message);
        public void LogError(string message) => _output.WriteLine("[error] " + message);
        public void LogError(string message, Exception ex) => _output.WriteLine($"[error] {message} ({ex.GetType().Name}: {ex.Message})");

        public string T(string key) => _texts.TryGetValue(key, out var text) ? text.en : key;

        public string GetSetting(string key, string defaultValue) => _settings.TryGetValue(key, out var value) ? value : defaultValue;

        public void SetSetting(string key, string value)
        {
            _settings[key] = value;
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
        }

        public void RegisterHotkey(Action callback, string id, string keys)
        {
            _hotkeys[id] = (keys, callback);
            _output.WriteLine($"[hotkey] {id} = {keys}");
        }

        public void TakeMenuControl(IAddon addon, Action onBack) => _output.WriteLine($"[menu] {addon.Name} takes the menu");
        public void ReleaseMenuControl() => _output.WriteLine("[menu] released");
        public void HideMenu() => _output.WriteLine("[menu] hidden");
        public void InvalidateOverlay() { }
        public void BlockGameInput(bool block) => _output.WriteLine(block ? "[game input] blocked" : "[game input] unblocked");

        public bool RequestExclusiveHotkeyControl(IAddon addon)
        {
            if (_exclusiveHolder != null && _exclusiveHolder != addon) return false;
            _exclusiveHolder = addon;
            _output.WriteLine($"[exclusive] held by {addon.Name}");
            return true;
        }

        public void ReleaseExclusiveHotkeyControl(IAddon addon)
        {
            if (_exclusiveHolder != addon) return;
            _exclusiveHolder = null;
            _output.WriteLine("[exclusive] released");
        }
    }

    /// <summary>
    /// The host's overlay window: the first open form, as a host's overlay is, kept off screen
    /// and out of captures; it prints what the real overlay would show.
    /// </summary>
    public class OverlayWindow : Form, IOverlayWindow
    {
        private readonly StandInHost _host;

        public OverlayWindow(StandInHost host)
        {
            _host = host;
            Text = "SCOverlay";
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(-100, -100, 1, 1);
        }

        public void SetMousePassthrough(bool enabled) => _host.Print(enabled ? "[passthrough] on" : "[passthrough] off");
        public void ShowNotification(string message) => _host.Print("[notify] " + message);
        public void ShowFilterOverlay(Color color, float opacity) => _host.Print($"[filter] {(color.IsNamedColor ? color.Name : "#" + (color.ToArgb() & 0xFFFFFF).ToString("X6"))} {opacity:F2}");
        public void HideFilterOverlay() => _host.Print("[filter] hidden");
    }
}
