/*
 * Scans a folder for image files, hashes each one and scores it against the target catalog, then
 * returns builder rows with a preselected choice per target. Paths come from EnumerateSafe and
 * become candidates in CreateCandidate. Manifest entries, short prefixes, canonical names,
 * file-type names and alias scoring then each add Match records in fixed score bands, and
 * FormatAllowed and FormatPriority decide between ICO and PNG. The matches are deduplicated,
 * capped per target and turned into rows, with unmatched targets added as placeholders. A final
 * pass from highest score down marks the selected rows.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IconChanger2026.PackageBuilder;

internal static class IconSearchService
{
    /// <summary>
    /// Builds all rows in one pass, and IsSelected is already set on the result. Throws only when
    /// the folder is missing, because read errors on files and subfolders are swallowed further
    /// down.
    /// </summary>
    public static List<BuilderRow> Search(
        string folder,
        bool recursive,
        int editionRank,
        bool english,
        IEnumerable<TargetDefinition>? additionalTargets = null)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        // A file that can't be opened or hashed makes CreateCandidate return null and is dropped
        // here. Distinct ignores case, so the same path listed in two casings is hashed once.
        List<Candidate> files = EnumerateSafe(folder, recursive)
            .Where(x => NamingRules.ImageExtensions.Contains(Path.GetExtension(x)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(CreateCandidate)
            .Where(x => x is not null).Cast<Candidate>().ToList();
        // Only the trimmed base name goes into these sets, without the folder, so "a/mail.ico" and
        // "b/mail.png" count as a same-name pair for FormatAllowed.
        var icoNames = FormatNames(files, ".ico");
        var pngNames = FormatNames(files, ".png");
        var matches = new List<Match>();
        // Holds absolute paths that exist inside the folder. An entry whose file wasn't scanned,
        // for example in a subfolder during a non-recursive search, finds no candidate below and
        // is skipped.
        Dictionary<string, string> manifest = LoadManifest(folder);

        // Die Mapping-Datei gewinnt immer. Sie ist absichtlich persönlich
        // änderbar, während automatische Vorschläge den Ordner nur prüfen dürfen.
        IReadOnlyList<TargetDefinition> catalog = TargetCatalog.CompleteCatalog(additionalTargets);
        // Manifest matches score 120. Every other band tops out at 119, so a manifest entry always
        // outranks automatic matches for its target.
        foreach ((string key, string path) in manifest)
        {
            TargetDefinition? target = TargetCatalog.ResolveKey(key);
            Candidate? file = files.FirstOrDefault(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (target is not null && file is not null &&
                FormatAllowed(target, file.Path, icoNames, pngNames))
                matches.Add(new(target, file, 120, "Manifest", "Manifest"));
        }

        foreach (Candidate file in files)
        {
            // Prefixed names score 115, or 119 with the preferred format.
            if (NamingRules.TryParseShortPrefix(file.Path, out string prefix, out string suffix))
            {
                TargetDefinition? target = TargetCatalog.ResolvePrefixed(prefix, suffix);
                if (target is not null && FormatAllowed(target, file.Path, icoNames, pngNames)) matches.Add(new(target, file, 115 + FormatPriority(target, file.Path), "Präfix und normalisierter Name", "Prefix and normalized name"));
                // App icons also try Start11/FlickDock slots. LegacyScore returns a flat 102 for
                // those, and 102 + 8 = 110 lands in the 110–119 band.
                if (prefix.Equals("app", StringComparison.OrdinalIgnoreCase))
                {
                    AddStartAndFlickDockMatches(matches, catalog, file, icoNames, pngNames, 8);
                }
            }
            else if (NamingRules.TryParseCanonical(file.Path, out string? category, out string? canonicalName,
                         out string? variant))
            {
                // Canonical names score 110, or 114 with the preferred format. For app icons, 102
                // + 6 = 108 is clamped up to 110.
                TargetDefinition? target = TargetCatalog.ResolveCanonical(category, canonicalName, variant);
                if (target is not null && FormatAllowed(target, file.Path, icoNames, pngNames))
                    matches.Add(new(target, file, 110 + FormatPriority(target, file.Path),
                        "Kanonischer Dateiname", "Canonical filename"));
                if (category.Equals("app", StringComparison.OrdinalIgnoreCase))
                    AddStartAndFlickDockMatches(matches, catalog, file, icoNames, pngNames, 6);
            }
            else
            {
                // A bare name such as "pdf" or ".pdf" becomes the base file-type target at 94, or
                // 98 for ICO. It needs 2–12 letters or digits and a file type the catalog knows.
                string exactName = NamingRules.Normalize(Path.GetFileNameWithoutExtension(file.Path)).TrimStart('.');
                if (exactName.Length is >= 2 and <= 12 &&
                    exactName.All(char.IsLetterOrDigit) && TargetCatalog.IsKnownFileType(exactName))
                {
                    TargetDefinition? target = TargetCatalog.ResolveCanonical("filetype", exactName, "base");
                    if (target is not null && FormatAllowed(target, file.Path, icoNames, pngNames))
                        matches.Add(new(target, file, 94 + FormatPriority(target, file.Path),
                            "Dateitypname", "File-type name"));
                }
                // Every catalog target is tried against the file. Each nonzero LegacyScore is at
                // least 83, so the 76 threshold lets any real hit through.
                foreach (TargetDefinition target in catalog)
                {
                    int nameScore = LegacyScore(file, target);
                    if (nameScore >= 76 && FormatAllowed(target, file.Path, icoNames, pngNames))
                        matches.Add(new(target, file, nameScore, "Alias-/Schlüsselworttreffer", "Alias/keyword match"));
                }
            }
        }

        // The first grouping keeps the best match per target and identical file content, so
        // byte-identical copies under other names don't show up twice. Then each target keeps at
        // most three matches, ranked by score, preferred format and path, and the list is sorted
        // by category, German name and score.
        List<Match> best = matches
            .GroupBy(x => new { x.Target.Id, x.File.Hash })
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .GroupBy(x => x.Target.Id, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.OrderByDescending(x => x.Score)
                .ThenByDescending(x => FormatPriority(x.Target, x.File.Path))
                .ThenBy(x => x.File.Path, StringComparer.OrdinalIgnoreCase).Take(3)) // zwei Alternativen
            .OrderBy(x => x.Target.Category)
            .ThenBy(x => x.Target.NameDe)
            .ThenByDescending(x => x.Score)
            .ToList();

        // Alle Katalogziele bleiben immer sichtbar. Gefundene Alternativen
        // werden je Ziel gelistet; verbleibende Katalogziele werden lediglich
        // als "Nicht zugeordnet" angehängt, statt den Workflow auszufiltern.
        IReadOnlyList<TargetDefinition> orderedTargets = TargetCatalog.CompleteCatalog(
            catalog.Concat(best.Select(x => x.Target)));
        // orderedTargets joins the catalog with any matched target missing from it. Each of those
        // targets then gets its matched rows, or one placeholder row if it had none.
        var matchesByTarget = best
            .GroupBy(x => x.Target.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);

        var rows = new List<BuilderRow>();
        foreach (TargetDefinition target in orderedTargets)
        {
            if (matchesByTarget.TryGetValue(target.Id, out List<Match>? targetMatches))
            {
                // Each row decodes its own preview from disk. The match text carries the score,
                // for example "Canonical filename · 114".
                foreach (Match match in targetMatches)
                    rows.Add(new()
                    {
                        Definition = target,
                        IconPath = match.File.Path,
                        SourceHash = match.File.Hash,
                        Score = match.Score,
                        MatchDe = match.De + " · " + match.Score,
                        MatchEn = match.En + " · " + match.Score,
                        EditionAvailable = target.MinimumEditionRank <= editionRank,
                        English = english,
                        Preview = LoadPreview(match.File.Path)
                    });
            }
            else
            {
                // A placeholder has an empty path and hash and score 0, so it sorts last in the
                // selection pass and never blocks another row's icon.
                rows.Add(new()
                {
                    Definition = target,
                    IconPath = string.Empty,
                    SourceHash = string.Empty,
                    Score = 0,
                    MatchDe = "Noch nicht zugeordnet",
                    MatchEn = "Not assigned yet",
                    EditionAvailable = target.MinimumEditionRank <= editionRank,
                    English = english,
                    Preview = DefaultIconService.Load(target)
                });
            }
        }

        // selectedTargets holds target ids and selectedIcons holds content hashes, both compared
        // without regard to case.
        var selectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selectedIcons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows are visited from highest score down, so each target keeps its best row and each
        // icon goes to the slot that scored it highest; only a selected row claims its icon.
        // Unmatched rows (score 0, no icon) come last and are selected only if no match row took
        // the target first.
        foreach (BuilderRow row in rows.OrderByDescending(x => x.Score))
        {
            // A target whose minimum edition rank is above editionRank is never selected. For
            // example, a target of rank 2 with editionRank 1 stays unselected.
            bool editionAllowed = row.EditionAvailable;
            // The target is claimed even when its row fails the edition or icon check. So a
            // claimed target keeps its later rows unselected, even if the top row stays
            // unselected.
            bool firstTarget = selectedTargets.Add(row.Definition.Id);
            // Exakte Zielnamen dürfen dasselbe reale Asset bewusst wiederverwenden
            // (zum Beispiel mehrere Taskmanager-Aktionen in einem Script-Icon).
            bool distinctIcon = row.Score >= 110 || row.SourceHash.Length == 0 || !selectedIcons.Contains(row.SourceHash);
            row.IsSelected = editionAllowed && firstTarget && distinctIcon;
            if (row.IsSelected) selectedIcons.Add(row.SourceHash);
        }
        return rows;
    }

    /// <summary>
    /// The clamp keeps these matches in the 110–119 band, so they may reuse an icon during
    /// selection. A LegacyScore of 102 with bonus 6 or 8 gives 110 either way.
    /// </summary>
    private static void AddStartAndFlickDockMatches(
        List<Match> matches, IEnumerable<TargetDefinition> targets, Candidate file,
        IReadOnlySet<string> icoNames, IReadOnlySet<string> pngNames, int categoryBonus)
    {
        foreach (TargetDefinition target in targets.Where(x => x.Category is "start11" or "flickdock"))
        {
            int nameScore = LegacyScore(file, target);
            if (nameScore >= 76 && FormatAllowed(target, file.Path, icoNames, pngNames))
                matches.Add(new(target, file, Math.Clamp(nameScore + categoryBonus, 110, 119),
                    "Strenger App-Namensabgleich für Start11/FlickDock",
                    "Strict app-name match for Start11/FlickDock"));
        }
    }

    /// <summary>
    /// Returns 0 for no match. Otherwise an exact normalized name gives 98. If all tokens of one
    /// alias are found, it gives 80 + min(10, 3 × tokens): 83, 86, 89 or at most 90. FormatPriority
    /// then adds 0 or 4.
    /// </summary>
    private static int LegacyScore(Candidate file, TargetDefinition target)
    {
        // Fachliche Namenszuordnung hat Vorrang.
        // Start11/FlickDock sind bewusst strenger: "Update" oder "Quick" dürfen nicht
        // zufällig Energie-, Protokoll- und Shortcut-Slots füllen.
        if (target.Category is "start11" or "flickdock")
        {
            // Dock categories get a flat 102 or 0 from DockAppNameMatcher, which is given the
            // aliases, both names and TargetPath. No format bonus is added here.
            return DockAppNameMatcher.Matches(file.Path, target.Aliases.Append(target.NameDe)
                .Append(target.NameEn).Append(target.TargetPath ?? "").ToArray()) ? 102 : 0;
        }

        int best = 0;
        foreach (string raw in target.Aliases.Append(target.NameDe).Append(target.NameEn)
                     .Append(target.Target.Replace('-', ' ')))
        {
            string expected = NamingRules.Normalize(raw);
            // Normalized aliases under two characters are ignored, so they can't match almost any
            // file.
            if (expected.Length < 2) continue;
            if (file.Normalized.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                best = Math.Max(best, 98);
                continue;
            }
            HashSet<string> wanted = NamingRules.Tokens(raw);
            if (wanted.Count == 0) continue;
            int hits = wanted.Count(file.Tokens.Contains);
            // A single-token alias needs at least three characters. Without that, a short word
            // like "up" could fill a slot through one shared token.
            if (hits == wanted.Count && (wanted.Count > 1 || wanted.First().Length >= 3))
                best = Math.Max(best, 80 + Math.Min(10, hits * 3));
        }
        return best == 0 ? 0 : best + FormatPriority(target, file.Path);
    }

    /// <summary>
    /// The hash is uppercase hex SHA-256 of the file content, the same form as ComputeHash. That
    /// lets rows compare with SourceHash. Tokens come from the normalized base name.
    /// </summary>
    private static Candidate? CreateCandidate(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            string normalized = NamingRules.Normalize(Path.GetFileNameWithoutExtension(path));
            return new(path, hash, normalized, NamingRules.Tokens(normalized));
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads the first of three file names that exists in root, in that order. It accepts a flat
    /// object or one nested under "mappings". Unreadable or malformed JSON gives an empty
    /// dictionary.
    /// </summary>
    internal static Dictionary<string, string> LoadManifest(string root)
    {
        var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? path = new[] { "icon-mapping.json", "iconchanger-manifest.json", "iconset.manifest.json" }
            .Select(x => Path.Combine(root, x)).FirstOrDefault(File.Exists);
        if (path is null) return mappings;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement mappingRoot = document.RootElement;
            if (mappingRoot.TryGetProperty("mappings", out JsonElement nested)) mappingRoot = nested;
            if (mappingRoot.ValueKind != JsonValueKind.Object) return mappings;
            // The trailing separator makes the prefix check fail for a sibling folder. For
            // example, "C:\icons2\x.png" doesn't start with "C:\icons\".
            string basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (JsonProperty p in mappingRoot.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.String) continue;
                string full = Path.GetFullPath(Path.Combine(root, p.Value.GetString() ?? ""));
                // A value that resolves outside root, for example through "..", is dropped. Keys
                // are compared without case, so a later duplicate key overwrites an earlier one.
                if (full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                    mappings[p.Name] = full;
            }
        }
        catch { }
        return mappings;
    }

    /// <summary>
    /// Walks folders depth-first with an explicit stack and yields files lazily. A folder whose
    /// files or subfolders can't be listed is treated as empty instead of ending the scan.
    /// </summary>
    private static IEnumerable<string> EnumerateSafe(string root, bool recursive)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            string[] files;
            try { files = Directory.GetFiles(current); } catch { files = Array.Empty<string>(); }
            foreach (string file in files) yield return file;
            if (!recursive) continue;
            string[] dirs;
            try { dirs = Directory.GetDirectories(current); } catch { dirs = Array.Empty<string>(); }
            foreach (string dir in dirs) pending.Push(dir);
        }
    }

    /// <summary>
    /// Targets of kind Nexus, Start11, QuickStartDock or FlickDock prefer PNG, and all others
    /// prefer ICO. The preferred format adds 4, which breaks ties between the two formats of one
    /// icon.
    /// </summary>
    private static int FormatPriority(TargetDefinition target, string path)
    {
        string extension = Path.GetExtension(path);
        return target.Kind is "Nexus" or "Start11" or "QuickStartDock" or "FlickDock"
            ? extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ? 4 : 0
            : extension.Equals(".ico", StringComparison.OrdinalIgnoreCase) ? 4 : 0;
    }

    /// <summary>
    /// Builds the name sets from same-folder files on disk that share the base name. It then
    /// applies the same rule that the search uses.
    /// </summary>
    internal static bool FormatAllowed(TargetDefinition target, string path)
    {
        var icoNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(Path.ChangeExtension(path, ".ico"))) icoNames.Add(FormatName(path));
        var pngNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(Path.ChangeExtension(path, ".png"))) pngNames.Add(FormatName(path));
        return FormatAllowed(target, path, icoNames, pngNames);
    }

    private static bool FormatAllowed(
        TargetDefinition target, string path,
        IReadOnlySet<string> icoNames, IReadOnlySet<string> pngNames)
        => FormatAllowed(target.Kind is "Nexus" or "Start11" or "QuickStartDock" or "FlickDock", path, icoNames, pngNames);

    /// <summary>PNG targets leave out an ICO beside a same-name PNG, the others a PNG beside a same-name ICO.</summary>
    internal static bool FormatAllowed(bool png, string path, IReadOnlySet<string> icoNames, IReadOnlySet<string> pngNames)
    {
        string extension = Path.GetExtension(path);
        // For a PNG-kind target, "mail.ico" is rejected when "mail.png" exists, and "mail.png" is
        // always allowed. Other targets get the mirror image of this rule.
        if (png)
            return !extension.Equals(".ico", StringComparison.OrdinalIgnoreCase) || !pngNames.Contains(FormatName(path));
        return !extension.Equals(".png", StringComparison.OrdinalIgnoreCase) || !icoNames.Contains(FormatName(path));
    }

    /// <summary>
    /// Collects the trimmed base names of all candidates with the given extension, compared without
    /// regard to case.
    /// </summary>
    private static HashSet<string> FormatNames(IEnumerable<Candidate> files, string extension) =>
        files.Where(x => Path.GetExtension(x.Path).Equals(extension, StringComparison.OrdinalIgnoreCase))
            .Select(x => FormatName(x.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trimming lets "mail .png" and "mail.ico" count as the same name.
    /// </summary>
    private static string FormatName(string path) => Path.GetFileNameWithoutExtension(path).Trim();
    internal static string ComputeHash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Reloads a row's preview from its current IconPath. A missing or unreadable file sets the
    /// preview to null.
    /// </summary>
    internal static void LoadPreview(BuilderRow row) => row.Preview = LoadPreview(row.IconPath);

    /// <summary>
    /// Picks the frame with the largest pixel area, and on a tie the higher bit depth. For an ICO,
    /// that means its biggest image. OnLoad decodes fully before the stream closes, and Freeze lets
    /// the image be used from another thread.
    /// </summary>
    internal static ImageSource? LoadPreview(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            BitmapFrame best = decoder.Frames.OrderByDescending(x => (long)x.PixelWidth * x.PixelHeight)
                .ThenByDescending(x => x.Format.BitsPerPixel).First();
            best.Freeze();
            return best;
        }
        catch { return null; }
    }
    /// <summary>
    /// Tokens come from the normalized name, so LegacyScore can count shared tokens without parsing
    /// the name again.
    /// </summary>
    private sealed record Candidate(string Path, string Hash, string Normalized, HashSet<string> Tokens);
    /// <summary>
    /// Score decides ranking and selection. De and En hold the match reason shown in each language.
    /// </summary>
    private sealed record Match(
        TargetDefinition Target, Candidate File, int Score,
        string De, string En);
}
