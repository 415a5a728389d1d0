using System.Text.Json;

namespace IconChanger2026;

/// <summary>
/// Remembers which icon file IconChanger assigned to which target, by target Id. The same pattern
/// as OriginalValueStore: one JSON map under the data root, rewritten under a lock.
/// </summary>
internal static class AssignmentStore
{
    private static string FilePath => Path.Combine(AppPaths.DataRoot, "assignments.json");
    private static readonly object Sync = new();

    public static void Record(IconTarget target, string iconPath)
    {
        lock (Sync)
        {
            var items = Load(beforeWrite: true);
            items[target.Id] = iconPath;
            Save(items);
        }
    }

    public static void Remove(IconTarget target)
    {
        lock (Sync)
        {
            var items = Load();
            if (items.Remove(target.Id)) Save(items);
        }
    }

    public static bool Contains(IconTarget target) { lock (Sync) return Load().ContainsKey(target.Id); }

    public static string? GetIconPath(IconTarget target) { lock (Sync) return Load().GetValueOrDefault(target.Id); }

    /// <summary>Ids compare ordinally, as they are stored.</summary>
    public static HashSet<string> GetIds() { lock (Sync) return Load().Keys.ToHashSet(StringComparer.Ordinal); }

    private static void Save(Dictionary<string, string> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
    }

    /// <summary>An unreadable file reads as empty, except before a record, which must not save over it.</summary>
    private static Dictionary<string, string> Load(bool beforeWrite = false)
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch when (!beforeWrite) { return new(); }
    }
}
