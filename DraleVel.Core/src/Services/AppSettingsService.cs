using System.Text.Json;
using DraleVel.Models;

namespace DraleVel.Services;

/// <summary>
/// Loads and saves the program's <see cref="AppSettings"/> as JSON in the user's application-data
/// folder (DraleVel/appsettings.json), and keeps its most-recently-used project list.
/// </summary>
public static class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraleVel", "appsettings.json");

    /// <summary>A missing or unreadable file gives fresh settings.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        if (!AtomicFile.TryWriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions), out string? message))
            throw new IOException(message);
    }

    /// <summary>Puts <paramref name="path"/> at the top of the MRU, once.</summary>
    public static AppSettings AddToMru(string path)
    {
        AppSettings settings = Load();
        settings.Mru.RemoveAll(entry => string.Equals(entry, path, StringComparison.Ordinal));
        settings.Mru.Insert(0, path);
        Save(settings);
        return settings;
    }

    public static AppSettings RemoveFromMru(string path)
    {
        AppSettings settings = Load();
        settings.Mru.RemoveAll(entry => string.Equals(entry, path, StringComparison.Ordinal));
        Save(settings);
        return settings;
    }

    public static AppSettings ClearMru()
    {
        AppSettings settings = Load();
        settings.Mru.Clear();
        Save(settings);
        return settings;
    }

    /// <summary>Drops MRU entries whose file no longer exists.</summary>
    public static AppSettings RemoveInvalidMruEntries()
    {
        AppSettings settings = Load();
        settings.Mru.RemoveAll(entry => !File.Exists(entry));
        Save(settings);
        return settings;
    }
}
