/*
 * Finds a display name for an executable path. Find expands environment variables, strips quotes
 * and needs an existing, fully qualified file. It takes the first uninstall pair whose location
 * equals the path, or equals the file's folder once trailing backslashes are trimmed. Without such
 * a pair it falls back to the file description.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace IconChanger2026.PackageBuilder;

/// <summary>
/// Names of installed programs for dock targets: the uninstall entry whose DisplayIcon or
/// InstallLocation names the executable or its folder, else the executable's file description.
/// </summary>
internal static class InstalledAppNames
{
    /// <summary>
    /// The registry is scanned on the first Find, and later calls reuse the list.
    /// </summary>
    static readonly Lazy<List<(string Name, string Location)>> Entries = new(LoadEntries);

    public static string? Find(string target)
    {
        string path = Environment.ExpandEnvironmentVariables(target ?? "").Trim().Trim('"');
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) return null;
        string folder = Path.GetDirectoryName(path) ?? "";
        // With no match, FirstOrDefault gives a default tuple whose Name is null, so the
        // description fallback runs.
        string? name = Entries.Value.FirstOrDefault(x => x.Location.Equals(path, StringComparison.OrdinalIgnoreCase)
            || x.Location.TrimEnd('\\').Equals(folder, StringComparison.OrdinalIgnoreCase)).Name;
        try { return name ?? (FileVersionInfo.GetVersionInfo(path).FileDescription is { Length: > 0 } description ? description.Trim() : null); }
        catch { return null; }
    }

    static List<(string Name, string Location)> LoadEntries()
    {
        var list = new List<(string Name, string Location)>();
        try
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                using RegistryKey? key = hive.OpenSubKey(root);
                // A missing key gives an empty name list, so that root is skipped.
                foreach (string name in key?.GetSubKeyNames() ?? [])
                {
                    using RegistryKey? entry = key!.OpenSubKey(name);
                    if (entry?.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display)) continue;
                    // DisplayIcon is "path,index".
                    if (entry.GetValue("DisplayIcon") is string icon && icon.Length > 0) list.Add((display, icon.Split(',')[0].Trim().Trim('"')));
                    // One entry can add two pairs, one per value, both with the same display name.
                    if (entry.GetValue("InstallLocation") is string location && location.Length > 0) list.Add((display, location.Trim().Trim('"')));
                }
            }
        }
        catch { }
        // Pairs read before a registry error are still returned.
        return list;
    }
}
