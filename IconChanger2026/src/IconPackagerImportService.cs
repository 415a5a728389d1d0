using IconChanger2026.PackageBuilder;

namespace IconChanger2026;

/// <summary>
/// The assignments of the IconPackager design applied now. The design's folder is the folder
/// that holds every current system and file-type icon lying under a Stardock or IconPackager
/// folder; the package builder's theme import then reads the registry state for its catalog and
/// the loaded file types and copies each icon traced back to that folder, and the copies are
/// matched back to the targets already loaded.
/// </summary>
internal static class IconPackagerImportService
{
    public static List<IconPackagerImportItem> Load(IEnumerable<IconTarget> system, IEnumerable<IconTarget> fileTypes, bool english)
    {
        var targets = system.Concat(fileTypes).ToList();
        var applied = targets.Select(x => { try { return ThemeImportService.NormalizeIconLocation(TargetService.CurrentIconPath(x)); } catch { return null; } })
            .Where(x => x is not null && (x.Contains(@"\IconPackager\", StringComparison.OrdinalIgnoreCase) || x.Contains(@"\Stardock\", StringComparison.OrdinalIgnoreCase)))
            .Select(x => Path.GetDirectoryName(x)!)
            .ToList();
        if (applied.Count == 0) return [];
        var folder = applied.Aggregate(CommonFolder);
        // Icons from two places could give a folder as wide as a drive; only a Stardock or
        // IconPackager folder is searched.
        if (!folder.Contains("IconPackager", StringComparison.OrdinalIgnoreCase) && !folder.Contains("Stardock", StringComparison.OrdinalIgnoreCase)) return [];
        // The list may still show an earlier load's files (open), so each load gets its own folder
        // and the old ones go where they can.
        var root = Path.Combine(AppPaths.DataRoot, "IconPackagerImport");
        if (Directory.Exists(root))
            foreach (var old in Directory.GetDirectories(root)) { try { Directory.Delete(old, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        var workspace = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        // The catalog lists few file types: every loaded one is read too, under its own registry key.
        var loadedFileTypes = targets.Where(x => x.Kind == IconTargetKind.FileType).Select(x => TargetCatalog.ResolveCanonical("filetype", x.Id["filetype:".Length..], "base")
            is { } definition ? definition with { Locator = x.RegistrySubKey + "|" + x.RegistryValueName } : null).OfType<TargetDefinition>();
        ThemeImportService.ImportActiveIconPackagerMappings(folder, workspace, 0, loadedFileTypes);
        var name = Path.GetFileName(folder);
        var result = new List<IconPackagerImportItem>();
        // The import creates the mapped folder only when something maps.
        var mapped = Path.Combine(workspace, "_IconChangerMapped");
        if (!Directory.Exists(mapped)) return result;
        foreach (var file in Directory.EnumerateFiles(mapped, "*", SearchOption.AllDirectories).Order())
        {
            if (!NamingRules.TryParseCanonical(file, out var category, out var slot, out var variant)
                || TargetCatalog.ResolveCanonical(category, slot!, variant!) is not { } definition) continue;
            // The catalogs of the app and the package builder spell some ids differently
            // ("system:thispc", "system:this-pc"), so the registry locator decides as well.
            var target = targets.FirstOrDefault(x => x.Id.Replace("-", "").Equals(definition.Id.Replace("-", ""), StringComparison.OrdinalIgnoreCase)
                || x.RegistrySubKey is not null && (x.RegistrySubKey + "|" + x.RegistryValueName).Equals(definition.Locator, StringComparison.OrdinalIgnoreCase));
            if (target is null || result.Any(x => x.Target == target)) continue;
            var item = new IconPackagerImportItem { Target = target, IconPath = file, PackageName = name };
            item.IsSelected = item.IsAvailable;
            item.SetLanguage(english);
            result.Add(item);
        }
        return result;
    }

    private static string CommonFolder(string a, string b)
    {
        var left = a.TrimEnd('\\').Split('\\');
        var right = b.TrimEnd('\\').Split('\\');
        var same = left.Zip(right).TakeWhile(x => x.First.Equals(x.Second, StringComparison.OrdinalIgnoreCase)).Count();
        return string.Join('\\', left.Take(same));
    }
}
