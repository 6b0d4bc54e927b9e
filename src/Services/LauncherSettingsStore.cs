/*
 * Keeps the settings as indented JSON in the user's local application data folder. Load never
 * throws: a missing, unreadable or malformed file, or a JSON null, gives default settings. Save
 * writes to a temporary file first and then moves it over the real file.
 */
using System.IO;
using System.Text.Json;
using Silently.Launcher.Models;

namespace Silently.Launcher.Services;

public static class LauncherSettingsStore
{
    /// <summary>
    /// Reading ignores property-name case, so hand-edited keys with other casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Silently",
        "Launcher");

    public static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new LauncherSettings();
            // Deserialize returns null for a file holding the JSON literal null, which the
            // fallback covers.
            return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath), JsonOptions)
                ?? new LauncherSettings();
        }
        catch
        {
            // Any read or parse error quietly resets to defaults instead of stopping startup.
            return new LauncherSettings();
        }
    }

    public static void Save(LauncherSettings settings)
    {
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(SettingsDirectory);
        var tempPath = SettingsPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        // A crash while writing leaves the old settings file whole, because only a finished
        // temporary file replaces it.
        File.Move(tempPath, SettingsPath, overwrite: true);
    }
}
