// Stand-in for the overlay host's API (SCOverlay.API): the host program itself can't be had, so
// this holds only the types and members the add-on calls.
using System.Drawing;

namespace SCOverlay.API
{
    /// <summary>Marks the class the host creates from an add-on assembly.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddonAttribute : Attribute { }

    public interface IAddon
    {
        string Name { get; }
        string Author { get; }
        string Version { get; }
        void Initialize(IAddonHost host);
        UserControl? GetSettingsControl(IAddonHost host);
        IEnumerable<AddonControl> GetSettingsControls();
        IEnumerable<AddonButton> GetMainMenuButtons();
        void OnExclusiveHotkey();
        void Draw(Graphics g, Rectangle bounds);
        void OnOverlayVisibilityChanged(bool isVisible);
        void Shutdown();
        IDictionary<string, (string en, string de)>? GetLocalizations();
    }

    public interface IAddonHost
    {
        void LogInfo(string message);
        void LogError(string message);
        void LogError(string message, Exception ex);
        /// <summary>The text for a key; the key itself where there is none.</summary>
        string T(string key);
        string GetSetting(string key, string defaultValue);
        void SetSetting(string key, string value);
        /// <summary>Binds keys such as "Shift+F12" to the callback; a later call with the same id replaces it.</summary>
        void RegisterHotkey(Action callback, string id, string keys);
        void TakeMenuControl(IAddon addon, Action onBack);
        void ReleaseMenuControl();
        void HideMenu();
        void InvalidateOverlay();
        void BlockGameInput(bool block);
        bool RequestExclusiveHotkeyControl(IAddon addon);
        void ReleaseExclusiveHotkeyControl(IAddon addon);
        IOverlayWindow Window { get; }
        float DpiScale { get; }
        Font Theme_TextFont { get; }
        Font Theme_SmallFont { get; }
        Color Theme_Text { get; }
        Color Theme_Background_Opaque { get; }
    }

    /// <summary>The host's overlay window.</summary>
    public interface IOverlayWindow
    {
        void SetMousePassthrough(bool enabled);
        void ShowNotification(string message);
        void ShowFilterOverlay(Color color, float opacity);
        void HideFilterOverlay();
    }

    public class AddonButton
    {
        public string Id { get; }
        public Func<string> Text { get; }
        public Action OnClick { get; }

        public AddonButton(string id, Func<string> text, Action onClick)
        {
            Id = id; Text = text; OnClick = onClick;
        }
    }

    /// <summary>A settings control an add-on hands to the host's settings page.</summary>
    public class AddonControl { }
}
