using System.Text.Json;

namespace IconChanger2026;

/// <summary>The window settings, kept as settings.json under the data root.</summary>
internal static class AppSettingsStore
{
    static string FilePath => Path.Combine(AppPaths.DataRoot, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    public static bool Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
            return true;
        }
        catch { return false; }
    }

    public static void Delete()
    {
        try { File.Delete(FilePath); } catch { }
    }
}
