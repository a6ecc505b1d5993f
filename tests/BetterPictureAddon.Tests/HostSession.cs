using System.Diagnostics;
using SCOverlay.Host;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterPictureAddon.Tests
{
    /// <summary>
    /// The add-on started inside the host stand-in, as the host program starts it, with its data
    /// folders (the add-on's own through XDG_CONFIG_HOME) in a fresh temporary folder.
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        private readonly StringWriter _output = new();

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "bp-test-" + Guid.NewGuid().ToString("N"));
        public StandInHost Host { get; }
        public BetterPictureAddon Addon { get; } = new();
        public string Output => _output.ToString();

        public HostSession(params (string key, string value)[] settings)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Host = new StandInHost(_output, Path.Combine(Root, "host"));
            Host.SetSetting("BP_SavePath_Originals", Path.Combine(Root, "Originals"));
            Host.SetSetting("BP_SavePath_Edited", Path.Combine(Root, "Edited"));
            foreach (var (key, value) in settings) Host.SetSetting(key, value);
            Host.Start(Addon);
        }

        /// <summary>Waits up to ten seconds for the condition, checked on the test thread.</summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 10000) throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits until a form of the type is open, such as a modal dialog a menu click opened.</summary>
        public T WaitForForm<T>() where T : Form
        {
            T form = null;
            WaitFor(() => { Host.Invoke(() => form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)); return form != null; }, typeof(T).Name);
            return form;
        }

        /// <summary>Writes a PNG of one colour, such as an image for the gallery or the editor.</summary>
        public static void SavePng(string path, Rgba32 color, int width = 64, int height = 48)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var image = new Image<Rgba32>(width, height, color);
            image.SaveAsPng(path);
        }

        public void Dispose()
        {
            Host.Execute("quit");
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
