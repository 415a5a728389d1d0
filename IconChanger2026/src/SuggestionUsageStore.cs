using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
namespace IconChanger2026;
/// <summary>
/// Tracks which suggestion files the user already applied to each target.
/// Persisted as JSON per data root (user-scoped).
/// </summary>
internal static class SuggestionUsageStore
{
    private static readonly object Sync = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetEnvironmentVariable("ICONCHANGER_TEST_ROOT") ?? AppPaths.DataRoot,
        "suggestion-usage.json");

    /// <summary>SHA-256 of each recorded suggestion file, so a file counts as used
    /// no matter where it is now.</summary>
    public static HashSet<string> UsedHashes()
    {
        // Entries with a blank hash are skipped; hashes compare case-insensitively, matching the
        // uppercase hex written by Record.
        lock (Sync)
            return Load().Values
                .Select(x => x.Sha256)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static SuggestionUsage? Get(string targetId)
    {
        lock (Sync)
            return Load().GetValueOrDefault(targetId);
    }

    /// <summary>Records a successful apply together with the hash of the applied file.</summary>
    public static void Record(string targetId, string sourcePath)
    {
        // A missing source file records nothing and leaves any existing entry for the target
        // unchanged.
        if (!File.Exists(sourcePath)) return;
        using var stream = File.OpenRead(sourcePath);
        var usage = new SuggestionUsage(
            targetId,
            sourcePath,
            Convert.ToHexString(SHA256.HashData(stream)));
        Update(map => map[targetId] = usage);
    }

    /// <summary>Puts back a previous entry, or clears it with <c>null</c>.</summary>
    public static void Restore(string targetId, SuggestionUsage? usage) =>
        Update(map =>
        {
            if (usage == null)
                map.Remove(targetId);
            else
                map[targetId] = usage;
        });

    /// <summary>Forgets the entry for one target.</summary>
    public static void Remove(string targetId) => Update(map => map.Remove(targetId));

    /// <summary>Deletes the whole history.</summary>
    public static void Clear()
    {
        lock (Sync)
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch
            {
                /* best-effort */
            }
        }
    }

    private static void Update(Action<Dictionary<string, SuggestionUsage>> change)
    {
        lock (Sync)
        {
            // Load, change and write run under one lock, so concurrent updates in this process
            // cannot drop each other's entries.
            var map = Load(beforeWrite: true);
            change(map);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(
                FilePath,
                JsonSerializer.Serialize(
                    map.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase),
                    new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Any read or parse failure yields an empty map for a lookup, so a corrupt file is treated as
    /// no history. Update passes the failure on, so the file is never saved over.
    /// </summary>
    private static Dictionary<string, SuggestionUsage> Load(bool beforeWrite = false)
    {
        try
        {
            // Keys are rewrapped case-insensitively because the deserialized dictionary uses the
            // default case-sensitive comparer; if the file holds two keys differing only in case,
            // the constructor throws and the whole history loads as empty.
            return File.Exists(FilePath)
                ? new Dictionary<string, SuggestionUsage>(
                    JsonSerializer.Deserialize<Dictionary<string, SuggestionUsage>>(
                        File.ReadAllText(FilePath)) ?? new(),
                    StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch when (!beforeWrite)
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
