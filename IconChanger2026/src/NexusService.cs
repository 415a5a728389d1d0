/*
 * Finds string registry values under a root key in the current user's hive that look like dock
 * icon paths, lets a caller point one at a new image file or put it back, and keeps on-disk
 * records of each change. LoadItems walks the key tree and filters values through IsDockContext
 * and IsIconValue. Apply records the first-seen value in the originals file, then writes a
 * per-item JSON snapshot and a full reg.exe export, and only then writes the registry. Restore
 * writes the recorded value back and drops its record. StopForUpdate and Start stop and relaunch
 * the dock's process around these edits.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Windows.Media;

namespace IconChanger2026;

/// <summary>
/// One captured registry value with its root, its full key path, its value name and text, and the
/// UTC capture time. The RegistryValueKind is stored as an int and cast back on restore.
/// </summary>
internal sealed record NexusSavedValue(string RootSubKey, string RegistrySubKey, string RegistryValueName, string Value, int ValueKind, DateTime CapturedUtc);

/// <summary>
/// Discovers, changes, restores, and backs up icon references used by the Nexus
/// shortcut dock. The code uses only the registered keys and values as they are
/// already written by Nexus inside the current user's profile.
/// </summary>
internal static class NexusService
{
    public const string DefaultRoot = @"Software\WinSTEP2000";

    private static string? _testDataRoot;
    /// <summary>
    /// While the test override is set, it wins over AppPaths.DataRoot, and passing null restores
    /// the normal root. Every path below is derived on each access, so a change takes effect at
    /// once.
    /// </summary>
    private static string DataRoot => _testDataRoot ?? AppPaths.DataRoot;
    private static string StateFolder => Path.Combine(DataRoot, "Nexus");
    private static string OriginalsFile => Path.Combine(StateFolder, "originals.json");
    private static string BackupFolder => Path.Combine(DataRoot, "Backups", "Nexus");
    /// <summary>
    /// The .exe and .dll entries pass because CleanPath strips a trailing ",index" before the
    /// extension is compared.
    /// </summary>
    private static readonly string[] ImageExtensions = { ".ico", ".png", ".tif", ".tiff", ".webp", ".bmp", ".jpg", ".jpeg", ".exe", ".dll" };
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// True when either the executable is found or the default root key exists.
    /// </summary>
    public static bool IsInstalled { get { if (FindExecutable() is not null) return true; using var key = Registry.CurrentUser.OpenSubKey(DefaultRoot); return key is not null; } }
    public static bool IsRunning => Process.GetProcessesByName("WorkShelf").Length > 0;

    internal static void UseTestDataRoot(string? path) => _testDataRoot = path;

    /// <summary>
    /// Returns an empty list when the root key is missing. Ids compare case-insensitively, so only
    /// the first item scanned per id is kept, and the result is sorted by display name in the
    /// current culture.
    /// </summary>
    public static List<NexusDockItem> LoadItems(string rootSubKey = DefaultRoot)
    {
        var result = new List<NexusDockItem>();
        using var root = Registry.CurrentUser.OpenSubKey(rootSubKey);
        if (root is null) return result;
        Scan(root, rootSubKey, rootSubKey, result, 0);
        return result
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Walks depth-first, reading the current key's values before recursing into each child with
    /// its name appended after a backslash. Depths 0 to 48 are scanned, which bounds recursion.
    /// Failures are swallowed per key or per value, so a partly readable tree still yields items.
    /// </summary>
    private static void Scan(RegistryKey key, string rootSubKey, string keyPath, List<NexusDockItem> result, int depth)
    {
        if (depth > 48) return;
        // The test uses the whole path, so descendants inherit their ancestors' markers. For
        // example, every key under "Software\A\Dock1" qualifies unless some segment contains
        // "Theme".
        var dockContext = IsDockContext(keyPath);
        string[] names;
        try { names = key.GetValueNames(); } catch { names = Array.Empty<string>(); }
        foreach (var valueName in names)
        {
            try
            {
                var kind = key.GetValueKind(valueName);
                if (kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString)) continue;
                // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so IconPath and later
                // captures hold the unexpanded form. Variables are expanded only when checking or
                // loading files.
                var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (!IsIconValue(valueName, value, dockContext)) continue;
                var id = BuildId(keyPath, valueName);
                result.Add(new NexusDockItem
                {
                    Id = id,
                    RootSubKey = rootSubKey,
                    RegistrySubKey = keyPath,
                    RegistryValueName = valueName,
                    RegistryValueKind = kind,
                    Name = ReadDisplayName(key, keyPath, valueName),
                    IconPath = value,
                    Icon = LoadIcon(value!)
                });
            }
            catch
            {
                // One unreadable value should not hide the rest of the dock.
            }
        }

        string[] children;
        try { children = key.GetSubKeyNames(); } catch { children = Array.Empty<string>(); }
        foreach (var child in children)
        {
            try
            {
                using var childKey = key.OpenSubKey(child);
                if (childKey is not null)
                    Scan(childKey, rootSubKey, keyPath + "\\" + child, result, depth + 1);
            }
            catch
            {
                // No permission or transient key churn: continue scanning.
            }
        }
    }

    private static bool IsDockContext(string keyPath)
    {
        // Avoid replacing the entire Nexus theme catalogue with one click.
        // Dock-specific keys are discoverable by their explicit product/key name.
        if (keyPath.Contains("Theme", StringComparison.OrdinalIgnoreCase)) return false;
        return keyPath.Contains("WorkShelf", StringComparison.OrdinalIgnoreCase)
            || keyPath.Contains("Nexus", StringComparison.OrdinalIgnoreCase)
            || keyPath.Contains("Dock", StringComparison.OrdinalIgnoreCase)
            || keyPath.Contains("Shelf", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsIconValue(string valueName, string? value, bool dockContext)
    {
        // Names containing Size, Spacing or Index are rejected even when their text is a path.
        if (!dockContext || string.IsNullOrWhiteSpace(value)) return false;
        if (valueName.Contains("Size", StringComparison.OrdinalIgnoreCase) ||
            valueName.Contains("Spacing", StringComparison.OrdinalIgnoreCase) ||
            valueName.Contains("Index", StringComparison.OrdinalIgnoreCase)) return false;
        // For example, a value named "Target" holding "%SystemRoot%\notepad.exe,0" cleans to
        // "%SystemRoot%\notepad.exe" and has an allowed extension. Because its name mentions
        // neither Icon nor Image, it passes only if the expanded file exists.
        var clean = CleanPath(value);
        var ext = Path.GetExtension(clean);
        return ImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase) &&
               (valueName.Contains("Icon", StringComparison.OrdinalIgnoreCase) ||
                valueName.Contains("Image", StringComparison.OrdinalIgnoreCase) ||
                File.Exists(Environment.ExpandEnvironmentVariables(clean)));
    }

    private static string ReadDisplayName(RegistryKey key, string keyPath, string valueName)
    {
        // The first non-blank string among these sibling values, in this order, becomes the label.
        foreach (var naming in new[] { "Label", "Name", "Title", "Caption", "Description", "Command", "Path", "Filename" })
        {
            try
            {
                if (key.GetValue(naming) is string s && !string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }
        }
        // When the path has no backslash, LastIndexOf returns -1 and the slice keeps the whole
        // path.
        var keyName = keyPath[(keyPath.LastIndexOf('\\') + 1)..];
        return string.IsNullOrWhiteSpace(keyName) ? valueName : keyName;
    }

    public static void Apply(NexusDockItem item, string iconPath)
    {
        // The file check precedes every write. CaptureOriginal must run while item.IconPath still
        // holds the value that is about to be replaced. If CreateBackup throws, for example
        // because reg.exe fails, the registry write is skipped, though the original may already be
        // recorded.
        if (!File.Exists(iconPath)) throw new FileNotFoundException("Icon file not found.", iconPath);
        CaptureOriginal(item);
        CreateBackup(item);
        WriteValue(item, iconPath, item.RegistryValueKind);
        item.IconPath = iconPath;
        item.Icon = LoadIcon(iconPath);
    }

    /// <summary>
    /// Returns false without touching anything when no original exists for this id. Otherwise it
    /// backs up the current state, writes the saved text with its saved kind, and deletes the
    /// record so that a later Apply captures afresh.
    /// </summary>
    public static bool Restore(NexusDockItem item)
    {
        var originals = LoadOriginals();
        if (!originals.TryGetValue(item.Id, out var original)) return false;
        CreateBackup(item);
        WriteValue(item, original.Value, (RegistryValueKind)original.ValueKind);
        originals.Remove(item.Id);
        SaveOriginals(originals);
        item.IconPath = original.Value;
        item.Icon = LoadIcon(original.Value);
        return true;
    }

    public static bool HasOriginal(NexusDockItem item) => LoadOriginals().ContainsKey(item.Id);

    private static void CaptureOriginal(NexusDockItem item)
    {
        // Loading with beforeWrite makes a corrupt or locked originals file throw instead of
        // reading as empty. Reading it as empty would let the save below erase earlier originals.
        var originals = LoadOriginals(beforeWrite: true);
        if (originals.ContainsKey(item.Id)) return;
        originals[item.Id] = new NexusSavedValue(item.RootSubKey, item.RegistrySubKey, item.RegistryValueName,
            item.IconPath!, (int)item.RegistryValueKind, DateTime.UtcNow);
        SaveOriginals(originals);
    }

    private static void CreateBackup(NexusDockItem item)
    {
        Directory.CreateDirectory(BackupFolder);
        // A full export of the item's root precedes every per-item snapshot, and an export failure
        // stops the caller.
        CreateFullBackup(item.RootSubKey);
        var saved = new NexusSavedValue(item.RootSubKey, item.RegistrySubKey, item.RegistryValueName,
            item.IconPath!, (int)item.RegistryValueKind, DateTime.UtcNow);
        // The tag is the first 10 hex characters of the SHA-256 of the id, which gives a short,
        // path-safe name for ids that contain backslashes and "|". The milliseconds in the
        // timestamp keep quick repeats apart.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(item.Id)))[..10];
        File.WriteAllText(Path.Combine(BackupFolder, $"Nexus-{DateTime.Now:yyyyMMdd-HHmmssfff}-{id}.json"),
            JsonSerializer.Serialize(saved, JsonOptions));
    }

    /// <summary>
    /// Returns null when the key is missing. It waits for reg.exe with no timeout, and /y
    /// overwrites a file of the same name. It throws when the process cannot start, exits nonzero,
    /// or leaves no file.
    /// </summary>
    public static string? CreateFullBackup(string rootSubKey = DefaultRoot)
    {
        using var root = Registry.CurrentUser.OpenSubKey(rootSubKey);
        if (root is null) return null;
        Directory.CreateDirectory(BackupFolder);
        var path = Path.Combine(BackupFolder, $"Nexus-Full-{DateTime.Now:yyyyMMdd-HHmmssfff}.reg");
        using var process = Process.Start(new ProcessStartInfo("reg.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "export", "HKCU\\" + rootSubKey, path, "/y" }
        }) ?? throw new InvalidOperationException("Registry backup could not be started.");
        process.WaitForExit();
        if (process.ExitCode != 0 || !File.Exists(path)) throw new IOException("The Nexus registry backup could not be created.");
        return path;
    }

    /// <summary>
    /// Picks the newest file by last-write time rather than by name.
    /// </summary>
    public static string? LatestFullBackup() => !Directory.Exists(BackupFolder) ? null :
        Directory.GetFiles(BackupFolder, "Nexus-Full-*.reg").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

    /// <summary>
    /// Imports the file with reg.exe and waits with no timeout. A nonzero exit code throws.
    /// </summary>
    public static void RestoreFullBackup(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Nexus backup not found.", path);
        var info = new ProcessStartInfo("reg.exe") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        info.ArgumentList.Add("import");
        info.ArgumentList.Add(path);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Registry restore could not be started.");
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException("The Nexus registry backup could not be restored.");
    }

    /// <summary>
    /// RegistrySubKey is opened directly under HKCU, so it must be the full path from the hive, as
    /// Scan builds it. It throws if the key has vanished, and Flush commits the change before
    /// returning.
    /// </summary>
    private static void WriteValue(NexusDockItem item, string value, RegistryValueKind kind)
    {
        using var key = Registry.CurrentUser.OpenSubKey(item.RegistrySubKey, writable: true)
            ?? throw new InvalidOperationException("The Nexus registry entry is no longer available.");
        key.SetValue(item.RegistryValueName, value, kind);
        key.Flush();
    }

    /// <summary>
    /// The executable path is read before the kill because FindExecutable prefers a running
    /// process's module path. Each match is killed with its child processes, with up to 8 seconds
    /// of waiting per process.
    /// </summary>
    public static string? StopForUpdate()
    {
        var executable = FindExecutable();
        foreach (var process in Process.GetProcessesByName("WorkShelf"))
        {
            using var owned = process;
            process.Kill(true);
            process.WaitForExit(8000);
        }
        return executable;
    }

    public static void Start(string? executable = null)
    {
        executable ??= FindExecutable();
        if (executable is null || !File.Exists(executable)) throw new FileNotFoundException("WorkShelf.exe was not found.");
        Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable)! });
    }

    public static string? FindExecutable()
    {
        try
        {
            // MainModule can throw for processes it cannot inspect, which is why the catch is
            // here. The fallback checks the two fixed install folders, 32-bit Program Files first.
            var running = Process.GetProcessesByName("WorkShelf").FirstOrDefault()?.MainModule?.FileName;
            if (running is not null && File.Exists(running)) return running;
        }
        catch { }

        foreach (var item in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Winstep", "WorkShelf.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Winstep", "WorkShelf.exe")
        })
            if (File.Exists(item)) return item;
        return null;
    }

    public static ImageSource? LoadIcon(string location)
    {
        // The cleaned, expanded path is used for the existence test and for two of the loaders.
        // The raw location, index included, goes to GetIconFromLocation. The first non-null result
        // wins.
        var cleaned = Environment.ExpandEnvironmentVariables(CleanPath(location));
        if (!File.Exists(cleaned)) return null;
        return ShortcutService.LoadIconFile(cleaned) ?? ShellService.GetIconFromLocation(location) ?? ShellService.GetShellIcon(cleaned, false);
    }

    private static string CleanPath(string value)
    {
        value = value.Trim();
        var comma = value.LastIndexOf(',');
        // For example, "\"C:\a\b.dll\",-3" drops ",-3" and then its quotes, leaving "C:\a\b.dll".
        // A non-numeric suffix such as ",abc" stays.
        if (comma > 1 && int.TryParse(value[(comma + 1)..].Trim(), out _)) value = value[..comma];
        return value.Trim().Trim('"');
    }

    /// <summary>
    /// Ids key the originals file, so changing this format orphans saved originals.
    /// </summary>
    private static string BuildId(string keyPath, string valueName) => "nexus:" + keyPath + "|" + valueName;

    private static Dictionary<string, NexusSavedValue> LoadOriginals(bool beforeWrite = false)
    {
        try
        {
            var values = File.Exists(OriginalsFile)
                ? JsonSerializer.Deserialize<Dictionary<string, NexusSavedValue>>(File.ReadAllText(OriginalsFile))
                : null;
            // The loaded data is copied into a case-insensitive dictionary because deserialization
            // produces an ordinal one; an unreadable or corrupt file yields an empty set, except
            // before a capture, which must not save over it.
            return values is null ? new(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, NexusSavedValue>(values, StringComparer.OrdinalIgnoreCase);
        }
        catch when (!beforeWrite) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Each save rewrites the whole file from the dictionary passed in.
    /// </summary>
    private static void SaveOriginals(Dictionary<string, NexusSavedValue> values)
    {
        Directory.CreateDirectory(StateFolder);
        File.WriteAllText(OriginalsFile, JsonSerializer.Serialize(values, JsonOptions));
    }
}
