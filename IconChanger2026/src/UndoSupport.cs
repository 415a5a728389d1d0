/*
 * Groups helpers used around icon changes. UndoSupport copies icon files under the data root into
 * an Undo folder, so a stored location keeps the old image after the live file is overwritten, and
 * it reduces a location to its file path. WindowTitleBar sets or reads a window's title-bar dark
 * flag through DWM. ShortcutOriginalStore keeps, in a JSON file, the first icon location seen per
 * shortcut path and restores and forgets it on request, with every access serialized by one lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
namespace IconChanger2026;

/// <summary>
/// Undo snapshots reference live icon/app paths. Copying modified targets makes
/// older checkpoints survive the next PNG save.
/// </summary>
internal static class UndoSupport
{
    public static string PreserveIconLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location)) return string.Empty;
        int comma = location.LastIndexOf(',');
        // A number after the last comma is an icon index, as in app.ico,3; a comma at position 0
        // or 1 never counts, and a non-numeric tail keeps the whole string as the path.
        bool hasIndex = comma > 1 && int.TryParse(
            location[(comma + 1)..].Trim(), out int _);
        string path = Environment.ExpandEnvironmentVariables(
            (hasIndex ? location[..comma] : location).Trim().Trim('"'));
        try
        {
            // Adding the trailing separator keeps a sibling such as DataRoot2 from passing the
            // prefix test.
            string root = Path.GetFullPath(AppPaths.DataRoot).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // Files outside the data root, or missing ones, stay referenced as they are; only the
            // application's own files are copied.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(full)) return location;
            string undoRoot = Path.Combine(AppPaths.DataRoot, "Undo");
            Directory.CreateDirectory(undoRoot);
            // A fresh GUID name keeps each copy distinct, so later saves cannot overwrite an
            // earlier checkpoint; the extension is kept.
            string copy = Path.Combine(undoRoot,
                Guid.NewGuid().ToString("N") + Path.GetExtension(full));
            File.Copy(full, copy, true);
            // The index is kept, or ,0 is added when there was none: C:\Data\a.ico,3 becomes
            // Undo\<guid>.ico,3. Any IO failure returns the location unchanged.
            return copy + (hasIndex ? location[comma..] : ",0");
        }
        catch { return location; }
    }

    public static string IconPath(string location)
    {
        if (string.IsNullOrWhiteSpace(location)) return string.Empty;
        int comma = location.LastIndexOf(',');
        // Unlike PreserveIconLocation, no variables are expanded; "C:\x\a.ico",2 gives C:\x\a.ico
        // without quotes.
        return (comma > 1 && int.TryParse(location[(comma + 1)..].Trim(), out _)
            ? location[..comma] : location).Trim().Trim('"');
    }

}

/// <summary>Applies the native Windows title-bar appearance to this window.</summary>
internal static class WindowTitleBar
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr window, int attribute, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(
        IntPtr window, int attribute, out int value, int size);

    public static void Apply(Window window, bool dark)
    {
        try
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            // The handle is zero until the window's native source exists, and then nothing is
            // applied.
            if (handle == IntPtr.Zero) return;
            int value = dark ? 1 : 0;
            // A nonzero return means failure, so attribute 19 is tried with the same value; a
            // second failure or any exception is ignored.
            if (DwmSetWindowAttribute(handle, 20, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, 19, ref value, sizeof(int));
        }
        catch { }
    }

    internal static bool IsDark(Window window)
    {
        try
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            // Only attribute 20 is read; a missing handle, failed call or exception reports false.
            return handle != IntPtr.Zero &&
                DwmGetWindowAttribute(handle, 20, out int value, sizeof(int)) == 0 && value == 1;
        }
        catch { return false; }
    }
}

internal static class ShortcutOriginalStore
{
    private static readonly object Sync = new();
    private static readonly string FilePath = Path.Combine(AppPaths.DataRoot,
        "original-shortcut-icons.json");

    public static void Capture(string path, string iconLocation)
    {
        lock (Sync)
        {
            var values = Load(beforeWrite: true);
            string key = Normalize(path);
            // Only the first location captured for a path is kept, so later changes cannot replace
            // the original.
            if (values.ContainsKey(key)) return;
            values[key] = iconLocation;
            Save(values);
        }
    }

    public static bool RestoreOrDefault(string path)
    {
        lock (Sync)
        {
            var values = Load();
            string key = Normalize(path);
            string? original = values.TryGetValue(key, out string? value) ? value : null;
            // When nothing was captured, null is passed. The entry is removed afterwards so a
            // later Capture records afresh, and true is returned whenever no exception occurs.
            ShortcutService.SetIconLocation(path, original);
            if (values.Remove(key)) Save(values);
            return true;
        }
    }

    public static IReadOnlyList<string> Paths()
    {
        lock (Sync) return [.. Load().Keys];
    }

    private static string Normalize(string path)
    {
        // Expanding and resolving lets differently written forms of one path share a key; an
        // invalid path falls back to the raw string.
        try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)); }
        catch { return path; }
    }

    private static Dictionary<string, string> Load(bool beforeWrite = false)
    {
        try
        {
            // Keys are compared ignoring case, matching Windows paths; an unreadable or empty file
            // counts as no entries, except before a capture, which must not save over it.
            return File.Exists(FilePath)
                ? new(System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(FilePath)) ?? [], StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch when (!beforeWrite) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    private static void Save(Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Keys are sorted so the file layout stays stable between saves.
        File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(
            values.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value),
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
