/*
 * Applies a chosen wallpaper image and a Windows cursor scheme for the current user. For the
 * wallpaper, the image is copied into the app data folder under a content-hash name, the desktop
 * style values are set, and SystemParametersInfo is called. Cursor schemes take two steps. Import
 * checks an INF file, collects the CUR/ANI files around it and reads the scheme name; its result
 * feeds Apply. Apply copies those files, maps the INF's paths onto the copies, writes role values
 * and a Schemes entry under Control Panel\Cursors, then asks Windows to reload. ExtractScheme is
 * the INF parser shared by both steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IconChanger2026;

/// <summary>
/// Files holds full paths found under the INF's folder tree; Apply copies them by file name.
/// </summary>
public sealed record CursorSchemeSource(string Name, string InfPath, IReadOnlyList<string> Files);
/// <summary>
/// ToString returns only Name, so string conversion shows the display name rather than the record's
/// members.
/// </summary>
public sealed record WallpaperImportItem(string Id, string Name, string Path)
{
    public override string ToString() => Name;
}
public sealed record CursorSchemeImport(string Name, string InfPath, string Root);
public sealed record PackageAppearanceImport(List<WallpaperImportItem> Wallpapers, string DefaultWallpaperId, CursorSchemeImport? CursorScheme);

internal static class WallpaperService
{
    private const uint SpiSetDeskWallpaper = 0x0014;
    internal const uint UpdateIni = 0x0001;
    internal const uint SendChange = 0x0002;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SystemParametersInfo(uint action, uint parameter, string value, uint flags);

    /// <summary>
    /// Returns the path of the copy that was actually applied, not the source path.
    /// </summary>
    public static string Apply(string source)
    {
        if (!File.Exists(source)) throw new FileNotFoundException("Wallpaper wurde nicht gefunden.", source);
        var folder = Path.Combine(AppPaths.DataRoot, "Appearance", "Wallpapers");
        Directory.CreateDirectory(folder);
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (extension is not ".jpg" and not ".jpeg" and not ".png" and not ".bmp")
            throw new InvalidDataException("Unterstützt werden JPG, PNG und BMP.");
        // The name is the first 24 hex characters of the file's SHA-256, so two sources with
        // identical bytes and the same extension map to one target, which the copy overwrites.
        var target = Path.Combine(folder, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source))).Substring(0, 24) + extension);
        File.Copy(source, target, true);
        // These style values are written before SystemParametersInfo, so they are already in place
        // when the wallpaper change is sent.
        using (var desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop", true)!)
        {
            desktop.SetValue("WallpaperStyle", "10", RegistryValueKind.String);
            desktop.SetValue("TileWallpaper", "0", RegistryValueKind.String);
        }
        if (!SystemParametersInfo(SpiSetDeskWallpaper, 0, target, UpdateIni | SendChange))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return target;
    }

    public static string? Current()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
        // Yields null when the key is missing or the value is not a string.
        return key?.GetValue("WallPaper") as string;
    }
}

internal static class CursorSchemeService
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint parameter, nint value, uint flags);

    /// <summary>
    /// Order matters: index i here matches position i in an INF path list and in the hints of
    /// InferFromNames.
    /// </summary>
    private static readonly string[] Roles =
    [
        "Arrow", "Help", "AppStarting", "Wait", "Crosshair", "IBeam", "NWPen", "No", "SizeNS", "SizeWE",
        "SizeNWSE", "SizeNESW", "SizeAll", "UpArrow", "Hand", "Pin", "Person"
    ];

    public static CursorSchemeSource Import(string infPath)
    {
        if (!File.Exists(infPath) || !Path.GetExtension(infPath).Equals(".inf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Bitte eine Windows-Cursor-INF-Datei auswählen.");
        // Searches the INF's folder and all subfolders, keeping at most 128 cursor files.
        var files = Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetFullPath(infPath))!, "*", SearchOption.AllDirectories)
            .Where(x => Path.GetExtension(x) is ".cur" or ".CUR" or ".ani" or ".ANI").Take(128).ToList();
        if (files.Count == 0)
            throw new InvalidDataException("Zur INF-Datei wurden keine CUR- oder ANI-Dateien gefunden.");
        var name = ExtractScheme(ReadInf(infPath)).Name;
        // Falls back to the INF file name, e.g. "Aero.inf" gives "Aero", when the INF has no
        // usable scheme name.
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(infPath);
        return new CursorSchemeSource(name, Path.GetFullPath(infPath), files);
    }

    public static void Apply(CursorSchemeSource source)
    {
        var folder = Path.Combine(AppPaths.DataRoot, "Appearance", "Cursors", SafeName(source.Name));
        Directory.CreateDirectory(folder);
        var available = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Files deleted since Import are skipped. Two files with the same name from different
        // subfolders share one target, and the later one wins.
        foreach (var file in source.Files.Where(File.Exists))
        {
            var target = Path.Combine(folder, Path.GetFileName(file));
            File.Copy(file, target, true);
            available[Path.GetFileName(file)] = target;
        }
        // The INF is copied too and parsed from the copy, so the scheme is read again at apply
        // time.
        var inf = Path.Combine(folder, Path.GetFileName(source.InfPath));
        File.Copy(source.InfPath, inf, true);
        var scheme = ExtractScheme(ReadInf(inf));
        // Each INF path is matched to a copy by file name, ignoring case. Paths with no copied
        // match stay as "" so later entries keep their role index.
        var paths = scheme.Paths.Select(x => available.TryGetValue(Path.GetFileName(x), out var found) ? found : "").ToList();
        if (paths.Count == 0) paths = InferFromNames(available.Values);
        if (paths.Count == 0) throw new InvalidDataException("Die Cursorzuordnungen der INF-Datei konnten nicht gelesen werden.");

        using var user = Registry.CurrentUser.CreateSubKey(@"Control Panel\Cursors", true)!;
        // Blank slots are not written, so those roles keep their previous registry value.
        for (var i = 0; i < Roles.Length && i < paths.Count; i++)
            if (!string.IsNullOrWhiteSpace(paths[i])) user.SetValue(Roles[i], paths[i], RegistryValueKind.ExpandString);
        var schemeName = string.IsNullOrWhiteSpace(scheme.Name) ? source.Name : scheme.Name;
        user.SetValue("", schemeName, RegistryValueKind.String);
        using var schemes = user.CreateSubKey("Schemes", true)!;
        // Always stores exactly Roles.Length comma-joined entries: short lists are padded with ""
        // and extra paths are dropped.
        schemes.SetValue(schemeName, string.Join(",", Enumerable.Range(0, Roles.Length).Select(i => i < paths.Count ? paths[i] : "")), RegistryValueKind.String);
        // Runs after every registry write so the reload sees them.
        if (!SystemParametersInfo(0x0057, 0, IntPtr.Zero, WallpaperService.UpdateIni | WallpaperService.SendChange))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Two passes: the first collects [Strings] key=value pairs, and the second expands %key%
    /// tokens and looks for the Schemes line.
    /// </summary>
    private static (string Name, List<string> Paths) ExtractScheme(string text)
    {
        var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inStrings = false;
        foreach (var raw in text.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            // Any section header resets the flag, so only lines under [Strings] are collected; a
            // repeated key keeps its last value.
            if (line.StartsWith("[")) inStrings = line.Equals("[Strings]", StringComparison.OrdinalIgnoreCase);
            else if (inStrings && line.Contains('=')) { var i = line.IndexOf('='); strings[line[..i].Trim()] = Unquote(line[(i + 1)..].Trim()); }
        }
        // Tokens without a [Strings] entry stay literal, e.g. "%10%" remains "%10%".
        string Expand(string value) => Regex.Replace(value, "%([^%]+)%", m => strings.TryGetValue(m.Groups[1].Value, out var found) ? found : m.Value);
        foreach (var raw in text.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = Expand(raw.Trim());
            if (!line.Contains("Control Panel\\Cursors\\Schemes", StringComparison.OrdinalIgnoreCase)) continue;
            var values = Regex.Matches(line, "\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
            // Only the first Schemes line with at least three quoted values is used. Its second
            // value is taken as the name and its last as the path list.
            if (values.Count < 3) continue;
            // The last quoted value is split on commas and only entries ending in .cur or .ani are
            // kept, e.g. "a.cur,b.ani,x.txt" gives two paths.
            var paths = values.Last().Split(',').Select(x => x.Trim().Trim('"')).Where(x => Regex.IsMatch(x, @"\.(cur|ani)$", RegexOptions.IgnoreCase)).ToList();
            return (values.Count >= 3 ? values[1] : "", paths);
        }
        return ("", []);
    }

    /// <summary>
    /// Returns one entry per hint, in Roles order. Each entry is the first file whose name matches
    /// that hint's regex, or "". For example, "busy.ani" fills the Wait slot at index 3.
    /// </summary>
    private static List<string> InferFromNames(IEnumerable<string> files)
    {
        var all = files.ToList();
        var hints = new[] { "arrow|normal|select", "help", "working|appstarting", "busy|wait", "precision|cross", "text|ibeam", "pen|handwriting", "unavailable|no", "vertical|ns", "horizontal|we", "nwse|diag1", "nesw|diag2", "move|all", "alternate|up", "link|hand", "pin", "person" };
        return hints.Select(h => all.FirstOrDefault(f => Regex.IsMatch(Path.GetFileNameWithoutExtension(f), h, RegexOptions.IgnoreCase)) ?? "").ToList();
    }

    private static string ReadInf(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A leading 0xFF 0xFE byte-order mark selects UTF-16 little-endian; anything else is
        // decoded as UTF-8.
        return bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe ? Encoding.Unicode.GetString(bytes) : Encoding.UTF8.GetString(bytes);
    }

    private static string Unquote(string value) => value.Trim().Trim('"');
    /// <summary>
    /// Runs of characters outside letters, digits, dot, underscore and hyphen become "-", so "My
    /// Cursors!" gives "My-Cursors". A name left empty, such as "!!!", becomes "CursorScheme".
    /// </summary>
    private static string SafeName(string value) => Regex.Replace(value, @"[^A-Za-z0-9._-]+", "-").Trim('-') is { Length: > 0 } n ? n : "CursorScheme";
}
