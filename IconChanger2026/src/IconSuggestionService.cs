using IconChanger2026.PackageBuilder;

namespace IconChanger2026;

/// <summary>
/// Proposes icon files from one folder for the targets of one tab, by file name. Each target gets
/// at most three suggestions, best first, and at most one of them is preselected; one source file
/// (by content hash) is preselected for one target only. An entry of the folder's mapping file
/// wins with score 120. Nexus and Start11 take PNG files, the other targets ICO files: a file is
/// left out when the same name exists in the other format somewhere in the scan.
/// </summary>
internal static class IconSuggestionService
{
    /// <summary>Name scores below this are no match.</summary>
    private const int MinimumScore = 70;

    public static List<IconSuggestionItem> Find(string folder, bool recursive, bool english, IEnumerable<ShortcutItem> shortcuts,
        IEnumerable<(string Category, string Search, IEnumerable<IconTarget> Targets)> groups,
        IEnumerable<NexusDockItem>? nexusTargets = null, IEnumerable<Start11Item>? start11Targets = null, IReadOnlySet<string>? usedHashes = null)
    {
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true })
            .Where(x => NamingRules.ImageExtensions.Contains(Path.GetExtension(x)))
            .Select(x => (Path: x, Hash: WinUiBridge.SafeHash(x)))
            .Where(x => x.Hash.Length > 0 && usedHashes?.Contains(x.Hash) != true).ToList();
        var icoNames = Stems(files.Select(x => x.Path), ".ico");
        var pngNames = Stems(files.Select(x => x.Path), ".png");
        var mapping = IconSearchService.LoadManifest(folder);

        var slots = shortcuts.Select(x => new Slot(IconSuggestionKind.Shortcut, english ? "Shortcuts" : "Verknüpfungen", x.Name, "shortcut:" + x.Path, "shortcuts", false,
                [x.Name, Path.GetFileNameWithoutExtension(x.TargetPath ?? ""), .. CatalogNames(x.Name)], Shortcut: x))
            .Concat(groups.SelectMany(group => group.Targets.Select(x => new Slot(IconSuggestionKind.WindowsTarget, english ? group.Search : group.Category, english ? x.EnglishName : x.GermanName, x.Id,
                x.Kind switch { IconTargetKind.FileType => "filetypes", IconTargetKind.Folder => "folders", IconTargetKind.Shortcut => "apps", _ => "system" }, false,
                [x.GermanName, x.EnglishName, Path.GetFileNameWithoutExtension(x.GermanDetail), Path.GetFileNameWithoutExtension(x.EnglishDetail),
                    .. x.Kind == IconTargetKind.Shortcut ? CatalogNames(x.EnglishName) : []], Target: x))))
            // A file named after the dock ("Nexus-…", "Start11-…") is meant for that dock's tile.
            .Concat((nexusTargets ?? []).Select(x => new Slot(IconSuggestionKind.Nexus, "Nexus", x.Name, x.Id, "nexus", true, [x.Name, "Nexus " + x.Name], NexusTarget: x)))
            .Concat((start11Targets ?? []).Select(x => new Slot(IconSuggestionKind.Start11, "Start11", x.Name, x.Id, "start11", true,
                [x.Name, "Start11 " + x.Name, Path.GetFileNameWithoutExtension(x.Target)], Start11Target: x)));

        var items = new List<IconSuggestionItem>();
        foreach (var slot in slots)
        {
            var mapped = mapping.GetValueOrDefault(slot.Key);
            (int Score, string Reason) Rate(string path) => path.Equals(mapped, StringComparison.OrdinalIgnoreCase) ? (120, english ? "Mapping file" : "Zuordnungsdatei")
                : IconSearchService.FormatAllowed(slot.AcceptsPng, path, icoNames, pngNames) ? Score(slot, path, english) : (0, "");
            var best = files
                .Select(file => (File: file, Rating: Rate(file.Path))).Select(x => (x.File, x.Rating.Score, x.Rating.Reason))
                .Where(x => x.Score >= MinimumScore)
                // Files with the same content count once per target, with their best score.
                .GroupBy(x => x.File.Hash, StringComparer.OrdinalIgnoreCase).Select(x => x.OrderByDescending(y => y.Score).ThenBy(y => y.File.Path, StringComparer.OrdinalIgnoreCase).First())
                .OrderByDescending(x => x.Score).ThenBy(x => x.File.Path, StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            items.AddRange(best.Select((x, i) => new IconSuggestionItem
            {
                Kind = slot.Kind, Group = slot.Group, TargetName = slot.Name, TargetKey = slot.Key, IconPath = x.File.Path, SourceHash = x.File.Hash,
                Score = x.Score, Rank = i + 1, Reason = x.Reason,
                Confidence = x.Score >= 110 ? (english ? "High" : "Hoch") : x.Score >= 90 ? (english ? "Medium" : "Mittel") : (english ? "Low" : "Niedrig"),
                Target = slot.Target, Shortcut = slot.Shortcut, NexusTarget = slot.NexusTarget, Start11Target = slot.Start11Target
            }));
        }
        // The best scores choose first: each target and each source file is preselected once.
        var selectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selectedHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items.OrderByDescending(x => x.Score).ThenBy(x => x.Rank))
            if (!selectedKeys.Contains(item.TargetKey) && !selectedHashes.Contains(item.SourceHash))
            {
                item.IsSelected = true;
                selectedKeys.Add(item.TargetKey);
                selectedHashes.Add(item.SourceHash);
            }
        return items;
    }

    private sealed record Slot(IconSuggestionKind Kind, string Group, string Name, string Key, string ScoreGroup, bool AcceptsPng, string[] Names,
        IconTarget? Target = null, ShortcutItem? Shortcut = null, NexusDockItem? NexusTarget = null, Start11Item? Start11Target = null);

    /// <summary>The best name score of the slot's names against the file name.</summary>
    private static (int Score, string Reason) Score(Slot slot, string path, bool english)
    {
        int best = 0; string reason = "";
        foreach (var name in slot.Names.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            int score = WinUiBridge.SuggestionScore(new() { Id = slot.Key, Group = slot.ScoreGroup, Name = name, AcceptsPng = slot.AcceptsPng }, path, out var nameReason);
            if (score > best) { best = score; reason = nameReason; }
        }
        if (english) reason = reason switch { "Eindeutiger Name" => "Unique name", "Passende Schlüsselwörter" => "Matching keywords", _ => "Similar name" };
        return (best, reason);
    }

    /// <summary>
    /// The names and aliases the builder's catalog knows for an app ("Word" also stands for
    /// "msword" and "winword").
    /// </summary>
    private static string[] CatalogNames(string app) =>
        TargetCatalog.ResolvePrefixed("app", NamingRules.Normalize(app)) is { } known ? [known.NameDe, known.NameEn, known.Target, .. known.Aliases] : [];

    private static HashSet<string> Stems(IEnumerable<string> paths, string extension) =>
        paths.Where(x => Path.GetExtension(x).Equals(extension, StringComparison.OrdinalIgnoreCase))
            .Select(x => Path.GetFileNameWithoutExtension(x).Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
