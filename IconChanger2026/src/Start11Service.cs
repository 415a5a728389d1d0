using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Media;

namespace IconChanger2026;

/// <summary>
/// Reads, changes, restores and backs up the PNGs of pinned Start11 tiles. Start11 keeps its
/// groups in Groups11 ("GRP1|Name|0"), each group's pins in GroupContents11\GRP1 ("path|-1|0|0")
/// and each tile's PNG in Start8\CustomTiles under a value named by the pinned path with every
/// backslash turned into an underscore.
/// </summary>
internal static class Start11Service
{
    public const string DefaultRoot = @"Software\Stardock\Start8\Start8.ini";
    private const string TilesKey = @"Start8\CustomTiles";

    private static string _root = DefaultRoot;
    private static string? _testDataRoot;
    private static string DataRoot => _testDataRoot ?? AppPaths.DataRoot;
    private static string StateFolder => Path.Combine(DataRoot, "Start11");
    private static string IconFolder => Path.Combine(StateFolder, "Icons");
    private static string OriginalsFile => Path.Combine(StateFolder, "originals.json");
    private static string BackupFolder => Path.Combine(DataRoot, "Backups", "Start11");

    public static bool IsInstalled { get { using var key = Registry.CurrentUser.OpenSubKey(_root + @"\Groups11"); return key is not null; } }

    /// <summary>The self-test points the service at a scratch registry root and data folder.</summary>
    internal static void UseTestContext(string registryRoot, string dataRoot) => (_root, _testDataRoot) = (registryRoot, dataRoot);

    public static List<Start11Item> LoadItems() => Build(sub =>
    {
        using var key = Registry.CurrentUser.OpenSubKey(_root + "\\" + sub);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Environment names stay unexpanded: the tile key is made from the path as Start11 wrote it.
        foreach (var name in key?.GetValueNames() ?? [])
            if (key!.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string value) values[name] = value;
        return values;
    });

    /// <summary>
    /// Reads the pins of a registry export (.reg, or an .S11Backup archive holding one). Sections
    /// are matched by their ending, so a backup of any root reads the same way.
    /// </summary>
    public static List<Start11Item> LoadBackup(string path)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;
        foreach (var line in ReadBackupText(path).Split('\n').Select(x => x.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
                sections[line[1..^1]] = current = new(StringComparer.OrdinalIgnoreCase);
            else if (current is not null && RegString.Match(line) is { Success: true } match)
                current[Unescape(match.Groups[1].Value)] = Unescape(match.Groups[2].Value);
        }
        return Build(sub => sections.FirstOrDefault(x => x.Key.EndsWith("\\" + sub, StringComparison.OrdinalIgnoreCase)).Value ?? new());
    }

    private static readonly Regex RegString = new("^\"((?:[^\"\\\\]|\\\\.)*)\"=\"((?:[^\"\\\\]|\\\\.)*)\"$");
    private static string Unescape(string value) => Regex.Replace(value, @"\\(.)", "$1");

    private static string ReadBackupText(string path)
    {
        using var stream = File.OpenRead(path);
        if (stream.ReadByte() != 'P' || stream.ReadByte() != 'K')
        {
            stream.Position = 0;
            using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        stream.Position = 0;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries.Where(x => x.Length is > 0 and < 50_000_000))
        {
            using var reader = new StreamReader(entry.Open(), detectEncodingFromByteOrderMarks: true);
            var text = reader.ReadToEnd();
            if (text.Contains("Groups11", StringComparison.OrdinalIgnoreCase)) return text;
        }
        throw new InvalidDataException("The backup holds no Start11 registry export.");
    }

