/*
 * Plain row and result types carry data to a WinUI layer, and the rest of the file keeps icon
 * package drafts and their icon files under ProfileCatalog.Root. NativeIconPackagerBridge builds a
 * normalized package by importing a package file, or by exporting the current or builder state to
 * a temporary zip and importing that. PackageDraftStore keeps a JSON draft that is combined with
 * the builder catalog when read through Merged, and each change rewrites the whole draft file.
 * Icon paths entering the draft go through DurableIconStorage.Persist, which stores them by
 * content hash. RecoverLegacyData runs once and copies JSON documents out of older temporary
 * extraction folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using IconChanger2026.PackageBuilder;

namespace IconChanger2026;

public sealed class WinUiTargetRow
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string DropHint { get; set; } = "";
    public string? CurrentIconPath { get; set; }
    public bool IsCustomized { get; set; }
    public bool AcceptsPng { get; set; }
    public bool IsBuilderAssigned { get; set; }
    public bool RequiresAdministrator { get; set; }
    public object? NativeTarget { get; set; }
    public string? TargetPath { get; set; }
    public string? AppUserModelId { get; set; }
}

public sealed class WinUiSuggestion
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "";
    public string TargetName { get; set; } = "";
    public string IconPath { get; set; } = "";
    public int Score { get; set; }
    public string Reason { get; set; } = "";
    public int Rank { get; set; }
    /// <summary>
    /// Computed on each access from the current IconPath, so it follows later changes to IconPath.
    /// </summary>
    public string PreviewPath
        => IconChanger2026.Preview.HighResolutionPreview.Resolve(IconPath);

    public bool IsSelected { get; set; }
}

public sealed class WinUiPackageInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int Assignments { get; set; }
    public int Applicable { get; set; }
}

public sealed class WinUiApplyResult
{
    public int Applied { get; set; }
    public int Failed { get; set; }
}

public sealed class WinUiResetResult
{
    public int Restored { get; set; }
    public int Failed { get; set; }
}

public static class DarthMode
{
    /// <summary>
    /// The first command-line argument is the executable path, so it is skipped. The match is
    /// ordinal and therefore case-sensitive.
    /// </summary>
    public static bool IsEnabled
        => HasFlag(Environment.GetCommandLineArgs().Skip(1));

    public static bool HasFlag(IEnumerable<string> args)
        => args.Any(x => string.Equals(x, "-darthmode", StringComparison.Ordinal));

    /// <summary>
    /// Guard for callers: throws unless the switch was given on the command line.
    /// </summary>
    public static void Require()
    {
        if (!IsEnabled)
            throw new InvalidOperationException("This function requires -darthmode.");
    }
}

public static class NativeIconPackagerBridge
{
    /// <summary>
    /// Anonymous summary of the catalog root, the profile count and the builder entry count.
    /// </summary>
    public static object Sources()
        => new
        {
            ProfileCatalog.Root,
            Profiles = ProfileCatalog.All().Count,
            Draft = ProfileCatalog.BuilderAll().Count
        };

    /// <summary>
    /// The "package" source imports packagePath directly. The other sources export to a temporary
    /// zip and import it back, so every result goes through the same import and normalization path.
    /// </summary>
    public static BuilderWinUiPackage Snapshot(string source, string? packagePath, bool english)
    {
        if (source == "package")
            return NormalizeFileClasses(BuilderWinUiBridge.Import(packagePath
                ?? throw new InvalidDataException("Missing package path."), english));

        // The GUID in "N" format is 32 hex digits without dashes, so calls running at the same
        // time never share a temp file.
        string temp = Path.Combine(Path.GetTempPath(), "IconChanger-NativeExport-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // Only "current" and "builder" are accepted. Any other source throws before anything
            // is exported, and the finally block then finds no file to delete.
            string name = source switch
            {
                "current" when english => "Current configuration",
                "current" => "Aktuelle Konfiguration",
                "builder" when english => "Builder draft",
                "builder" => "Builder-Entwurf",
                _ => throw new InvalidDataException("Invalid native export source.")
            };
            // The boolean argument selects the builder draft instead of the current configuration.
            ProfileService.Export(temp, name, "", source == "builder", "IconChanger2026");
            return NormalizeFileClasses(BuilderWinUiBridge.Import(temp, english));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static BuilderWinUiPackage NormalizeFileClasses(BuilderWinUiPackage package)
        => NativePackageNormalizer.Normalize(package);
}

public static class PackageDraftStore
{
    /// <summary>
    /// Read-only properties are left out of the draft file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, IgnoreReadOnlyProperties = true };
    private static string PathName => Path.Combine(ProfileCatalog.Root, "package-draft.json");

    /// <summary>
    /// A missing file and a file holding JSON null both give an empty package.
    /// </summary>
    public static BuilderWinUiPackage Read()
        => File.Exists(PathName)
            ? JsonSerializer.Deserialize<BuilderWinUiPackage>(File.ReadAllText(PathName)) ?? new()
            : new BuilderWinUiPackage();

    private static void Write(BuilderWinUiPackage package)
    {
        Directory.CreateDirectory(ProfileCatalog.Root);
        // The text is written to a side file and then moved over the draft. A failure while
        // writing leaves the previous draft untouched.
        string tmp = PathName + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(package, Options));
        File.Move(tmp, PathName, true);
    }

    public static BuilderWinUiPackage Open(string path, bool english)
    {
        // Every icon is persisted before the builder catalog is cleared. If one icon is missing or
        // is not ICO or PNG, Persist throws and the catalog and draft stay as they were.
        BuilderWinUiPackage package = BuilderWinUiBridge.Import(path, english);
        foreach (BuilderWinUiRow row in package.Rows)
        {
            row.IconPath = DurableIconStorage.Persist(row.IconPath);
        }
        ProfileCatalog.ClearBuilder();
        Write(package);
        return package;
    }

    /// <summary>
    /// Builder catalog entries override draft rows with the same Id (case-insensitive): their icon
    /// replaces the row's and the row is selected. Entries with no matching row are added through
    /// FromCatalog. Rows are then ordered by SectionOrder, then TargetName. Nothing is written
    /// here.
    /// </summary>
    public static BuilderWinUiPackage Merged()
    {
        BuilderWinUiPackage package = Read();
        foreach (var entry in ProfileCatalog.BuilderAll())
        {
            BuilderWinUiRow row = package.Rows.FirstOrDefault(x => x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase))
                ?? FromCatalog(entry);
            row.IconPath = entry.IconPath;
            row.IsSelected = true;
            if (!package.Rows.Contains(row)) package.Rows.Add(row);
        }
        package.Rows = package.Rows.OrderBy(x => x.SectionOrder).ThenBy(x => x.TargetName).ToList();
        return package;
    }

    public static string Save(string path, string name, string description)
    {
        // Saving folds the builder entries into the stored draft, but it does not remove them from
        // the catalog.
        BuilderWinUiPackage package = Merged();
        package.Name = name;
        package.Description = description;
        string saved = BuilderWinUiBridge.ExportPackage(path, package);
        Write(package);
        return saved;
    }

    public static void Assign(BuilderWinUiRow row, string icon)
    {
        BuilderWinUiPackage package = Merged();
        // The Id is looked up in the merged package, so rows that exist only as catalog entries
        // can be assigned. An unknown Id makes First throw.
        var target = package.Rows.First(x => x.Id.Equals(row.Id, StringComparison.OrdinalIgnoreCase));
        target.IconPath = DurableIconStorage.Persist(icon);
        target.IsSelected = true;
        // The draft row now holds the icon, so the catalog entry is dropped. The row keeps its
        // catalog data because Merged already copied it in.
        ProfileCatalog.RemoveBuilder(row.Id);
        Write(package);
    }

    public static void Remove(string id)
    {
        // Reads the raw draft rather than Merged, then removes the Id from both the draft and the
        // catalog.
        BuilderWinUiPackage package = Read();
        package.Rows.RemoveAll(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        ProfileCatalog.RemoveBuilder(id);
        Write(package);
    }

    public static void Clear()
    {
        ProfileCatalog.ClearBuilder();
        Write(new BuilderWinUiPackage());
    }

    /// <summary>
    /// Turns a catalog entry into a draft row. Unknown kinds fall into "system" with order 0. For
    /// example, "TaskbarShortcut" becomes "taskbar" with order 20, the same as "app".
    /// </summary>
    private static BuilderWinUiRow FromCatalog(CatalogEntry entry)
    {
        string section = entry.Kind switch
        {
            "Shortcut" => "app",
            "TaskbarShortcut" => "taskbar",
            "Folder" => "folder",
            "FileType" => "filetype",
            "Drive" => "drive",
            "Nexus" => "nexus",
            "Start11" => "start11",
            "QuickStartDock" => "quickstartdock",
            "FlickDock" => "flickdock",
            _ => "system"
        };
        int order = section switch
        {
            "folder" => 10,
            "app"
            or "taskbar" => 20,
            "nexus" => 30,
            "start11" => 31,
            "quickstartdock" => 32,
            "flickdock" => 33,
            "filetype" => 99,
            _ => 0
        };
        return new BuilderWinUiRow
        {
            Id = entry.Id,
            TargetName = entry.Name,
            IconPath = entry.IconPath,
            IsSelected = true,
            SectionOrder = order,
            Section = section,
            DefinitionCategory = section,
            DefinitionKind = entry.Kind,
            DefinitionTarget = entry.Id.Split(':').Last().TrimStart('.'),
            DefinitionLocator = entry.Locator,
            DefinitionNameDe = entry.Name,
            DefinitionNameEn = entry.Name,
            DefinitionMinimumEditionRank = 5,
            DefinitionTargetPath = entry.TargetPath,
            DefinitionAppUserModelId = entry.AppUserModelId
        };
    }
}

/// <summary>
/// Preserves user-selected custom icons as content-addressed files inside
/// the active application data root.
/// </summary>
public static class DurableIconStorage
{
    public static string DataRoot => ProfileCatalog.Root;

    /// <summary>
    /// Files with the same content map to one file, named by the uppercase hex SHA-256 of the bytes
    /// plus the lowercased extension. For example, "C:\x\Logo.PNG" is stored as "&lt;64 hex
    /// digits&gt;.png". An existing file is reused without copying.
    /// </summary>
    public static string Persist(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Icon file not found.", path);
        }

        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension != ".ico" && extension != ".png")
        {
            throw new InvalidDataException("Only ICO or PNG icon files can be stored.");
        }

        string managedRoot = Path.Combine(ProfileCatalog.Root, "ManagedIcons");
        Directory.CreateDirectory(managedRoot);

        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        string durable = Path.Combine(managedRoot, hash + extension);
        if (!File.Exists(durable))
        {
            // Copying to a side file and then moving it keeps a partially copied file from ever
            // carrying the final hash name.
            string temp = durable + ".tmp";
            File.Copy(path, temp, true);
            File.Move(temp, durable, true);
        }
        return durable;
    }

    public static bool IsLegacyTemporaryIcon(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Surrounding quotes are removed, and a trailing ",index" resource suffix is cut off when
        // the comma is past position 1. A quoted path ending in "a.ico,0" under
        // "\Temp\.net\IconChanger" therefore matches.
        string candidate = path.Trim('"');
        int comma = candidate.LastIndexOf(',');
        if (comma > 1) candidate = candidate[..comma];
        return candidate.Contains(@"\Temp\.net\IconChanger", StringComparison.OrdinalIgnoreCase)
            && (Path.GetExtension(candidate).Equals(".ico", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(candidate).Equals(".png", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Recovers JSON documents left in older temporary extraction folders. Icon paths
    /// in them that still point into those temporary folders are copied beneath the
    /// durable root and rewritten before the documents are stored.
    /// </summary>
    public static void RecoverLegacyData()
    {
        // Skipped entirely when the test root variable is set. After that, the marker file makes
        // recovery run at most once per data root.
        if (Environment.GetEnvironmentVariable("ICONCHANGER_TEST_ROOT") is not null) return;
        string marker = Path.Combine(ProfileCatalog.Root, "legacy-data-recovery.json");
        if (File.Exists(marker)) return;
        string extractionRoot = Path.Combine(Path.GetTempPath(), ".net");
        if (!Directory.Exists(extractionRoot)) return;
        string executable = Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "";
        string appExtractionFolder = Path.Combine(extractionRoot, executable);
        if (!Directory.Exists(appExtractionFolder)) return;
        // Looks for "Data" folders under %TEMP%\.net\<executable name>\*, newest first. When the
        // same file name appears in more than one folder, the newest copy is recovered and later
        // ones are skipped.
        var legacyRoots = Directory.EnumerateDirectories(appExtractionFolder)
            .Select(x => Path.Combine(x, "Data"))
            .Where(Directory.Exists)
            .OrderByDescending(x => Directory.GetLastWriteTimeUtc(x))
            .ToArray();
        Directory.CreateDirectory(ProfileCatalog.Root);
        int recovered = 0;
        foreach (string legacyRoot in legacyRoots)
        {
            foreach (string file in Directory.EnumerateFiles(legacyRoot, "*.json", SearchOption.TopDirectoryOnly))
            {
                string destination = Path.Combine(ProfileCatalog.Root, Path.GetFileName(file));
                // Files already in the data root are never overwritten.
                if (File.Exists(destination)) continue;
                try
                {
                    JsonNode? document = JsonNode.Parse(File.ReadAllText(file));
                    RepairDocumentPaths(document);
                    File.WriteAllText(destination, document?.ToJsonString() ?? "null");
                    recovered++;
                }
                catch { }
            }
        }
        // The marker is written even when nothing was recovered, which stops later runs.
        File.WriteAllText(marker, "{\"RecoveredDocuments\":" + recovered + "}");
    }

    /// <summary>
    /// Walks objects and arrays recursively and replaces string values that name legacy temporary
    /// icons with their persisted paths. File.Exists checks the raw text, so only values that are
    /// plain existing paths are replaced.
    /// </summary>
    private static void RepairDocumentPaths(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied first because assigning obj[key] during the loop would change
            // the collection being enumerated.
            foreach (string key in obj.Select(x => x.Key).ToArray())
            {
                if (obj[key] is JsonValue value && value.TryGetValue<string>(out string? text)
                    && IsLegacyTemporaryIcon(text) && File.Exists(text))
                {
                    obj[key] = Persist(text);
                }
                else
                {
                    RepairDocumentPaths(obj[key]);
                }
            }
        }
        else if (node is JsonArray array)
        {
            for (int i = 0; i < array.Count; i++)
            {
                if (array[i] is JsonValue value && value.TryGetValue<string>(out string? text)
                    && IsLegacyTemporaryIcon(text) && File.Exists(text))
                {
                    array[i] = Persist(text);
                }
                else
                {
                    RepairDocumentPaths(array[i]);
                }
            }
        }
    }
}
