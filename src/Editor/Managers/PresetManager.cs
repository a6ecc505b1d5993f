/*
 * Keeps one combined list of presets read from two JSON files: defaults under the add-on's Presets
 * folder and the user's file in the data folder. The constructor fixes both paths and the
 * serializer options, including a converter for PointF curve points, then loads at once. Loading
 * rebuilds Presets with defaults first and marks user entries. Saving rewrites the whole user file
 * with the new preset appended, then reloads so Presets matches disk.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BetterPictureAddon.Editor.Managers;

public class PresetManager
{
    /// <summary>
    /// Cleared and refilled in place on each load, never reassigned after construction, so a
    /// caller's reference follows every reload.
    /// </summary>
    public List<Preset> Presets { get; private set; }
    private readonly string _addonExecutionPath;
    private readonly string _userPresetsPath;
    private readonly JsonSerializerOptions _serializerOptions;

    public PresetManager(string addonExecutionPath, string addonDataPath)
    {
        _addonExecutionPath = addonExecutionPath;
        _userPresetsPath = Path.Combine(addonDataPath, "user_presets.json");
        Presets = new List<Preset>();
        _serializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new PointFJsonConverter() }
        };
        LoadPresets();
    }

    public void LoadPresets()
    {
        // Errors in either file are swallowed: a bad defaults file still lets user presets load,
        // and a bad user file leaves only the defaults.
        Presets.Clear();
        var defaultPresetsPath = Path.Combine(_addonExecutionPath, "Presets", "presets.json");
        if (File.Exists(defaultPresetsPath))
        {
            try
            {
                var jsonString = File.ReadAllText(defaultPresetsPath);
                var defaultPresets = JsonSerializer.Deserialize<List<Preset>>(jsonString, _serializerOptions);
                if (defaultPresets != null) Presets.AddRange(defaultPresets);
            }
            catch (Exception) { }
        }

        if (File.Exists(_userPresetsPath))
        {
            try
            {
                var jsonString = File.ReadAllText(_userPresetsPath);
                if (string.IsNullOrWhiteSpace(jsonString)) return;

                var userPresets = JsonSerializer.Deserialize<List<Preset>>(jsonString, _serializerOptions);
                if (userPresets != null)
                {
                    // Sets the flag on every entry from this file, whatever the JSON held.
                    userPresets.ForEach(p => p.IsUserPreset = true);
                    Presets.AddRange(userPresets);
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Unlike LoadPresets, this throws InvalidDataException on an unreadable user file, so a file
    /// it cannot parse is never overwritten. Names are not checked, so saving a name twice adds a
    /// second entry.
    /// </summary>
    public void SaveUserPreset(string name, Dictionary<string, int> adjustments, List<PointF> curvePoints)
    {
        var newPreset = new Preset
        {
            Name = name,
            Tooltip = "Custom user preset",
            Adjustments = adjustments,
            CurvePoints = curvePoints,
            IsUserPreset = true
        };

        List<Preset> userPresets;
        if (File.Exists(_userPresetsPath))
        {
            var jsonString = File.ReadAllText(_userPresetsPath);
            if (string.IsNullOrWhiteSpace(jsonString))
                userPresets = new List<Preset>();
            else
            {
                try {
                    // The null case throws inside the try, so the catch rewraps it and the caller
                    // sees the outer message with this one as the inner exception.
                    userPresets = JsonSerializer.Deserialize<List<Preset>>(jsonString, _serializerOptions)
                    ?? throw new InvalidDataException("The user presets file is corrupt (deserialized to null).");
                } catch (Exception ex) {
                    throw new InvalidDataException("The user presets file is corrupt and could not be read. Please check or delete it.", ex);
                }
            }
        }
        else
            userPresets = new List<Preset>();

        userPresets.Add(newPreset);
        var directoryPath = Path.GetDirectoryName(_userPresetsPath);
        // Creates the data folder on the first save.
        if (directoryPath != null) Directory.CreateDirectory(directoryPath);

        var updatedJson = JsonSerializer.Serialize(userPresets, _serializerOptions);
        File.WriteAllText(_userPresetsPath, updatedJson);
        // Reloads so Presets includes the new entry after the defaults.
        LoadPresets();
    }

    public int GetValue(Preset preset, string key)
    {
        // A key missing from the preset reads as 0.
        return preset.Adjustments.TryGetValue(key, out var value) ? value : 0;
    }
}
