/*
 * Replaces package rows that name a file class with one row per file extension that
 * HKEY_CLASSES_ROOT maps to that class. The registry is read once into a class-to-extensions map.
 * Each class row is then either expanded into extension rows that copy its icon, selection and
 * locator, or kept and flagged if no extension points to it. The package is changed in place and
 * returned.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace IconChanger2026.PackageBuilder;

public static class NativePackageNormalizer
{
    public static BuilderWinUiPackage Normalize(BuilderWinUiPackage package)
    {
        // ToArray takes a snapshot, so rows can be removed from package.Rows inside the later
        // loop.
        var ambiguousRows = package.Rows.Where(x => x.Id.StartsWith("filetype-class:", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (ambiguousRows.Length == 0)
        {
            return package;
        }

        // Keys are ProgIDs read from each extension key's default value. Several extensions can
        // share one ProgID, so each ProgID maps to a list.
        var classToExtensions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var extension in Microsoft.Win32.Registry.ClassesRoot.GetSubKeyNames().Where(x => x.StartsWith('.') && !x.Equals(".exe", StringComparison.OrdinalIgnoreCase)))
        {
            // A key that fails to open or read is skipped rather than ending the scan.
            try
            {
                using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension);
                var progId = key?.GetValue(string.Empty) as string;
                if (string.IsNullOrWhiteSpace(progId))
                {
                    continue;
                }

                if (!classToExtensions.TryGetValue(progId, out var extensions))
                {
                    classToExtensions[progId] = extensions = [];
                }

                extensions.Add(extension);
            }
            catch
            {
            }
        }

        foreach (var row in ambiguousRows)
        {
            // 15 is the length of "filetype-class:", so "filetype-class:txtfile" yields "txtfile".
            var progId = row.Id[15..];
            if (!classToExtensions.TryGetValue(progId, out var extensions))
            {
                // The row stays in the package with only its category changed.
                row.DefinitionCategory = "unassociated-file-class";
                continue;
            }

            package.Rows.Remove(row);
            foreach (var extension in extensions)
            {
                // An existing filetype row for the extension is kept, and no second row is added
                // for it.
                if (package.Rows.Any(x => x.Id.Equals("filetype:" + extension, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                package.Rows.Add(new BuilderWinUiRow
                {
                    Id = "filetype:" + extension,
                    SectionOrder = 99,
                    Section = row.Section,
                    TargetName = extension,
                    IconPath = row.IconPath,
                    IsSelected = row.IsSelected,
                    English = row.English,
                    DefinitionCategory = "filetype",
                    DefinitionTarget = extension[1..],
                    DefinitionKind = "FileType",
                    DefinitionNameDe = extension,
                    DefinitionNameEn = extension,
                    DefinitionLocator = row.DefinitionLocator,
                    DefinitionMinimumEditionRank = row.DefinitionMinimumEditionRank
                });
            }
        }

        package.Rows = package.Rows
            .OrderBy(x => x.SectionOrder)
            .ThenBy(x => x.TargetName)
            .ToList();

        // Rows are re-sorted by section order and then by target name, so generated rows in
        // section 99 are ordered by extension.
        return package;
    }
}
