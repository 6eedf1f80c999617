using System.IO;
using System.Text.Json;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>Loads and saves the application settings as JSON, keeping a backup of the previous file.</summary>
public class SettingsService
{
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JALLETO");

    private static readonly string SettingsPath = Path.Combine(SettingsDir, "settings.json");

    private static readonly string BackupPath = SettingsPath + ".bak";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                // A file holding JSON null, like a corrupt one, falls through to the backup.
                if (loaded is not null) return Normalize(loaded);
            }
        }
        catch
        {
            // Ignore a corrupt/missing file; fall back to the on-disk backup, then defaults.
        }

        // The backup is the previous settings file, which Save copies before each overwrite.
        try
        {
            if (File.Exists(BackupPath))
            {
                var json = File.ReadAllText(BackupPath);
                var backup = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                if (backup is not null) return Normalize(backup);
            }
        }
        catch
        {
        }

        // Defaults pass through Normalize too, so Tracking is never null on any path.
        return Normalize(new AppSettings());
    }

    /// <summary>
    /// Fills in the tracking state for a loaded/constructed settings object and always re-runs
    /// <see cref="TrackingSettings.ApplyBuiltInDefaults"/>, even when <c>settings.Tracking</c> wasn't loaded from the file.
    /// </summary>
    private static AppSettings Normalize(AppSettings settings)
    {
        // Files written without a Tracking section deserialize it as null.
        settings.Tracking ??= new TrackingSettings();
        settings.Tracking.ApplyBuiltInDefaults();
        return settings;
    }

    public void Save(AppSettings settings)
    {
        // Directory creation and the write below are not caught, so IO errors reach the caller.
        Directory.CreateDirectory(SettingsDir);
        // Keep a copy of the previous settings before overwriting.
        try { if (File.Exists(SettingsPath)) File.Copy(SettingsPath, BackupPath, overwrite: true); } catch { }
        // If this write fails midway, the next Load falls back to the .bak copied just above. A
        // failed backup copy does not stop the save.
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }
    
}
