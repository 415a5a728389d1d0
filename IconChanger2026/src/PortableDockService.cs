/*
 * Finds QuickStart Dock and FlickDock INI files, lists each icon entry in them as an item, and
 * swaps an entry's icon for a PNG while keeping the value it replaced so it can be put back.
 * LoadItems reads each config with Read, keeps the keys that pass IsIconKey and ShouldIncludeIcon,
 * and decodes Base64 labels, targets and icon paths. Apply and Restore share one JSON map of
 * originals keyed by item Id: Apply records the old value through Capture before writing, and
 * Restore takes that record out. Each write copies the INI to a timestamped backup first, then
 * Rewrite replaces the file through a temporary file.
 */
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Diagnostics;
namespace IconChanger2026;
internal static class PortableDockService
{
    /// <summary>
    /// Files looked for in each candidate folder; ProductName labels only quickstart-dock.ini as
    /// QuickStart Dock and all the others as FlickDock.
    /// </summary>
    private static readonly string[] ConfigNames = ["QuickStart-Dock.ini", "FlickDock.ini", "FlickDock-Free.ini", "FlickDock-Pro.ini"];
    private static readonly string StateFolder = Path.Combine(AppPaths.DataRoot, "PortableDocks");
    private static readonly string OriginalFile = Path.Combine(StateFolder, "originals.json");
    private static readonly string IconFolder = Path.Combine(StateFolder, "Icons");
    /// <summary>
    /// An explicitConfig is used only when it names an existing file; otherwise every discovered
    /// config is read. Passing loadIcons false skips all image loading.
    /// </summary>
    public static List<PortableDockItem> LoadItems(string? explicitConfig = null, bool loadIcons = true)
    {
        var files = File.Exists(explicitConfig) ? new[] { Path.GetFullPath(explicitConfig!) } : DiscoverConfigs();
        var items = new List<PortableDockItem>();
        foreach (var config in files)
        {
            var values = Read(config);
            var product = ProductName(config);
            foreach (var (key, raw) in values.Where(x => IsIconKey(x.Key) && ShouldIncludeIcon(values, x.Key, x.Value)))
            {
                var itemKey = ItemStem(key);
                var name = Decode(values.GetValueOrDefault(itemKey + ".Label"));
                if (string.IsNullOrWhiteSpace(name)) name = itemKey;
                // One item stem can yield two recycle bin entries, so the suffix keeps their names
                // apart.
                if (key.EndsWith(".RecycleBin.EmptyIcon", StringComparison.OrdinalIgnoreCase)) name += " — Recycle Bin empty";
                else if (key.EndsWith(".RecycleBin.FullIcon", StringComparison.OrdinalIgnoreCase)) name += " — Recycle Bin full";
                var target = Decode(values.GetValueOrDefault(itemKey + ".Target"));
                var icon = Decode(raw);
                // The Id is the first 20 hex characters of the SHA-256 of "config|key", so the
                // same path and key give the same Id on every load, which is what links an item to
                // its record in the originals map.
                items.Add(new PortableDockItem
                {
                    Id = "portable-dock:" + Hash(config + "|" + key),
                    Product = product,
                    ConfigPath = config,
                    IconKey = key,
                    Name = name,
                    Target = target,
                    IconPath = icon,
                });
            }
        }
        if (loadIcons) items.ForEach(LoadIcon);
        return items.OrderBy(x => x.Product).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
    /// <summary>
    /// The icons are loaded in their own method, so reading the INI files needs no WPF imaging.
    /// </summary>
    static void LoadIcon(PortableDockItem item) => item.Icon = LoadBest(item.ConfigPath, item.IconPath, item.Target);
    /// <summary>
    /// The file name comes from the same config and key as the Id, so saving again for one entry
    /// overwrites its earlier PNG.
    /// </summary>
    public static string SaveManagedPng(string source, PortableDockItem item)
    {
        Directory.CreateDirectory(IconFolder);
        var target = Path.Combine(IconFolder, Hash(item.ConfigPath + "|" + item.IconKey) + ".png");
        SavePngFile(source, target);
        return target;
    }
    /// <summary>
    /// Only the extension is checked, not the file content. The path is stored as Base64 of its
    /// UTF-8 bytes, the form Decode reads back.
    /// </summary>
    public static void Apply(PortableDockItem item, string png)
    {
        if (!Path.GetExtension(png).Equals(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("QuickStart Dock and FlickDock require PNG files.");
        var values = Read(item.ConfigPath);
        // Capture runs before Backup and Rewrite so the old value is recorded before the file
        // changes; if the originals file is unreadable, LoadOriginals throws here and the INI is
        // left untouched. A missing key is recorded as not existing, with an empty value.
        Capture(item, values.TryGetValue(item.IconKey, out var old), old ?? string.Empty);
        Backup(item.ConfigPath);
        Rewrite(item.ConfigPath, item.IconKey, Convert.ToBase64String(Encoding.UTF8.GetBytes(png)));
        item.IconPath = png;
        item.Icon = Start11Service.LoadImage(png);
    }
    /// <summary>
    /// Returns false and writes nothing when no original was recorded for this Id.
    /// </summary>
    public static bool Restore(PortableDockItem item)
    {
        var all = LoadOriginals();
        if (!all.Remove(item.Id, out var original)) return false;
        Backup(item.ConfigPath);
        // The stored value is the raw, still encoded text; null for a key that did not exist makes
        // Rewrite blank out its lines instead of writing an empty value.
        Rewrite(item.ConfigPath, item.IconKey, original.Existed ? original.Value : null);
        SaveOriginals(all);
        item.IconPath = original.Existed ? Decode(original.Value) : string.Empty;
        item.Icon = LoadBest(item.ConfigPath, item.IconPath, item.Target);
        return true;
    }
    public static bool HasOriginal(PortableDockItem item) => LoadOriginals().ContainsKey(item.Id);
    /// <summary>
    /// Gathers configs from the environment variable, from four folders under LocalAppData, and
    /// from the program folders of running processes whose names contain FlickDock or QuickStart;
    /// the case-insensitive set drops duplicate paths.
    /// </summary>
    public static IReadOnlyList<string> DiscoverConfigs()
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddConfiguredPaths(files, Environment.GetEnvironmentVariable("ICONCHANGER_PORTABLE_DOCK_CONFIG"));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var folder in new[] { "FlickDock", "FlickDock Pro", "FlickDock.Pro", "QuickStart Dock" })
            AddConfigFiles(files, Path.Combine(local, folder));
        foreach (var process in Process.GetProcesses())
        {
            // Reading MainModule can throw for processes this one cannot inspect; those are
            // skipped.
            try
            {
                if (!process.ProcessName.Contains("FlickDock", StringComparison.OrdinalIgnoreCase) &&
                    !process.ProcessName.Contains("QuickStart", StringComparison.OrdinalIgnoreCase))
                    continue;
                var folder = Path.GetDirectoryName(process.MainModule?.FileName);
                if (folder != null) AddConfigFiles(files, folder);
            }
            catch { }
            finally { process.Dispose(); }
        }
        return files.ToList();
    }
    static void AddConfiguredPaths(HashSet<string> files, string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured)) return;
        // Entries are split on Path.PathSeparator; a file entry is added whatever its name, while
        // a folder entry adds only files named in ConfigNames.
        foreach (var raw in configured.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (File.Exists(raw)) files.Add(Path.GetFullPath(raw));
            else if (Directory.Exists(raw)) AddConfigFiles(files, raw);
        }
    }
    static void AddConfigFiles(HashSet<string> files, string folder)
    {
        foreach (var name in ConfigNames)
        {
            var path = Path.Combine(folder, name);
            if (File.Exists(path)) files.Add(Path.GetFullPath(path));
        }
    }
    static string ProductName(string config) => Path.GetFileName(config).ToLowerInvariant() == "quickstart-dock.ini" ? "QuickStart Dock" : "FlickDock";
    static bool IsIconKey(string key) => key.EndsWith(".Icon", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith(".RecycleBin.EmptyIcon", StringComparison.OrdinalIgnoreCase) ||
        key.EndsWith(".RecycleBin.FullIcon", StringComparison.OrdinalIgnoreCase);
    static bool ShouldIncludeIcon(Dictionary<string, string> values, string key, string rawIcon)
    {
        var itemKey = ItemStem(key);
        if (key.EndsWith(".Icon", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(values.GetValueOrDefault(itemKey + ".RecycleBin.Enabled"), "True", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(Decode(rawIcon)))
            return false; // placeholder only; empty/full keys are authoritative
        // Tabbed Dock items may carry stale root Icon/Target keys while the
        // active tab owns the real item. Prefer the active tab copies.
        var marker = key.IndexOf(".Tile", StringComparison.OrdinalIgnoreCase);
        // For "Dock1.Tile3.Icon" with Dock1.ActiveTabIndex=0, active is 1 and tabKey is
        // "Dock1.Tab1.Tile3.Icon"; the root key is dropped if that key exists. A missing or
        // unparsable index means Tab1. Keys not starting with Dock, without .Tile, or already
        // under a .Tab are kept.
        if (!key.StartsWith("Dock", StringComparison.OrdinalIgnoreCase) || marker < 0 || key[..marker].Contains(".Tab", StringComparison.OrdinalIgnoreCase)) return true;
        var dockKey = key[..marker];
        var active = int.TryParse(values.GetValueOrDefault(dockKey + ".ActiveTabIndex"), out var index) ? index + 1 : 1;
        var tabKey = dockKey + ".Tab" + active + key[marker..];
        return !values.ContainsKey(tabKey);
    }
    /// <summary>
    /// For "Dock1.Tile3.RecycleBin.FullIcon" this returns "Dock1.Tile3", the stem under which Label
    /// and Target are looked up.
    /// </summary>
    static string ItemStem(string key)
    {
        foreach (var suffix in new[] { ".RecycleBin.EmptyIcon", ".RecycleBin.FullIcon", ".Icon" })
            if (key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return key[..^suffix.Length];
        return key;
    }
    /// <summary>
    /// Lines without '=' or starting with it are ignored. A key repeated in the file, as under
    /// another section, keeps its first value; Rewrite changes every line of it.
    /// </summary>
    static Dictionary<string, string> Read(string path) => File.ReadLines(path)
        .Select(x => (Line: x, Separator: x.IndexOf('=')))
        .Where(x => x.Separator > 0)
        .DistinctBy(x => x.Line[..x.Separator].Trim(), StringComparer.OrdinalIgnoreCase)
        .ToDictionary(x => x.Line[..x.Separator].Trim(), x => x.Line[(x.Separator + 1)..].Trim(),
            StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every line whose trimmed key matches, ignoring case, is changed, and the text up to and
    /// including '=' is kept as written. A key with no line is appended at the end of the file,
    /// after the last section.
    /// </summary>
    static void Rewrite(string path, string key, string? value)
    {
        var lines = File.ReadAllLines(path);
        var found = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var separator = lines[i].IndexOf('=');
            if (separator <= 0 || !lines[i][..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            found = true;
            // Removing a value leaves an empty line, so the line count stays the same.
            lines[i] = value == null ? string.Empty : lines[i][..(separator + 1)] + value;
        }
        var output = lines.ToList();
        if (!found && value != null) output.Add(key + "=" + value);
        var temp = path + ".iconchanger.tmp";
        // Writes UTF-8 without a BOM to a side file and then moves it over the config.
        File.WriteAllLines(temp, output, new UTF8Encoding(false));
        File.Move(temp, path, true);
    }
    static void Backup(string path)
    {
        Directory.CreateDirectory(Path.Combine(StateFolder, "Backups"));
        // The millisecond timestamp gives each write its own backup file.
        File.Copy(path, Path.Combine(StateFolder, "Backups", Path.GetFileNameWithoutExtension(path) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".ini"), true);
    }
    /// <summary>
    /// Only the first capture for an Id is kept, so repeated Apply calls still restore the value
    /// from before the first change.
    /// </summary>
    static void Capture(PortableDockItem item, bool existed, string value)
    {
        var all = LoadOriginals(beforeWrite: true);
        if (!all.ContainsKey(item.Id))
        {
            all[item.Id] = new(item.ConfigPath, item.IconKey, existed, value);
            SaveOriginals(all);
        }
    }
    static Dictionary<string, PortableDockOriginal> LoadOriginals(bool beforeWrite = false)
    {
        // A missing or unreadable originals file gives an empty map, so restore then reports
        // nothing to restore. Before a capture only a missing file does, so an unreadable one is
        // never saved over. The deserialized dictionary uses the default case-sensitive
        // comparer, unlike the empty fallback.
        try { return JsonSerializer.Deserialize<Dictionary<string, PortableDockOriginal>>(File.ReadAllText(OriginalFile)) ?? new(StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) when (!beforeWrite || ex is FileNotFoundException or DirectoryNotFoundException) { return new(StringComparer.OrdinalIgnoreCase); }
    }
    static void SaveOriginals(Dictionary<string, PortableDockOriginal> originals)
    {
        Directory.CreateDirectory(StateFolder);
        File.WriteAllText(OriginalFile, JsonSerializer.Serialize(originals, new JsonSerializerOptions { WriteIndented = true }));
    }
    /// <summary>
    /// Text that is not valid Base64 comes back unchanged, so plain paths are read as they are.
    /// </summary>
    static string Decode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch { return value; }
    }
    /// <summary>
    /// Twenty hex characters are the first ten bytes of the hash.
    /// </summary>
    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..20];
    /// <summary>
    /// When LoadImage gives null for the icon path, the shell icon of the target is used if the
    /// target file exists.
    /// </summary>
    static ImageSource? LoadBest(string config, string icon, string target)
    {
        var iconPath = ResolvePath(config, icon);
        var targetPath = ResolvePath(config, target);
        return Start11Service.LoadImage(iconPath) ?? (File.Exists(targetPath) ? ShellService.GetShellIcon(targetPath) : null);
    }
    /// <summary>
    /// Environment variables are expanded first; empty, fully qualified, or colon-bearing values
    /// are returned as they are, and other relative paths resolve against the config's folder, e.g.
    /// "icons\a.png" beside "C:\Dock\FlickDock.ini" becomes "C:\Dock\icons\a.png".
    /// </summary>
    static string ResolvePath(string config, string? value)
    {
        value = Environment.ExpandEnvironmentVariables(value ?? string.Empty);
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathFullyQualified(value) || value.Contains(':')) return value;
        try { return Path.GetFullPath(value, Path.GetDirectoryName(config)!); }
        catch { return value; }
    }
    /// <summary>
    /// PNG sources are copied unless source and destination are the same path; any other format is
    /// decoded and only its first frame is re-encoded as PNG.
    /// </summary>
    internal static void SavePngFile(string source, string destination)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("Image file not found.", source);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (Path.GetExtension(source).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            if (!Path.GetFullPath(source).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                File.Copy(source, destination, true);
            return;
        }
        using var stream = File.OpenRead(source);
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(decoder.Frames[0]);
        using var output = File.Create(destination);
        encoder.Save(output);
    }
}
