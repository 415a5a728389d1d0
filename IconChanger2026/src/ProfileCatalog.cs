/*
 * Keeps two JSON lists of icon assignments in one data folder: the main catalog and a separate
 * builder list. Each Record or RecordBuilder overload turns one kind of target into a CatalogEntry
 * and passes it to Put or PutBuilder. Those load the file, drop the entry with the same Id, append
 * the new one and write the whole list back. Reads and writes share one lock, so calls within this
 * process never interleave a load and a save. Paths are stored through Portable with environment
 * placeholders, and Expand turns them back into real paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;

namespace IconChanger2026;

internal static class ProfileCatalog
{
    /// <summary>
    /// A set ICONCHANGER_TEST_ROOT takes precedence over AppPaths.DataRoot; the value is read once
    /// when the type initializes, so changing the variable later has no effect.
    /// </summary>
    internal static readonly string Root = Environment.GetEnvironmentVariable("ICONCHANGER_TEST_ROOT") ?? AppPaths.DataRoot;
    private static readonly string FilePath = System.IO.Path.Combine(Root, "profile-catalog.json");
    private static readonly string BuilderFilePath = System.IO.Path.Combine(Root, "builder-catalog.json");
    /// <summary>
    /// One lock covers both files, so catalog and builder writes are also serialized against each
    /// other.
    /// </summary>
    private static readonly object Sync = new();
    public static List<CatalogEntry> All() { lock (Sync) return Load(); }
    public static List<CatalogEntry> BuilderAll() { lock (Sync) return Load(BuilderFilePath); }
    /// <summary>
    /// The stored source falls back from Path to RegistrySubKey to Id; unlike Create, no
    /// RegistryValueName is appended here.
    /// </summary>
    public static void Record(IconTarget target, string icon) => Put(new CatalogEntry(target.Id, target.Kind.ToString(), target.Name, Portable(target.Path ?? target.RegistrySubKey ?? target.Id), icon, null, null));
    /// <summary>
    /// The Id keeps the raw path with a "shortcut:" prefix, while the source field holds the
    /// portable form.
    /// </summary>
    public static void RecordShortcut(string path, string name, string icon) => Put(new CatalogEntry("shortcut:" + path, "Shortcut", name, Portable(path), icon, null, null));
    /// <summary>
    /// The "taskbar:" prefix keeps this entry apart from a "shortcut:" entry for the same file.
    /// </summary>
    public static void RecordTaskbarShortcut(ShortcutItem item, string icon) => Put(new CatalogEntry("taskbar:" + item.Path, "TaskbarShortcut", item.Name, Portable(item.Path), icon, item.TargetPath, item.AppUserModelId));
    public static void RecordTaskbarShortcut(string path, string name, string icon, string? targetPath, string? appUserModelId) => Put(new CatalogEntry("taskbar:" + path, "TaskbarShortcut", name, Portable(path), icon, targetPath, appUserModelId));
    public static void Record(Start11Item target, string icon) => Put(new CatalogEntry(target.Id, "Start11", target.Name, target.TileKey, icon, null, null));
    /// <summary>
    /// The source joins the registry subkey and value name with "|".
    /// </summary>
    public static void Record(NexusDockItem target, string icon) => Put(new CatalogEntry(target.Id, "Nexus", target.Name, target.RegistrySubKey + "|" + target.RegistryValueName, icon, null, null));
    public static void RecordBuilder(IconTarget target, string icon) => PutBuilder(Create(target, icon));
    public static void RecordBuilderShortcut(string path, string name, string icon) => PutBuilder(new CatalogEntry("shortcut:" + path, "Shortcut", name, Portable(path), icon, null, null));
    /// <summary>
    /// A Product starting with "QuickStart" (case-sensitive) becomes kind QuickStartDock; any other
    /// becomes FlickDock.
    /// </summary>
    public static void Record(PortableDockItem target, string icon) => Put(new CatalogEntry(target.Id, target.Product.StartsWith("QuickStart", StringComparison.Ordinal) ? "QuickStartDock" : "FlickDock", target.Name, target.PackageLocator, icon, target.Target, null));
    public static void RecordBuilderTaskbarShortcut(ShortcutItem item, string icon) => PutBuilder(new CatalogEntry("taskbar:" + item.Path, "TaskbarShortcut", item.Name, Portable(item.Path), icon, item.TargetPath, item.AppUserModelId));
    public static void RecordBuilderTaskbarShortcut(string path, string name, string icon, string? targetPath, string? appUserModelId) => PutBuilder(new CatalogEntry("taskbar:" + path, "TaskbarShortcut", name, Portable(path), icon, targetPath, appUserModelId));
    public static void RecordBuilder(Start11Item target, string icon) => PutBuilder(new CatalogEntry(target.Id, "Start11", target.Name, target.TileKey, icon, null, null));
    public static void RecordBuilder(NexusDockItem target, string icon) => PutBuilder(new CatalogEntry(target.Id, "Nexus", target.Name, target.RegistrySubKey + "|" + target.RegistryValueName, icon, null, null));
    public static void RecordBuilder(PortableDockItem target, string icon) => PutBuilder(new CatalogEntry(target.Id, target.Product.StartsWith("QuickStart", StringComparison.Ordinal) ? "QuickStartDock" : "FlickDock", target.Name, target.PackageLocator, icon, target.Target, null));
    /// <summary>
    /// Matches Id ignoring case and returns the first hit, or null when none exists.
    /// </summary>
    public static CatalogEntry? GetBuilder(string id) => BuilderAll().FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Loading with beforeWrite set lets a read or parse error propagate instead of saving an empty
    /// list over the file.
    /// </summary>
    public static void RemoveBuilder(string id) { lock (Sync) { var l = Load(BuilderFilePath, true); l.RemoveAll(x => x.Id == id); Save(BuilderFilePath, l); } }
    /// <summary>
    /// Writes an empty list rather than deleting the file.
    /// </summary>
    public static void ClearBuilder() { lock (Sync) Save(BuilderFilePath, []); }
    public static void Remove(string id) { lock (Sync) { var l = Load(FilePath, true); l.RemoveAll(x => x.Id == id); Save(l); } }
    /// <summary>
    /// Removing and then appending means re-recording an Id replaces its entry and moves it to the
    /// end of the list.
    /// </summary>
    private static void Put(CatalogEntry entry) { lock (Sync) { var l = Load(FilePath, true); l.RemoveAll(x => x.Id == entry.Id); l.Add(entry); Save(l); } }
    private static void PutBuilder(CatalogEntry entry) { lock (Sync) { var l = Load(BuilderFilePath, true); l.RemoveAll(x => x.Id == entry.Id); l.Add(entry); Save(BuilderFilePath, l); } }
    /// <summary>
    /// For Folder, Drive and FileType the value name is appended, so a source "C:\Data" with value
    /// name "X" is stored as Portable("C:\Data|X").
    /// </summary>
    public static CatalogEntry Create(IconTarget target, string icon) { string source = target.Path ?? target.RegistrySubKey ?? target.Id; if (target.Kind is IconTargetKind.Folder or IconTargetKind.Drive or IconTargetKind.FileType) source += "|" + target.RegistryValueName; return new(target.Id, target.Kind.ToString(), target.Name, Portable(source), icon, null, null); }
    private static List<CatalogEntry> Load() => Load(FilePath);
    /// <summary>
    /// A missing file or a JSON null yields an empty list, and so does a read or parse error for a
    /// lookup. Before a change the error is passed on, so a locked or damaged file is never saved
    /// over.
    /// </summary>
    private static List<CatalogEntry> Load(string path, bool beforeWrite = false) { try { return File.Exists(path) ? JsonSerializer.Deserialize<List<CatalogEntry>>(File.ReadAllText(path)) ?? [] : []; } catch when (!beforeWrite) { return []; } }
    private static void Save(List<CatalogEntry> list) => Save(FilePath, list);
    /// <summary>
    /// The directory is created first so the first save into a new root succeeds; the file is
    /// rewritten in full each time.
    /// </summary>
    private static void Save(string path, List<CatalogEntry> list) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(list)); }
    public static string Portable(string path)
    {
        // Blank roots are dropped, because an empty PUBLIC would match every path. Sorting by
        // length tries the longest root first, so C:\Users\a\AppData\Roaming\x.ico becomes
        // %APPDATA%\x.ico rather than %USERPROFILE%\AppData\Roaming\x.ico.
        var roots = new[]{
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%"),
            (Environment.GetEnvironmentVariable("PUBLIC") ?? "", "%PUBLIC%"),
            (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "%PROGRAMDATA%")
        }.Where(x => !string.IsNullOrWhiteSpace(x.Item1)).OrderByDescending(x => x.Item1.Length);
        foreach (var (physical, symbolic) in roots)
            if (path.StartsWith(physical, StringComparison.OrdinalIgnoreCase)) return symbolic + path[physical.Length..];
        // A path under none of the roots is stored as it is.
        return path;
    }
    /// <summary>
    /// %PUBLIC% is replaced first, falling back to C:\Users\Public when the variable is unset;
    /// ExpandEnvironmentVariables then resolves the other placeholders.
    /// </summary>
    public static string Expand(string path) => Environment.ExpandEnvironmentVariables(path.Replace("%PUBLIC%", Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", StringComparison.OrdinalIgnoreCase));
}
