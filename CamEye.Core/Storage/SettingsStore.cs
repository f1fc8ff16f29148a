using System.Text.Json;

namespace CamEye.Core.Storage;

/// <summary>Reads and writes <see cref="AppSettings"/> as indented JSON at <see cref="AppSettings.SettingsPath"/>.</summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The saved settings; a missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            var path = AppSettings.SettingsPath;
            if (!File.Exists(path)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    public static void Save(AppSettings settings)
    {
        var path = AppSettings.SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
    }
}
