using System.IO;
using System.Text.Json;

namespace IconChanger2026;

/// <summary>
/// Small safety layer for destructive operations. The first successful capture per
/// item is retained so users can restore the pre-inspection value even when the
/// shortcut is changed more than once.
/// </summary>
internal static class OriginalValueStore
{
    private static readonly string FilePath = Path.Combine(AppPaths.DataRoot, "original-values.json");
    private static readonly object Sync = new();

    public static void Capture(string id, string value)
    {
        lock (Sync)
        {
            var items = Load(beforeWrite: true);
            // The first capture wins: a later capture for the same id never replaces the stored
            // value.
            if (items.ContainsKey(id)) return;
            items[id] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole map is rewritten under the lock, so two captures in this process cannot
            // overwrite each other's entries.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
        }
    }

    public static bool TryGet(string id, out string? value)
    {
        lock (Sync) return Load().TryGetValue(id, out value);
    }

    public static void Remove(string id)
    {
        lock (Sync)
        {
            var items = Load();
            // The file is rewritten only when an entry was actually removed.
            if (!items.Remove(id)) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
        }
    }

    private static Dictionary<string, string> Load(bool beforeWrite = false)
    {
        try
        {
            // A missing or empty-null file reads as no originals, and so does an unreadable one
            // for a lookup. Before a capture the error is passed on, so a locked or damaged file
            // is never saved over.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch when (!beforeWrite) { return new(); }
    }
}
