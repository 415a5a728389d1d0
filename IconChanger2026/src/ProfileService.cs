/*
 * Builds and reads zip packages of icon assignments, wallpapers and a cursor scheme. Export
 * filters catalog entries by file existence and edition rank, stores each asset under a name taken
 * from its SHA-256, then writes profile.json and an HMAC-SHA256 of its exact bytes as
 * signature.bin. Inspect and ExtractAppearance both reopen the archive, check entry count, size
 * and paths, recompute that HMAC, validate product, format and edition, and extract assets into a
 * fresh GUID folder under ProfileCatalog.Root, comparing each file's SHA-256 with the manifest.
 * Inspect matches icon entries to local targets; ExtractAppearance takes the manifest Inspect
 * returned and refuses an archive whose name or creation time differs.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace IconChanger2026;

internal static class ProfileService
{
    private const string Product = "IconChanger2026";
    private const string CurrentEdition = "IconChanger2026";
    /// <summary>
    /// Highest edition rank this code loads; ValidateManifest rejects packages whose EditionRank is
    /// above it.
    /// </summary>
    private const int CurrentEditionRank = 5;
    private const string SignatureEntry = "signature.bin";
    /// <summary>
    /// Sign uses this key both when writing and when checking, so a package verifies only under the
    /// same key.
    /// </summary>
    private static readonly byte[] PackageKey = PackageSignature.Key;

    /// <summary>
    /// builderMode only switches the source list between BuilderAll and All; every other argument
    /// passes straight to ExportCatalog.
    /// </summary>
    public static PackageExportResult Export(string zipPath, string name, string description, bool builderMode = false, string targetEdition = CurrentEdition, IEnumerable<WallpaperSource>? wallpapers = null, string? defaultWallpaperId = null, CursorSchemeSource? cursorScheme = null) => ExportCatalog(zipPath, name, description, builderMode ? ProfileCatalog.BuilderAll() : ProfileCatalog.All(), targetEdition, wallpapers, defaultWallpaperId, cursorScheme);

    /// <summary>
    /// Only items that are both selected and available become catalog entries, and the description
    /// is fixed.
    /// </summary>
    public static PackageExportResult ExportIconPackager(string zipPath, string name, IEnumerable<IconPackagerImportItem> selected, string targetEdition = CurrentEdition) => ExportCatalog(zipPath, name, "Imported from the active IconPackager design", selected.Where(x => x.IsSelected && x.IsAvailable).Select(x => ProfileCatalog.Create(x.Target, x.IconPath)).ToList(), targetEdition);

    private static PackageExportResult ExportCatalog(string zipPath, string name, string description, List<CatalogEntry> sourceCatalog, string targetEdition, IEnumerable<WallpaperSource>? wallpapers = null, string? defaultWallpaperId = null, CursorSchemeSource? cursorScheme = null)
    {
        // An unknown edition name throws here, before the zip file is created.
        var (editionName, editionRank) = ResolveExportEdition(targetEdition);
        // Icon paths may carry a ",index" suffix, so they are normalized before the existence
        // check.
        var catalog = sourceCatalog
            .Where(x => File.Exists(NormalizeIconPath(x.IconPath)))
            .Where(x => IsSupportedByEdition(x, editionRank))
            .ToList();
        // Counts entries dropped for either reason. Example: 10 sources, 2 missing files, 1
        // unsupported kind gives 7 kept and skipped = 3.
        int skipped = sourceCatalog.Count - catalog.Count;
        // Only existing wallpapers, at most the first 50; the extension filter below can drop
        // more.
        var selectedWallpapers = (wallpapers ?? []).Where(x => File.Exists(x.Path)).Take(50).ToList();
        // Throws only when nothing at all would be packaged, so a package with only wallpapers or
        // only a cursor scheme is allowed.
        if (catalog.Count == 0 && selectedWallpapers.Count == 0 && cursorScheme == null)
        {
            throw new InvalidOperationException($"Es sind keine für {editionName} exportierbaren Icon-Zuordnungen vorhanden.");
        }
        // Runs after the emptiness check, so that failure leaves any file already at zipPath
        // untouched; from here on the target is overwritten.
        using var stream = File.Create(zipPath);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        var entries = new List<ProfileEntry>();
        // Shared by icons, wallpapers and cursor files so identical content is stored once; the
        // hex hash may differ in case only by comparison rules, hence OrdinalIgnoreCase.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in catalog)
        {
            string source = NormalizeIconPath(item.IconPath);
            string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));
            // The stored extension comes from the kind alone: these four kinds get .png, all
            // others .ico.
            bool bitmap = item.Kind is "Start11" or "Nexus" or "QuickStartDock" or "FlickDock";
            // The first 24 hex characters of the hash name the entry; the full hash goes into the
            // manifest for checking on import.
            string archivePath = "icons/" + hash[..24] + (bitmap ? ".png" : ".ico");
            // A duplicate file is written once, but each catalog item still gets its own
            // ProfileEntry pointing at the shared path.
            if (written.Add(archivePath)) zip.CreateEntryFromFile(source, archivePath, CompressionLevel.Optimal);
            entries.Add(new ProfileEntry(item.Id, item.Kind, item.Name, item.Locator, archivePath, hash, item.TargetPath, item.AppUserModelId));
        }
        var packagedWallpapers = new List<WallpaperPackageEntry>();
        foreach (var item in selectedWallpapers)
        {
            string extension = Path.GetExtension(item.Path).ToLowerInvariant();
            // Wallpapers with other extensions are dropped silently and are not counted in
            // skipped.
            if (extension is not (".jpg" or ".jpeg" or ".png" or ".bmp")) continue;            string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(item.Path)));
            string archivePath = "wallpapers/" + hash[..24] + extension;
            if (written.Add(archivePath)) zip.CreateEntryFromFile(item.Path, archivePath, CompressionLevel.Optimal);
            packagedWallpapers.Add(new WallpaperPackageEntry(item.Id, item.Name, archivePath, hash));
        }
        CursorPackageEntry? packagedCursor = null;
        // If the INF file does not exist, the whole cursor scheme is left out without an error.
        if (cursorScheme != null && File.Exists(cursorScheme.InfPath))
        {
            string infHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(cursorScheme.InfPath)));
            string infArchive = "cursors/scheme.inf";
            zip.CreateEntryFromFile(cursorScheme.InfPath, infArchive, CompressionLevel.Optimal);
            var files = new List<CursorAssetPackageEntry>();
            // Take(128) runs before the extension filter, so fewer than 128 cursor files may end
            // up packaged.
            foreach (var source in cursorScheme.Files.Where(File.Exists).Take(128))
            {
                string extension = Path.GetExtension(source).ToLowerInvariant();
                if (extension is not (".cur" or ".ani")) continue;
                string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));
                string archivePath = "cursors/files/" + hash[..24] + extension;
                if (written.Add(archivePath)) zip.CreateEntryFromFile(source, archivePath, CompressionLevel.Optimal);
                // The original file name is kept so ExtractAppearance can write the file back
                // under that name.
                files.Add(new CursorAssetPackageEntry(Path.GetFileName(source), archivePath, hash));
            }
            // A scheme with no qualifying .cur or .ani file is left out of the manifest.
            if (files.Count > 0) packagedCursor = new CursorPackageEntry(cursorScheme.Name, infArchive, infHash, files);
        }
        // The requested default is kept only if that wallpaper was packaged; otherwise the first
        // packaged one, or null when none were.
        string? packagedDefaultWallpaperId = packagedWallpapers.Any(x => x.Id == defaultWallpaperId) ? defaultWallpaperId : packagedWallpapers.FirstOrDefault()?.Id;
        // Writes format version 3; ValidateManifest accepts 2 or 3.
        var manifest = new ProfileManifest(3, Product, editionName, editionRank, name, description, DateTime.UtcNow, entries, packagedWallpapers, packagedDefaultWallpaperId, packagedCursor);
        // The signature covers these exact bytes, so readers must hash the stored bytes rather
        // than reserialized JSON.
        byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
        using (var jsonEntry = zip.CreateEntry("profile.json", CompressionLevel.Optimal).Open()) jsonEntry.Write(manifestBytes);
        using var signature = zip.CreateEntry(SignatureEntry, CompressionLevel.NoCompression).Open();
        signature.Write(Sign(manifestBytes));
        // The count reports icon entries only, not wallpapers or cursor files.
        return new PackageExportResult(editionName, editionRank, entries.Count, skipped);
    }

    /// <summary>
    /// Matches after trimming and upper-casing; a null request yields a null subject, hits the
    /// default arm and throws.
    /// </summary>
    private static (string Name, int Rank) ResolveExportEdition(string requested) => requested?.Trim().ToUpperInvariant() switch
    {
        "ICONCHANGER2026" => ("IconChanger2026", 5),
        "LIGHT" => ("Light", 1),
        "PRO" => ("Pro", 2),
        "ULTRA" => ("Ultra", 3),
        "INTERNALBETA" => ("InternalBeta", 5),
        _ => throw new InvalidDataException("Die gewählte Ziel-Edition ist ungültig.")
    };

    /// <summary>
    /// Ranks in use: 1 Light, 2 Pro, 3 Ultra, 5 the full editions. Example: a Folder entry at rank
    /// 2 gives false; at rank 1 a ShellRegistry entry passes only for the five listed ids.
    /// </summary>
    private static bool IsSupportedByEdition(CatalogEntry item, int editionRank)
    {
        if (editionRank == 1 && item.Kind == "ShellRegistry")
        {
            return item.Id is "system:thispc" or "system:network" or "system:userfiles" or "system:recycle-empty" or "system:recycle-full";
        }
        // Any kind not listed is excluded at every rank.
        return item.Kind switch
        {
            "Shortcut" or "TaskbarShortcut" => true,
            "FileType" or "ShellRegistry" or "MachineShellIcon" or "Drive" => editionRank >= 2,
            "Nexus" or "Folder" or "Start11" or "QuickStartDock" or "FlickDock" => editionRank >= 3,
            _ => false
        };
    }

    /// <summary>
    /// Returns one import item per assignment whose icon exists in the archive; an item is
    /// preselected only when some local target for it was found.
    /// </summary>
    public static (ProfileManifest Manifest, List<ProfileImportItem> Items) Inspect(string zipPath, IEnumerable<IconTarget> targets, IEnumerable<Start11Item> start11Targets, IEnumerable<NexusDockItem> nexusTargets, IEnumerable<PortableDockItem> portableDockTargets, bool english)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        ValidateArchive(zip);
        byte[] manifestBytes = ReadEntry(zip, "profile.json");
        // The signature is checked before the JSON is parsed; FixedTimeEquals compares the whole
        // arrays.
        if (!CryptographicOperations.FixedTimeEquals(ReadEntry(zip, SignatureEntry), Sign(manifestBytes)))
        {
            throw new InvalidDataException("Die Paketsignatur ist ungültig. Das Profil wurde verändert oder stammt nicht von IconChanger 2026.");
        }
        var manifest = JsonSerializer.Deserialize<ProfileManifest>(manifestBytes) ?? throw new InvalidDataException("Profil ist ungültig.");
        ValidateManifest(manifest);
        // Each call extracts into a new folder; earlier folders are not removed here.
        string extractFolder = Path.Combine(ProfileCatalog.Root, "Imported", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractFolder);
        var list = targets.ToList();
        var start11List = start11Targets.ToList();
        var nexusList = nexusTargets.ToList();
        var dockList = portableDockTargets.ToList();
        var result = new List<ProfileImportItem>();
        foreach (var entry in manifest.Assignments)
        {
            var archived = zip.GetEntry(entry.IconFile);
            // An assignment whose icon entry is absent is skipped, while a hash mismatch below
            // aborts the whole inspection.
            if (archived == null) continue;
            // Only the last path segment is used; entries sharing a hash share a name and are
            // rewritten with the same content.
            string output = Path.Combine(extractFolder, Path.GetFileName(entry.IconFile));
            using (var source = archived.Open()) using (var dest = File.Create(output)) source.CopyTo(dest);
            // The hash is checked after the file is written, so on mismatch the extracted file
            // stays on disk when the exception is thrown.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output))), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Icon-Prüfsumme stimmt nicht.");
            }
            // The fallback only produces targets for three registry kinds with restricted subkeys;
            // otherwise target stays null.
            var target = list.FirstOrDefault(x => x.Id == entry.Id) ?? CreateSafeRegistryTarget(entry, english);
            var start11Target = entry.Kind == "Start11"
                ? start11List.FirstOrDefault(x => x.TileKey.Equals(entry.Locator, StringComparison.OrdinalIgnoreCase))
                : null;
            var nexusTarget = entry.Kind == "Nexus"
                ? nexusList.FirstOrDefault(x => x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase))
                : null;
            var portableDockTarget = entry.Kind is "QuickStartDock" or "FlickDock"
                ? dockList.FirstOrDefault(x => x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase) || x.MatchesPackageLocator(entry.Locator))
                : null;
            string? shortcutPath = null;
            // Order: the expanded locator path if that file exists; else, for the taskbar kind, a
            // taskbar search; else, for a plain Shortcut without a target, a Shortcut target with
            // the same name.
            if (entry.Kind is "Shortcut" or "TaskbarShortcut")
            {
                string profileShortcut = ProfileCatalog.Expand(entry.Locator);
                if (File.Exists(profileShortcut))
                {
                    shortcutPath = profileShortcut;
                }
                else if (entry.Kind == "TaskbarShortcut")
                {
                    shortcutPath = TaskbarShortcutService.Find(entry.Name, entry.TargetPath, entry.AppUserModelId);
                }
                else if (target == null)
                {
                    target = list.FirstOrDefault(x => x.Kind == IconTargetKind.Shortcut
                        && x.Name.Equals(entry.Name, StringComparison.CurrentCultureIgnoreCase));
                }
            }
            var taskbarWindow = entry.Kind == "TaskbarShortcut"
                ? TaskbarWindowService.Find(entry.TargetPath, entry.AppUserModelId)
                : null;
            // Selection and the status text both depend on any one of the lookups succeeding.
            bool selected = target != null || shortcutPath != null || taskbarWindow != null || start11Target != null || nexusTarget != null || portableDockTarget != null;
            string group = entry.Kind switch
            {
                "TaskbarShortcut" => english ? "Taskbar" : "Taskleiste",
                "Shortcut" => "Shortcuts / Apps",
                "FileType" => english ? "File types" : "Dateitypen",
                "Start11" => "Start11",
                "Nexus" => "Nexus",
                "QuickStartDock" => "QuickStart Dock",
                "FlickDock" => "FlickDock",
                _ => english ? "System" : "System"
            };
            result.Add(new ProfileImportItem
            {
                Entry = entry,
                IconPath = output,
                Target = target,
                Start11Target = start11Target,
                NexusTarget = nexusTarget,
                PortableDockTarget = portableDockTarget,
                ShortcutPath = shortcutPath,
                TaskbarWindow = taskbarWindow,
                Group = group,
                IsSelected = selected,
                Status = selected
                    ? (english ? "Ready" : "Bereit")
                    : (english ? "Not found" : "Nicht gefunden")
            });
        }
        return (manifest, result);
    }

    public static PackageAppearanceImport ExtractAppearance(string zipPath, ProfileManifest expected)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        ValidateArchive(zip);
        byte[] manifestBytes = ReadEntry(zip, "profile.json");
        if (!CryptographicOperations.FixedTimeEquals(ReadEntry(zip, SignatureEntry), Sign(manifestBytes)))
        {
            throw new InvalidDataException("Die Paketsignatur ist ungültig.");
        }
        var manifest = JsonSerializer.Deserialize<ProfileManifest>(manifestBytes) ?? throw new InvalidDataException("Profil ist ungültig.");
        ValidateManifest(manifest);
        // Only name and creation time are compared with the previewed manifest; other fields are
        // not.
        if (manifest.CreatedUtc != expected.CreatedUtc || manifest.Name != expected.Name) throw new InvalidDataException("Paketinhalt und Vorschau stimmen nicht überein.");
        string folder = Path.Combine(ProfileCatalog.Root, "ImportedAppearance", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var wallpapers = new List<WallpaperImportItem>();
        foreach (var item in manifest.Wallpapers ?? [])
        {
            // Each wallpaper is written as its Id plus the extension of its archive path.
            string path = ExtractChecked(zip, item.File, item.Sha256, folder, item.Id + Path.GetExtension(item.File));
            wallpapers.Add(new WallpaperImportItem(item.Id, item.Name, path));
        }
        CursorSchemeImport? cursorScheme = null;
        if (manifest.CursorScheme != null)
        {
            string cursorFolder = Path.Combine(folder, "Cursor");
            Directory.CreateDirectory(cursorFolder);
            string inf = ExtractChecked(zip, manifest.CursorScheme.InfFile, manifest.CursorScheme.InfSha256, cursorFolder, "scheme.inf");
            foreach (var file in manifest.CursorScheme.Files)
            {
                // Cursor files go into the same folder as scheme.inf, under their original file
                // names.
                ExtractChecked(zip, file.File, file.Sha256, cursorFolder, Path.GetFileName(file.Name));
            }
            cursorScheme = new CursorSchemeImport(manifest.CursorScheme.Name, inf, cursorFolder);
        }
        return new PackageAppearanceImport(wallpapers, manifest.DefaultWallpaperId, cursorScheme);
    }

    private static string ExtractChecked(ZipArchive zip, string archivePath, string expectedHash, string root, string fileName)
    {
        // Rejects archive paths with "..", a root or a colon. The size range is 1 byte to
        // 134,217,728 bytes (128 × 1024 × 1024), taken from the entry header before extraction.
        if (archivePath.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(archivePath) || archivePath.Contains(':')) throw new InvalidDataException("Unsicherer Medienpfad im Paket.");
        var archived = zip.GetEntry(archivePath) ?? throw new InvalidDataException("Paketdatei fehlt: " + archivePath);
        if (archived.Length is < 1 or > 134_217_728) throw new InvalidDataException("Paketmedium überschreitet das Sicherheitslimit.");
        // GetFileName strips any directory parts from fileName, so output always lands directly in
        // root.
        string output = Path.Combine(root, Path.GetFileName(fileName));
        using (var source = archived.Open()) using (var dest = File.Create(output)) source.CopyTo(dest);
        if (!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output))).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Prüfsumme eines Paketmediums stimmt nicht.");
        return output;
    }

    private static IconTarget? CreateSafeRegistryTarget(ProfileEntry entry, bool english)
    {
        // Builds a target only for a "subKey|valueName" locator, split at the last '|'. Example:
        // "Software\Classes\txtfile\DefaultIcon|" gives that subkey and an empty value name.
        if (entry.Kind is not "ShellRegistry" and not "MachineShellIcon" and not "FileType") return null;
        int separatorIndex = entry.Locator.LastIndexOf('|');
        if (separatorIndex < 0) return null;
        string subKey = ProfileCatalog.Expand(entry.Locator[..separatorIndex]);
        string valueName = entry.Locator[(separatorIndex + 1)..];
        bool allowedExplorerIconValue = subKey.Equals(TargetService.MachineShellIcons, StringComparison.OrdinalIgnoreCase);
        bool allowedFileTypeDefault = subKey.StartsWith(@"Software\Classes\", StringComparison.OrdinalIgnoreCase)
            && subKey.EndsWith(@"\DefaultIcon", StringComparison.OrdinalIgnoreCase);
        // Only the MachineShellIcons key or a Software\Classes\…\DefaultIcon key is accepted; any
        // other subkey yields null.
        if (!allowedExplorerIconValue && !allowedFileTypeDefault) return null;
        var target = new IconTarget
        {
            Id = entry.Id,
            Kind = allowedExplorerIconValue ? IconTargetKind.MachineShellIcon : Enum.Parse<IconTargetKind>(entry.Kind),
            GermanName = entry.Name,
            EnglishName = entry.Name,
            GermanDetail = allowedExplorerIconValue ? "Explorer-Symbol aus IconChanger-Paket" : "Dateitypklasse aus IconChanger-Paket",
            EnglishDetail = allowedExplorerIconValue ? "Explorer icon from IconChanger package" : "File type class from IconChanger package",
            RegistrySubKey = subKey,
            RegistryValueName = valueName
        };
        target.SetLanguage(english);
        return target;
    }

    /// <summary>
    /// Limits: 5,500 entries and 1,000,000,000 bytes total uncompressed length, both read from the
    /// entry headers.
    /// </summary>
    private static void ValidateArchive(ZipArchive zip)
    {
        const int maxEntryCount = 5_500;
        const long maxTotalUncompressedSize = 1_000_000_000;
        if (zip.Entries.Count > maxEntryCount || zip.Entries.Sum(x => x.Length) > maxTotalUncompressedSize)
        {
            throw new InvalidDataException("Profilarchiv ist zu groß.");
        }
        foreach (var entry in zip.Entries)
        {
            // Every entry is checked, not only referenced ones, and ".." anywhere in a name is
            // rejected, even in a name such as "a..b".
            if (entry.FullName.Contains("..", StringComparison.Ordinal)
                || Path.IsPathRooted(entry.FullName)
                || entry.FullName.Contains(':'))
            {
                throw new InvalidDataException("Unsicherer Pfad im Profilarchiv.");
            }
        }
    }
    /// <summary>
    /// Reads a whole entry into memory; the 10,000,000-byte cap is checked against the header
    /// length first.
    /// </summary>
    private static byte[] ReadEntry(ZipArchive zip, string name)
    {
        var found = zip.GetEntry(name) ?? throw new InvalidDataException(name + " fehlt.");
        if (found.Length > 10_000_000) throw new InvalidDataException(name + " ist zu groß.");
        using var input = found.Open(); using var output = new MemoryStream(); input.CopyTo(output); return output.ToArray();
    }
    /// <summary>
    /// A new HMAC instance is made per call.
    /// </summary>
    private static byte[] Sign(byte[] manifestBytes) { using var hmac = new HMACSHA256(PackageKey); return hmac.ComputeHash(manifestBytes); }
    /// <summary>
    /// The edition name must map to a known rank, and the stated EditionRank must equal it.
    /// Example: Edition "Pro" with EditionRank 3 is rejected. "Hyper" (rank 4) is accepted here
    /// although ResolveExportEdition does not produce it.
    /// </summary>
    private static void ValidateManifest(ProfileManifest manifest)
    {
        int rank = manifest.Edition switch
        {
            "IconChanger2026" => 5,
            "Light" => 1,
            "Pro" => 2,
            "Ultra" => 3,
            "Hyper" => 4,
            "InternalBeta" => 5,
            _ => 0
        };
        bool valid = manifest.FormatVersion is 2 or 3
            && manifest.Product == Product
            && rank > 0
            && manifest.EditionRank == rank;
        if (!valid) throw new InvalidDataException("Das IconChanger-Paketformat oder die Editionsangabe ist ungültig.");
        // A package is refused when its rank is above CurrentEditionRank.
        if (manifest.EditionRank > CurrentEditionRank) throw new InvalidDataException("Ein " + manifest.Edition + "-Paket kann mit IconChanger 2026 nicht geladen werden.");
    }

    /// <summary>
    /// Strips a trailing ",index" and surrounding quotes. Example: "\"C:\\x.dll\",3" cuts at the
    /// comma and yields C:\x.dll. A comma at position 0 or 1 is not taken as a separator.
    /// </summary>
    private static string NormalizeIconPath(string value)
    {
        int index = value.LastIndexOf(',');
        return index > 1 ? value[..index].Trim('"') : value.Trim('"');
    }
}
