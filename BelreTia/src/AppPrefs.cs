/*
 * Keeps per-user on/off switches, all true by default, as indented JSON in the user's
 * application-data folder. Load falls back to defaults on any read or parse failure, or when the
 * file holds a literal null.
 */
using System.Text.Json;

namespace BelreTia;

/// <summary>Per-user preferences of the app itself, kept apart from the camera configuration.</summary>
public sealed class AppPrefs
{
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelreTia", "app-settings.json");

    public bool StartCameraOnLaunch { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool NotifyMotion { get; set; } = true;
    public bool Watchdog { get; set; } = true;
    public bool AutoUpdateCheck { get; set; } = true;

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppPrefs Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppPrefs>(File.ReadAllText(FilePath)) ?? new AppPrefs();
        }
        catch { return new AppPrefs(); }
    }

    public void Save()
    {
        // WriteAllText does not create folders, so the BelreTia folder must exist before the first
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
