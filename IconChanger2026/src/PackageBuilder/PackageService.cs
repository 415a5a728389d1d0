/*
 * Builds and reads the signed zip packages that carry icon assignments, wallpapers and a cursor
 * scheme. Export filters and converts the selected rows, stores each file under a path derived
 * from its SHA-256 and writes profile.json plus an HMAC-SHA256 of those exact manifest bytes as
 * signature.bin. Import reverses this: it checks the signature before parsing the manifest,
 * extracts every referenced file into a fresh workspace under the data root and re-hashes it
 * against the manifest. Both sides share the edition table and PackageKey, so a package only
 * imports if its manifest bytes were signed with the same key.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace IconChanger2026.PackageBuilder;

internal static class PackageService
{
    /// <summary>
    /// Caps the assignments in an imported manifest; Import also allows 256 more zip entries than
    /// this for media, cursor files and the two metadata entries.
    /// </summary>
    private const int MaxAssignments = 20000;
    private const long MaxIconBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Decimal units, so the cap is 1.5 GB rather than a power of two.
    /// </summary>
    private const long MaxTotalIconBytes = 1500L * 1000 * 1000;
    private static readonly byte[] PackageKey = PackageSignature.Key;
    /// <summary>
    /// Maps an edition name to its canonical name and rank; "IconChanger2026" and "InternalBeta"
    /// both rank 5. Any other string, including a casing variant, throws, so Import can use this to
    /// reject unknown editions.
    /// </summary>
    public static (string Name, int Rank) Edition(string value) => value switch { "IconChanger2026" => ("IconChanger2026", 5), "Light" => ("Light", 1), "Pro" => ("Pro", 2), "Ultra" => ("Ultra", 3), "Hyper" => ("Hyper", 4), "InternalBeta" => ("InternalBeta", 5), _ => throw new InvalidDataException("Invalid edition") };
    public static ExportResult Export(string path, string editionValue, string name, string description, IEnumerable<BuilderRow> source, IEnumerable<WallpaperSource>? wallpapers = null, string? defaultWallpaperId = null, CursorSchemeSource? cursorScheme = null)
    {
        // The rank limits which rows may be exported: a row whose definition needs a higher rank
        // is silently dropped below.
        var (edition, rank) = Edition(editionValue);
        if (edition == "Hyper") throw new InvalidDataException("Hyper wurde eingestellt und kann nicht mehr als Ziel-Edition exportiert werden.");
        // Rows whose icon file no longer exists are dropped here rather than failing, and are
        // later counted as skipped in the result.
        var rows = source.Where(x => x.IsSelected && x.Definition.MinimumEditionRank <= rank && File.Exists(x.IconPath)).ToList();
        var media = (wallpapers ?? []).Where(x => File.Exists(x.Path)).Take(50).ToList();
        if (rows.Count == 0 && media.Count == 0 && cursorScheme is null)
            throw new InvalidOperationException("Keine exportierbaren Zuordnungen oder Medien ausgewählt.");
        // Rows selected for the same target are grouped case-insensitively. Two rows with the same
        // SourceHash are not a conflict, only differing hashes are.
        var duplicateSelections = rows.GroupBy(x => x.Definition.Id, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Select(row => row.SourceHash).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .ToList();
        if (duplicateSelections.Count > 0)
        {
            // Lists at most eight target names; with 11 conflicts the message ends with the eighth
            // name followed by " (+3)".
            var names = string.Join(", ", duplicateSelections.Take(8).Select(x => x.First().Definition.NameDe));
            if (duplicateSelections.Count > 8) names += $" (+{duplicateSelections.Count - 8})";
            throw new InvalidOperationException("Mehrere unterschiedliche Icons sind für dasselbe Ziel ausgewählt. Bitte pro Ziel nur eine Variante auswählen: " + names + "\n\nMultiple different icons are selected for the same target. Select only one variant per target.");
        }
        // Conflicts were rejected above, so every remaining group holds a single icon and its
        // first row stands for it.
        var canonicalRows = rows.GroupBy(x => x.Definition.Id, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Converted icons are staged in a unique temp folder that the finally block removes, even
        // when the export throws.
        var temporary = Path.Combine(Path.GetTempPath(), "IconChangerBuilder-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            // Disposal order matters: the zip is disposed before the file stream, which finalizes
            // the archive.
            using var output = File.Create(path);
            using var zip = new ZipArchive(output, ZipArchiveMode.Create);
            var entries = new List<ProfileEntry>();
            // Shared by icons, wallpapers and cursor files so identical content is stored once,
            // while each manifest entry still points to it.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in canonicalRows)
            {
                var usesPng = row.Definition.Kind is "Start11" or "Nexus" or "QuickStartDock" or "FlickDock";
                // The temp name uses the first 24 characters of SourceHash, so SourceHash must be
                // at least that long or the slice throws.
                var converted = Path.Combine(temporary, row.SourceHash[..24] + (usesPng ? ".png" : ".ico"));
                if (usesPng) ImageConverter.ToPng(row.IconPath, converted); else ImageConverter.ToIco(row.IconPath, converted);
                // The archive name comes from the hash of the converted file, not the source,
                // because Import verifies the extracted bytes against this value.
                var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(converted)));
                var relative = "icons/" + hash[..24] + (usesPng ? ".png" : ".ico");
                if (written.Add(relative)) zip.CreateEntryFromFile(converted, relative, CompressionLevel.Optimal);
                var definition = row.Definition;
                entries.Add(new ProfileEntry(definition.Id, definition.Kind, definition.NameEn, definition.Locator, relative, hash, definition.TargetPath, definition.AppUserModelId));
            }
            var exportedWallpapers = new List<WallpaperPackageEntry>();
            foreach (var wallpaper in media)
            {
                string extension = Path.GetExtension(wallpaper.Path).ToLowerInvariant();
                // Other image types are skipped without error and do not appear in the manifest.
                if (extension is not (".jpg" or ".jpeg" or ".png" or ".bmp")) continue;
                // Wallpapers are stored unconverted, so their hash is taken from the original
                // file.
                string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(wallpaper.Path)));
                string relative = "wallpapers/" + hash[..24] + extension;
                if (written.Add(relative)) zip.CreateEntryFromFile(wallpaper.Path, relative, CompressionLevel.Optimal);
                exportedWallpapers.Add(new WallpaperPackageEntry(wallpaper.Id, wallpaper.Name, relative, hash));
            }
            CursorPackageEntry? exportedCursorScheme = null;
            if (cursorScheme is not null && File.Exists(cursorScheme.InfPath))
            {
                string infHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(cursorScheme.InfPath)));
                // The inf is written to the zip before any asset is checked.
                zip.CreateEntryFromFile(cursorScheme.InfPath, "cursors/scheme.inf", CompressionLevel.Optimal);
                var assets = new List<CursorAssetPackageEntry>();
                // Missing files are filtered out before the limit, so up to 128 existing files are
                // considered, and of those only .cur and .ani are kept.
                foreach (string sourcePath in cursorScheme.Files.Where(File.Exists).Take(128))
                {
                    string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
                    if (extension is not (".cur" or ".ani")) continue;
                    string assetHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath)));
                    string relative = "cursors/files/" + assetHash[..24] + extension;
                    if (written.Add(relative)) zip.CreateEntryFromFile(sourcePath, relative, CompressionLevel.Optimal);
                    assets.Add(new CursorAssetPackageEntry(Path.GetFileName(sourcePath), relative, assetHash));
                }
                // The manifest references the scheme only when at least one cursor file was added.
                if (assets.Count > 0) exportedCursorScheme = new CursorPackageEntry(cursorScheme.Name, "cursors/scheme.inf", infHash, assets);
            }
            // Falls back to the first exported wallpaper when the requested default was skipped or
            // not given, and to null when no wallpaper was exported.
            string? exportedDefault = exportedWallpapers.Any(x => x.Id == defaultWallpaperId) ? defaultWallpaperId : exportedWallpapers.FirstOrDefault()?.Id;
            // Format version 3 is written; Import accepts versions 2 and 3.
            var manifest = new ProfileManifest(3, "IconChanger2026", edition, rank, name, description, DateTime.UtcNow, entries, exportedWallpapers, exportedDefault, exportedCursorScheme);
            byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
            // In create mode only one entry stream can be open at a time, so the manifest stream
            // is closed before signature.bin is created.
            using (var profile = zip.CreateEntry("profile.json", CompressionLevel.Optimal).Open()) profile.Write(manifestBytes);
            using var hmac = new HMACSHA256(PackageKey);
            using var signature = zip.CreateEntry("signature.bin", CompressionLevel.NoCompression).Open();
            // The HMAC covers the serialized manifest bytes exactly as written, so Import must
            // hash the raw entry bytes rather than re-serialize the parsed object.
            signature.Write(hmac.ComputeHash(manifestBytes));
            // The skipped count is every selected row minus the exported entries, so it includes
            // rank-filtered, missing-file and same-hash duplicate rows.
            return new ExportResult(edition, entries.Count, source.Count(x => x.IsSelected) - entries.Count, path);
        }
        finally { try { Directory.Delete(temporary, true); } catch { } }
    }
    public static PackageImportResult Import(string path, bool english, bool loadPreviews = true)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Package not found.", path);
        // The workspace lies under the program's own data root (AppPaths: test root, data root,
        // portable Data folder, local application data).
        string workspace = Path.Combine(AppPaths.DataRoot, "PackageImports", "Package-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workspace);
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // With the default cap this allows up to 20256 entries before anything is read.
            if (zip.Entries.Count > MaxAssignments + 256) throw new InvalidDataException("Das Paket enthält zu viele Dateien.");
            // Names that differ only in case would be ambiguous for the case-insensitive lookups
            // below, so they are rejected outright.
            if (zip.Entries.GroupBy(x => x.FullName, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1)) throw new InvalidDataException("Das Paket enthält doppelte Dateinamen.");
            var manifestEntry = zip.GetEntry("profile.json") ?? throw new InvalidDataException("profile.json fehlt.");
            var signatureEntry = zip.GetEntry("signature.bin") ?? throw new InvalidDataException("signature.bin fehlt.");
            var manifestBytes = ReadEntry(manifestEntry, 4 * 1024 * 1024);
            // Up to 64 bytes are read, but only exactly 32, the HMAC-SHA256 length, passes.
            var signature = ReadEntry(signatureEntry, 64);
            if (signature.Length != 32) throw new InvalidDataException("Die Paketsignatur ist ungültig.");
            using (var hmac = new HMACSHA256(PackageKey))
            {
                // The signature is checked on the raw bytes before any JSON parsing;
                // FixedTimeEquals compares without stopping at the first differing byte.
                if (!CryptographicOperations.FixedTimeEquals(signature, hmac.ComputeHash(manifestBytes))) throw new InvalidDataException("Die Paketsignatur ist ungültig oder das Manifest wurde verändert.");
            }
            var manifest = JsonSerializer.Deserialize<ProfileManifest>(manifestBytes) ?? throw new InvalidDataException("Das Paketmanifest ist ungültig.");
            if ((manifest.FormatVersion is not (2 or 3)) || !manifest.Product.Equals("IconChanger2026", StringComparison.Ordinal)) throw new InvalidDataException("Nicht unterstütztes Paketformat.");
            var (editionName, rank) = Edition(manifest.Edition);
            // Rejects a manifest whose rank does not match the table, e.g. "Pro" with rank 3, or a
            // casing that differs from the canonical name.
            if (rank != manifest.EditionRank || !editionName.Equals(manifest.Edition, StringComparison.Ordinal)) throw new InvalidDataException("Editionskennung und Editionsrang stimmen nicht überein.");
            // An empty assignment list is accepted only when the package carries wallpapers or a
            // cursor scheme.
            if (manifest.Assignments.Count > MaxAssignments || (manifest.Assignments.Count == 0 && (manifest.Wallpapers?.Count ?? 0) == 0 && manifest.CursorScheme is null)) throw new InvalidDataException("Ungültige Anzahl von Zuordnungen.");
            // Several assignments may share one icon file; this map ensures each archive path is
            // extracted only once.
            var extractedByArchivePath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<BuilderRow>();
            var assignmentByTarget = new Dictionary<string, ProfileEntry>(StringComparer.OrdinalIgnoreCase);
            int conflictingDuplicates = 0, duplicateAssignments = 0;
            var knownTargets = TargetCatalog.All.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
            long extractedTotal = 0;
            foreach (var assignment in manifest.Assignments)
            {
                string archivePath = ValidateIconPath(assignment.IconFile);
                var iconEntry = zip.GetEntry(archivePath) ?? throw new InvalidDataException("Icondatei fehlt: " + archivePath);
                if (iconEntry.Length is < 1 or > MaxIconBytes) throw new InvalidDataException("Die Icondaten überschreiten das Sicherheitslimit.");
                if (!extractedByArchivePath.TryGetValue(archivePath, out string? iconPath))
                {
                    // Only first extractions count toward the total, so a shared icon adds its
                    // size once.
                    extractedTotal += iconEntry.Length;
                    if (extractedTotal > MaxTotalIconBytes) throw new InvalidDataException("Die Icondaten überschreiten das Sicherheitslimit.");
                    // The five-digit counter prefix, e.g. "00003-", keeps extracted names distinct
                    // even if two archive paths share a file name.
                    iconPath = Path.Combine(workspace, extractedByArchivePath.Count.ToString("D5") + "-" + Path.GetFileName(archivePath));
                    using var source = iconEntry.Open();
                    using var output = File.Create(iconPath);
                    source.CopyTo(output);
                    extractedByArchivePath.Add(archivePath, iconPath);
                }
                // The hash is recomputed for every assignment, including ones that reuse an
                // already extracted file, since each assignment carries its own expected hash.
                string actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(iconPath)));
                if (!actual.Equals(assignment.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256-Prüfung fehlgeschlagen: " + archivePath);
                // A repeated target with the same icon hash is counted and dropped. One with a
                // different hash is kept as an unselected alternative and also counted in
                // conflictingDuplicates.
                bool duplicateTarget = assignmentByTarget.TryGetValue(assignment.Id, out var existingAssignment);
                bool sameTargetDifferentIcon = duplicateTarget && !existingAssignment!.Sha256.Equals(assignment.Sha256, StringComparison.OrdinalIgnoreCase);
                if (duplicateTarget)
                {
                    duplicateAssignments++;
                    if (!sameTargetDifferentIcon) continue;
                    conflictingDuplicates++;
                }
                else assignmentByTarget.Add(assignment.Id, assignment);
                // Resolution happens after the duplicate check, so same-hash duplicates never
                // reach the catalog lookup.
                TargetDefinition target = ResolveImportedTarget(assignment, rank, knownTargets);
                // Only the first assignment per target is preselected; a conflicting alternative
                // is added unselected for the user to choose.
                result.Add(new BuilderRow { Definition = target, IconPath = iconPath, SourceHash = actual, Score = 1000,
                    MatchDe = sameTargetDifferentIcon ? "Alternative Doppelzuordnung aus Paket – nicht vorausgewählt" : "Aus IconChanger-Paket geladen",
                    MatchEn = sameTargetDifferentIcon ? "Alternative duplicate assignment from package – not preselected" : "Loaded from IconChanger package",
                    EditionAvailable = target.MinimumEditionRank <= rank,
                    English = english,
                    IsSelected = !duplicateTarget });
                // The preview is decoded in its own method, so an import without previews needs no
                // WPF imaging at all.
                if (loadPreviews) IconSearchService.LoadPreview(result[^1]);
            }
            var importedWallpapers = new List<WallpaperSource>();
            foreach (var wallpaper in manifest.Wallpapers ?? [])
            {
                // The wallpaper is saved as its Id plus the archive extension.
                string mediaPath = ExtractMedia(zip, wallpaper.File, wallpaper.Sha256, workspace, wallpaper.Id + Path.GetExtension(wallpaper.File));
                importedWallpapers.Add(new WallpaperSource(wallpaper.Id, wallpaper.Name, mediaPath));
            }
            CursorSchemeSource? importedCursorScheme = null;
            if (manifest.CursorScheme is not null)
            {
                string cursorRoot = Path.Combine(workspace, "Cursor");
                Directory.CreateDirectory(cursorRoot);
                // Cursor files go to their own subfolder so their original names cannot collide
                // with icon or wallpaper files in the workspace.
                string infPath = ExtractMedia(zip, manifest.CursorScheme.InfFile, manifest.CursorScheme.InfSha256, cursorRoot, "scheme.inf");
                var files = new List<string>();
                foreach (var asset in manifest.CursorScheme.Files)
                    files.Add(ExtractMedia(zip, asset.File, asset.Sha256, cursorRoot, Path.GetFileName(asset.Name)));
                importedCursorScheme = new CursorSchemeSource(manifest.CursorScheme.Name, infPath, files);
            }
            // On success the workspace is handed to the caller through the result; on any failure
            // the catch deletes it before rethrowing.
            return new PackageImportResult(manifest, result, workspace, conflictingDuplicates, duplicateAssignments, importedWallpapers, manifest.DefaultWallpaperId, importedCursorScheme);
        }
        catch { ThemeImportService.DeleteWorkspace(workspace); throw; }
    }
    private static string ExtractMedia(ZipArchive zip, string archivePath, string expectedHash, string root, string fileName)
    {
        // Backslashes are turned into forward slashes first, so the checks below see a single
        // separator style.
        string normalized = (archivePath ?? string.Empty).Replace('\\', '/');
        // Rejects rooted paths, parent references and drive or stream colons, and only allows
        // entries under wallpapers/ or cursors/.
        if (normalized.StartsWith('/') || normalized.Contains("../", StringComparison.Ordinal) || normalized.Contains(':') ||
            (!normalized.StartsWith("wallpapers/", StringComparison.OrdinalIgnoreCase) && !normalized.StartsWith("cursors/", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Unsicherer Medienpfad im Paket.");
        var entry = zip.GetEntry(normalized) ?? throw new InvalidDataException("Paketmedium fehlt: " + normalized);
        // Media may be up to 128 MiB per entry, twice the icon limit, and empty entries are
        // rejected.
        if (entry.Length is < 1 or > 128L * 1024 * 1024) throw new InvalidDataException("Ein Paketmedium überschreitet das Sicherheitslimit.");
        // GetFileName drops any directory part of the supplied name, so the file is always written
        // directly into root.
        string target = Path.Combine(root, Path.GetFileName(fileName));
        using (var source = entry.Open()) using (var output = File.Create(target)) source.CopyTo(output);
        string actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target)));
        // A mismatching file is left in place here; Import's catch removes it with the whole
        // workspace.
        if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Prüfsumme eines Paketmediums stimmt nicht.");
        return target;
    }
    private static byte[] ReadEntry(ZipArchiveEntry entry, int maxBytes)
    {
        // Checks the size the archive declares before opening the entry.
        if (entry.Length < 0 || entry.Length > maxBytes) throw new InvalidDataException("Paketdatei überschreitet das Sicherheitslimit: " + entry.FullName);
        using var input = entry.Open(); using var memory = new MemoryStream(); input.CopyTo(memory);
        // Checks again after decompression, since the declared length comes from the archive
        // itself.
        if (memory.Length > maxBytes) throw new InvalidDataException("Paketdatei überschreitet das Sicherheitslimit: " + entry.FullName);
        return memory.ToArray();
    }
    private static string ValidateIconPath(string value)
    {
        string normalized = (value ?? string.Empty).Replace('\\', '/');
        // Only files under icons/ are accepted, using the same rooted, parent and colon checks as
        // ExtractMedia.
        if (!normalized.StartsWith("icons/", StringComparison.OrdinalIgnoreCase) || normalized.StartsWith('/') || normalized.Contains("../", StringComparison.Ordinal) || normalized.Contains(':'))
            throw new InvalidDataException("Unsicherer Iconpfad im Paket.");
        string extension = Path.GetExtension(normalized);
        if (!extension.Equals(".ico", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Nicht unterstütztes Iconformat im Paket.");
        // The normalized form is returned because it is the name later used with GetEntry.
        return normalized;
    }
    private static TargetDefinition ResolveImportedTarget(ProfileEntry entry, int packageRank, IReadOnlyDictionary<string, TargetDefinition> knownTargets)
    {
        // A target known to the local catalog wins over the package's own description of it.
        if (knownTargets.TryGetValue(entry.Id, out var known) && known is not null) return known;
        // The prefix "filetype:." is ten characters, so "filetype:.txt" passes "txt" to the
        // catalog; an unresolvable type throws.
        if (entry.Id.StartsWith("filetype:.", StringComparison.OrdinalIgnoreCase)) return TargetCatalog.ResolveCanonical("filetype", entry.Id[10..], "base") ?? throw new InvalidDataException("Ungültiger Dateityp: " + entry.Id);
        // Only a single drive letter is accepted: "drive:C" is seven characters and passes "C".
        if (entry.Id.StartsWith("drive:", StringComparison.OrdinalIgnoreCase) && entry.Id.Length == 7) return TargetCatalog.ResolveCanonical("drive", entry.Id[6..], "base") ?? throw new InvalidDataException("Ungültiges Laufwerksziel: " + entry.Id);
        // Unknown kinds fall back to "system".
        string canonicalKind = entry.Kind switch { "Start11" => "start11", "Nexus" => "nexus", "QuickStartDock" => "quickstartdock", "FlickDock" => "flickdock", "TaskbarShortcut" => "taskbar", "Shortcut" => "app", "FileType" => "filetype", "Folder" => "folder", "Drive" => "drive", _ => "system" };
        // The key is the segment after the last colon, e.g. "app:foo:bar" gives "bar"; an Id
        // without a colon is used whole.
        string key = entry.Id.Split(':').LastOrDefault() ?? entry.Id;
        // The package rank becomes the minimum rank, so a target built here is always available in
        // the imported package's edition. The stored name fills both name arguments.
        return new TargetDefinition(canonicalKind, key, "base", entry.Id, entry.Kind, entry.Name, entry.Name, entry.Locator,
            packageRank, [entry.Name, key], entry.TargetPath, entry.AppUserModelId);
    }
}
