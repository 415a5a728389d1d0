using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IconChanger2026;

/// <summary>
/// The icon of a .lnk or .url shortcut as a "file,index" location. A .lnk goes through
/// TargetService's Windows Script Host code; a .url keeps IconFile and IconIndex as plain INI text
/// in its [InternetShortcut] section.
/// </summary>
internal static class ShortcutService
{
    const string UrlSection = "[InternetShortcut]";

    /// <summary>Points the shortcut at an icon file; the index is always reset to 0.</summary>
    public static void SetIcon(string path, string iconPath)
    {
        // The shortcut's first icon location is kept for Reset all, whichever front end changes it.
        ShortcutOriginalStore.Capture(path, GetIconLocation(path));
        if (IsUrl(path)) WriteUrlIcon(path, iconPath, 0);
        else TargetService.SetShortcutIcon(path, iconPath);
    }

    /// <summary>
    /// Writes back a location read by GetIconLocation, index included. An empty or null location
    /// removes the shortcut's own icon.
    /// </summary>
    public static void SetIconLocation(string path, string? location)
    {
        if (!IsUrl(path)) { TargetService.SetShortcutIconLocation(path, location ?? string.Empty); return; }
        int comma = location?.LastIndexOf(',') ?? -1;
        // The same index rule as UndoSupport: only a number after a comma past position 1 counts.
        int index = comma > 1 && int.TryParse(location![(comma + 1)..].Trim(), out int parsed) ? parsed : 0;
        WriteUrlIcon(path, UndoSupport.IconPath(location ?? string.Empty), index);
    }

    /// <summary>
    /// Returns "file,index", or an empty string when the shortcut has no icon of its own
    /// (Windows Script Host reports that as ",0").
    /// </summary>
    public static string GetIconLocation(string path)
    {
        string? location;
        if (IsUrl(path))
        {
            var values = UrlValues(File.ReadAllLines(path, System.Text.Encoding.Latin1));
            string? file = values.GetValueOrDefault("IconFile");
            // A missing or unreadable IconIndex means the first icon, as the shell reads it.
            location = string.IsNullOrWhiteSpace(file) ? null : file + "," + (int.TryParse(values.GetValueOrDefault("IconIndex"), out int index) ? index : 0);
        }
        else location = TargetService.GetShortcutIconLocation(path);
        string iconFile = UndoSupport.IconPath(location ?? string.Empty);
        return string.IsNullOrWhiteSpace(iconFile) || iconFile.StartsWith(',') ? string.Empty : location!;
    }

    /// <summary>
    /// Refreshes one shortcut in Explorer (SHCNE_UPDATEITEM for the path), or every icon when no
    /// path is given.
    /// </summary>
    public static void RefreshShellIcons(string? path = null)
    {
        if (path is null) ShellService.RefreshIcons();
        else TargetService.SHChangeNotifyPath(0x00002000, 0x2005, path, 0);
    }

    /// <summary>The shortcut's own icon; null when it has none or it cannot be read.</summary>
    public static ImageSource? GetAssignedIcon(string path)
    {
        try
        {
            var location = GetIconLocation(path);
            if (location.Length == 0) return null;
            // An image file is decoded at its best size; resources in .exe/.dll go through the
            // shell.
            return LoadIconFile(Environment.ExpandEnvironmentVariables(UndoSupport.IconPath(location))) ?? ShellService.GetIconFromLocation(location);
        }
        catch { return null; }
    }

    /// <summary>
    /// The shell's icon for the file; a name that does not exist, such as ".ico", gets the icon of
    /// its type.
    /// </summary>
    public static ImageSource? GetShellIcon(string path) =>
        ShellService.GetShellIcon(path, !File.Exists(path) && !Directory.Exists(path));

    /// <summary>
    /// Decodes an image file (.ico, .png and the other formats WPF reads) and returns its largest
    /// frame, frozen for use on any thread; null for anything that does not decode.
    /// </summary>
    public static ImageSource? LoadIconFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames
                .OrderByDescending(x => (long)x.PixelWidth * x.PixelHeight)
                .ThenByDescending(x => x.Format.BitsPerPixel)
                .FirstOrDefault();
            frame?.Freeze();
            return frame;
        }
        catch { return null; }
    }

    static bool IsUrl(string path) => Path.GetExtension(path).Equals(".url", StringComparison.OrdinalIgnoreCase);

    static Dictionary<string, string> UrlValues(IEnumerable<string> lines)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool inSection = false;
        foreach (var line in lines.Select(x => x.Trim()))
        {
            if (line.StartsWith('[')) inSection = line.Equals(UrlSection, StringComparison.OrdinalIgnoreCase);
            else if (inSection && Key(line) is { Length: > 0 } key) values.TryAdd(key, line[(line.IndexOf('=') + 1)..].Trim());
        }
        return values;
    }

    /// <summary>The trimmed key of a "key=value" line; empty for any other line.</summary>
    static string Key(string line) => line.IndexOf('=') is > 0 and var equals ? line[..equals].Trim() : string.Empty;

    /// <summary>
    /// Replaces IconFile and IconIndex in [InternetShortcut], or removes both when file is empty.
    /// Every other line stays as it is; a file without the section gets one at the top.
    /// .url files are ANSI INI files: Latin1 keeps every byte of the other lines as it is.
    /// </summary>
    static void WriteUrlIcon(string path, string file, int index)
    {
        var lines = File.ReadAllLines(path, System.Text.Encoding.Latin1).ToList();
        int section = lines.FindIndex(x => x.Trim().Equals(UrlSection, StringComparison.OrdinalIgnoreCase));
        if (section < 0)
        {
            lines.Insert(0, UrlSection);
            section = 0;
        }
        int end = lines.FindIndex(section + 1, x => x.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        for (int i = end - 1; i > section; i--)
            if (Key(lines[i]).ToLowerInvariant() is "iconfile" or "iconindex")
            {
                lines.RemoveAt(i);
                end--;
            }
        // The new entries go after the section's last line, before any blank lines that end it.
        while (end - 1 > section && string.IsNullOrWhiteSpace(lines[end - 1])) end--;
        if (!string.IsNullOrWhiteSpace(file)) lines.InsertRange(end, ["IconFile=" + file, "IconIndex=" + index]);
        File.WriteAllLines(path, lines, System.Text.Encoding.Latin1);
    }
}