    private static List<Start11Item> Build(Func<string, Dictionary<string, string>> section)
    {
        var tiles = section(TilesKey);
        var result = new List<Start11Item>();
        foreach (var group in section("Groups11").Values.Select(x => x.Split('|')).Where(x => x.Length > 1 && x[0].Length > 0))
        foreach (var target in section(@"GroupContents11\" + group[0]).Values.Select(x => x.Split('|')[0].Trim()).Where(x => x.Length > 0))
        {
            var tileKey = target.Replace('\\', '_');
            var icon = tiles.GetValueOrDefault(tileKey, "");
            var item = new Start11Item
            {
                Id = "start11:" + tileKey,
                GroupId = group[0],
                GroupName = string.IsNullOrWhiteSpace(group[1]) ? group[0] : group[1],
                Target = target,
                TileKey = tileKey,
                // The installed app's name (Office app ids by the app), else the file stem.
                Name = PackageBuilder.BuilderWinUiBridge.ResolveStart11DisplayName(target) ?? (Path.GetFileNameWithoutExtension(target.TrimEnd('\\').Split('\\')[^1]) is { Length: > 0 } name ? name : target),
                IconPath = icon
            };
            // Images are only loaded for PNGs that exist, so reading a backup needs no imaging.
            if (File.Exists(Environment.ExpandEnvironmentVariables(icon))) SetIcon(item);
            result.Add(item);
        }
        // A tile pinned in two groups shares one CustomTiles value, so it is listed once.
        return result.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
    }

    private static void SetIcon(Start11Item item) => item.Icon = LoadImage(item.IconPath);

    /// <summary>Copies or converts the image to a PNG kept under the data root for this tile.</summary>
    public static string SaveManagedPng(string source, Start11Item item)
    {
        var target = ManagedIconPath.For(IconFolder, item.Id, source, ".png");
        PortableDockService.SavePngFile(source, target);
        return target;
    }

    public static void Apply(Start11Item item, string png)
    {
        if (!File.Exists(png)) throw new FileNotFoundException("Icon file not found.", png);
        // The first value seen is kept as the original; an empty original means the tile had no
        // custom PNG, and restoring it deletes the value again.
        var originals = LoadOriginals(beforeWrite: true);
        if (!originals.ContainsKey(item.TileKey))
        {
            originals[item.TileKey] = item.IconPath;
            SaveOriginals(originals);
        }
        CreateFullBackup();
        using (var key = Registry.CurrentUser.CreateSubKey(_root + "\\" + TilesKey, true))
            key.SetValue(item.TileKey, png, RegistryValueKind.String);
        item.IconPath = png;
        item.Icon = LoadImage(png);
    }

    public static bool Restore(Start11Item item)
    {
        var originals = LoadOriginals();
        if (!originals.TryGetValue(item.TileKey, out var original)) return false;
        using (var key = Registry.CurrentUser.CreateSubKey(_root + "\\" + TilesKey, true))
        {
            if (string.IsNullOrEmpty(original)) key.DeleteValue(item.TileKey, false);
            else key.SetValue(item.TileKey, original, RegistryValueKind.String);
        }
        originals.Remove(item.TileKey);
        SaveOriginals(originals);
        item.IconPath = original;
        item.Icon = LoadImage(original);
        return true;
    }

    public static bool HasOriginal(Start11Item item) => LoadOriginals().ContainsKey(item.TileKey);

    public static string? CreateFullBackup()
    {
        using (var root = Registry.CurrentUser.OpenSubKey(_root)) if (root is null) return null;
        Directory.CreateDirectory(BackupFolder);
        var path = Path.Combine(BackupFolder, $"Start11-Full-{DateTime.Now:yyyyMMdd-HHmmssfff}.reg");
        RunReg("export", "HKCU\\" + _root, path, "/y");
        if (!File.Exists(path)) throw new IOException("The Start11 registry backup could not be created.");
        return path;
    }

    public static string? LatestFullBackup() => !Directory.Exists(BackupFolder) ? null :
        Directory.GetFiles(BackupFolder, "Start11-Full-*.reg").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();

    /// <summary>The current state is backed up first, as the restore button promises.</summary>
    public static void RestoreFullBackup(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Start11 backup not found.", path);
        CreateFullBackup();
        RunReg("import", path);
    }

    private static void RunReg(params string[] arguments)
    {
        var info = new ProcessStartInfo("reg.exe") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("reg.exe could not be started.");
        process.WaitForExit();
        if (process.ExitCode != 0) throw new IOException("reg.exe " + arguments[0] + " failed for the Start11 configuration.");
    }

    public static ImageSource? LoadImage(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path ?? "");
        return File.Exists(expanded) ? ShortcutService.LoadIconFile(expanded) : null;
    }

    /// <summary>An unreadable file reads as empty, except before a capture, which must not save over it.</summary>
    private static Dictionary<string, string> LoadOriginals(bool beforeWrite = false)
    {
        try
        {
            var values = File.Exists(OriginalsFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(OriginalsFile)) : null;
            return values is null ? new(StringComparer.OrdinalIgnoreCase) : new(values, StringComparer.OrdinalIgnoreCase);
        }
        catch when (!beforeWrite) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    private static void SaveOriginals(Dictionary<string, string> values)
    {
        Directory.CreateDirectory(StateFolder);
        File.WriteAllText(OriginalsFile, JsonSerializer.Serialize(values));
    }
}
