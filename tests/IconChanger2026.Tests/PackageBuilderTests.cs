/*
 * Exercises the package-builder core directly, without the host: naming-rule parsing, catalog
 * lookups, dock INI discovery, the signed package round trip and its duplicate handling, and theme
 * imports from packages, archives and PE files. Source icons are built on the fly with
 * ImageConverter.BuildIco. The Row helper resolves a catalog key and hashes the icon file, so each
 * row is a complete, selected assignment. Every test opens a DataRoot in the shared collection.
 * Environment variables that a test changes, namely ICONCHANGER_PORTABLE_DOCK_CONFIG,
 * ICONCHANGER_TEST_ROOT and XDG_DATA_HOME, are restored in finally blocks. Import workspaces are
 * deleted at the end of a test and checked to be gone.
 */
using System.IO.Compression;
using System.Text;
using IconChanger2026.PackageBuilder;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>
/// The package-builder core. The folder search (IconSearchService.Search), previews and the ICO
/// drawing of non-ICO images use WPF imaging and cannot run here: the tests go through the naming
/// rules, catalog and dock discovery the search rests on, and give the package and IconPackager
/// exports ICO sources that already hold a 256-px frame, which ImageConverter only reorders.
/// </summary>
[Collection(DataRoot.Name)]
public class PackageBuilderTests
{
    /// <summary>
    /// An ICO of PNG-compressed frames; the frame bytes are not decoded on the paths tested here, so
    /// a marker makes each icon's content (and hash) distinct.
    /// </summary>
    static string Icon(string folder, string name, byte marker, params int[] sizes)
    {
        string path = Path.Combine(folder, name);
        // Each frame's data is the PNG signature, then the marker, then the size as a byte, so
        // frames within one file also differ. The frames are written in the order of the sizes
        // given, which lets the export test supply them out of order.
        File.WriteAllBytes(path, ImageConverter.BuildIco(sizes.Select(size => (size, new byte[] { 0x89, 0x50, 0x4E, 0x47, marker, (byte)size })).ToList()));
        return path;
    }

    /// <summary>
    /// An id the catalog does not know throws at once, rather than producing a row with a null
    /// Definition. SourceHash is computed from the file as written, and the score, match names and
    /// edition flag are fixed values.
    /// </summary>
    static BuilderRow Row(string id, string iconPath) => new()
    {
        Definition = TargetCatalog.ResolveKey(id) ?? throw new InvalidDataException(id),
        IconPath = iconPath, SourceHash = IconSearchService.ComputeHash(iconPath), Score = 1000,
        MatchDe = "Test", MatchEn = "Test", EditionAvailable = true, IsSelected = true
    };

    /// <summary>
    /// CreateDirectory also returns an existing folder, so calling this twice with one name is
    /// harmless.
    /// </summary>
    static string Folder(DataRoot root, string name) => Directory.CreateDirectory(Path.Combine(root.Path, name)).FullName;

    [Theory]
    [InlineData("file-searchConnector-ms.png", "file", "searchconnector-ms")]
    [InlineData("application.png", "", "")]
    public void NamingRules_ShortPrefixes(string file, string prefix, string name)
    {
        // The return value must match whether a prefix is expected, and on failure both outputs
        // are empty strings. The first case shows that the folder part is ignored and the name is
        // lower-cased: "file-searchConnector-ms.png" gives prefix "file" and name
        // "searchconnector-ms".
        Assert.Equal(prefix.Length > 0, NamingRules.TryParseShortPrefix(Path.Combine("icons", file), out string actualPrefix, out string actualName));
        Assert.Equal((prefix, name), (actualPrefix, actualName));
    }

    [Fact]
    public void NamingRules_NormalizeAndCanonicalNames()
    {
        // Trims the spaces, lower-cases the text and turns dots into hyphens: "
        // Microsoft.Office.WINWORD " becomes "microsoft-office-winword".
        Assert.Equal("microsoft-office-winword", NamingRules.Normalize("  Microsoft.Office.WINWORD "));
        // The en dash only separates words and does not appear as a token of its own.
        Assert.Equal(["recycle", "bin", "empty"], NamingRules.Tokens("Recycle Bin – empty"));
        // Canonical names have the form ic26--category--target--variant plus an extension, and any
        // folder part in front of them is ignored.
        Assert.True(NamingRules.TryParseCanonical(Path.Combine("x", "ic26--filetype--searchconnector-ms--base.ico"), out var category, out var target, out var variant));
        Assert.Equal(("filetype", "searchconnector-ms", "base"), (category, target, variant));
        // A name with only a category and a target, and no variant, is refused.
        Assert.False(NamingRules.TryParseCanonical("ic26--system--folder.ico", out _, out _, out _));
    }

    [Theory]
    [InlineData("key", "system:thispc", "system:this-pc")]
    [InlineData("key", "system:recycle-bin:empty", "system:recycle-empty")]
    [InlineData("key", "filetype:.PDF", "filetype:.pdf")]
    [InlineData("prefixed", "sys|computer", "system:this-pc")]
    [InlineData("prefixed", "app|calc", "shortcut:portable:calculator")]
    [InlineData("prefixed", "fldr|publicpictures", "folder:public-pictures")]
    [InlineData("prefixed", "file|docx", "filetype:.docx")]
    [InlineData("canonical", "system|drive-hard|base", "machine-shell:iconpackager-drive-hard")]
    [InlineData("canonical", "filetype|codextest|base", "filetype:.codextest")]
    [InlineData("canonical", "filetype|searchConnector-ms|base", "filetype:.searchconnector-ms")]
    [InlineData("canonical", "drive|c|base", "drive:C")]
    [InlineData("slot", "desktop icons|my computer", "system:this-pc")]
    [InlineData("slot", "File Icons|Text Document", "filetype:.txt")]
    [InlineData("slot", "Control Panel Icons (Vista Classic View)|System", "iconpackager:vista-classic-system")]
    [InlineData("prefixed", "app|sword", null)]
    [InlineData("prefixed", "net|network", null)]
    [InlineData("canonical", "filetype|bad name|base", null)]
    [InlineData("canonical", "filetype|docx|dark", null)]
    [InlineData("canonical", "drive|cd|base", null)]
    [InlineData("slot", "Drive Icons|Warp Drive", null)]
    public void Catalog_Resolves(string how, string arguments, string? expectedId)
    {
        // Each case packs its arguments into one string split on '|', and the first column picks
        // the resolver. Any value other than key, prefixed or canonical goes to the slot resolver.
        string[] a = arguments.Split('|');
        TargetDefinition? target = how switch
        {
            "key" => TargetCatalog.ResolveKey(a[0]),
            "prefixed" => TargetCatalog.ResolvePrefixed(a[0], a[1]),
            "canonical" => TargetCatalog.ResolveCanonical(a[0], a[1], a[2]),
            _ => TargetCatalog.ResolveIconPackagerSlot(a[0], a[1])
        };
        // A null expectation means the resolver must find nothing, so comparing target?.Id covers
        // both outcomes. The canonical cases show an unlisted file type such as codextest still
        // mapping to filetype:.codextest, while "bad name" and the variant "dark" give null.
        Assert.Equal(expectedId, target?.Id);
    }

    [Fact]
    public void Catalog_EditionBoundaryAndUniqueNames()
    {
        // Light (rank 1) gets exactly the five basic system objects among the shell targets.
        Assert.Equal(["system:network", "system:recycle-empty", "system:recycle-full", "system:this-pc", "system:user-files"],
            TargetCatalog.All.Where(x => x.Kind == "ShellRegistry" && x.MinimumEditionRank == 1).Select(x => x.Id).Order());
        // The canonical file names of the theme import must lead back to one target each.
        Assert.Equal(TargetCatalog.All.Count, TargetCatalog.All.Select(x => x.CanonicalKey.ToLowerInvariant()).Distinct().Count());
        // Ids are unique even when case is ignored, so a lookup that ignores case can match only
        // one target.
        Assert.Equal(TargetCatalog.All.Count, TargetCatalog.All.Select(x => x.Id.ToLowerInvariant()).Distinct().Count());
        // Known file types are looked up with their leading dot, as in ".docx".
        Assert.True(TargetCatalog.IsKnownFileType(".docx"));
        Assert.False(TargetCatalog.IsKnownFileType("sword"));
    }

    [Fact]
    public void DockDiscovery_ReadsTheIniTilesAndMatchesAppIcons()
    {
        using var root = new DataRoot();
        // Dock INI files go into DockConfigs, and discovery is pointed at that folder through
        // ICONCHANGER_PORTABLE_DOCK_CONFIG below.
        string configs = Folder(root, "DockConfigs");
        // Dock INI values are Base64 of UTF-8 text, so labels, targets and icon paths are encoded
        // before they are written. Flags such as RecycleBin.Enabled stay plain text.
        static string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        File.WriteAllLines(Path.Combine(configs, "QuickStart-Dock.ini"), ["Version=1", "Tile1.Label=" + B64("Explorer"), "Tile1.Target=" + B64("explorer.exe"), "Tile1.Icon=" + B64(@"Data\Icons\tile01.png")]);
        // The second file uses the DockN.TileN. key form. Its recycle-bin tile has two icon keys,
        // and each of them becomes a separate target.
        File.WriteAllLines(Path.Combine(configs, "FlickDock.ini"), ["FormatVersion=4",
            "Dock1.Tile1.Label=" + B64("Calculator"), "Dock1.Tile1.Target=" + B64("calc.exe"), "Dock1.Tile1.Icon=" + B64(@"Data\Icons\tile01.png"),
            "Dock1.Tile2.Label=" + B64("Recycle Bin"), "Dock1.Tile2.RecycleBin.Enabled=True",
            "Dock1.Tile2.RecycleBin.EmptyIcon=" + B64(@"Data\Icons\empty.png"), "Dock1.Tile2.RecycleBin.FullIcon=" + B64(@"Data\Icons\full.png"),
            // A key name repeated under another section.
            "[Backup]", "FormatVersion=3"]);
        // The earlier value is saved so that the finally block can restore it for later tests.
        string? previous = Environment.GetEnvironmentVariable("ICONCHANGER_PORTABLE_DOCK_CONFIG");
        Environment.SetEnvironmentVariable("ICONCHANGER_PORTABLE_DOCK_CONFIG", configs);
        try
        {
            IReadOnlyList<TargetDefinition> docks = PortableDockDiscoveryService.Load();
            // A target's Locator is the INI path and the key joined by '|', so relative to the
            // folder the first one reads "FlickDock.ini|Dock1.Tile1.Icon". There are four targets,
            // one from QuickStart-Dock.ini and three from FlickDock.ini, and the [Backup] section
            // adds none.
            Assert.Equal(["FlickDock.ini|Dock1.Tile1.Icon", "FlickDock.ini|Dock1.Tile2.RecycleBin.EmptyIcon", "FlickDock.ini|Dock1.Tile2.RecycleBin.FullIcon", "QuickStart-Dock.ini|Tile1.Icon"],
                docks.Select(x => Path.GetRelativePath(configs, x.Locator)).Order());
            TargetDefinition calculator = docks.Single(x => x.TargetPath == "calc.exe");
            // Kind comes from the INI file name and Category is its lower-case form. The display
            // name joins the dock's name and the tile label with an en dash, and the QuickStart
            // name also turns the hyphen into a space.
            Assert.Equal(("FlickDock", "flickdock", "FlickDock – Calculator"), (calculator.Kind, calculator.Category, calculator.NameDe));
            Assert.Equal("QuickStart Dock – Explorer", docks.Single(x => x.Kind == "QuickStartDock").NameEn);
            // Discovered dock targets also appear in the complete catalog, which is what lets a
            // package resolve them by id.
            Assert.Contains(TargetCatalog.CompleteCatalog(), x => x.Id == calculator.Id);
            // The app's tile matches that locator, which names the INI's full path, on any machine.
            Assert.True(PortableDockService.LoadItems(loadIcons: false).Single(x => x.Target == "calc.exe").MatchesPackageLocator(calculator.Locator));
            // The search gives a dock tile an "app-" PNG when the names lead to the same app.
            string[] identities = [.. calculator.Aliases, calculator.NameDe, calculator.NameEn, calculator.TargetPath!];
            // The identities are the aliases, both display names and the executable name. An
            // "app-" PNG matching them is accepted, while the same name with .ico is not.
            Assert.True(DockAppNameMatcher.Matches(Path.Combine("icons", "app-calculator.png"), identities));
            Assert.False(DockAppNameMatcher.Matches(Path.Combine("icons", "app-calculator.ico"), identities));
            // A file without the "app-" prefix, whose name merely contains "word", is refused.
            Assert.False(DockAppNameMatcher.Matches(Path.Combine("icons", "sword.png"), "word", "winword.exe"));
        }
        finally { Environment.SetEnvironmentVariable("ICONCHANGER_PORTABLE_DOCK_CONFIG", previous); }
    }

    [Fact]
    public void Package_ExportThenImportKeepsRowsWallpapersAndCursors()
    {
        using var root = new DataRoot();
        string icons = Folder(root, "icons");
        // Frames in the wrong order: the packaged ICO must put the 256-px frame first.
        List<BuilderRow> rows = [Row("system:this-pc", Icon(icons, "pc.ico", 1, 16, 256)), Row("filetype:.docx", Icon(icons, "docx.ico", 2, 256)), Row("folder:documents", Icon(icons, "docs.ico", 3, 256))];
        string wallpaper = Path.Combine(icons, "night.png");
        File.WriteAllBytes(wallpaper, [1, 2, 3]);
        string cursors = Folder(root, "cursor");
        File.WriteAllText(Path.Combine(cursors, "scheme.inf"), "[Strings]");
        File.WriteAllBytes(Path.Combine(cursors, "arrow.cur"), [4, 5, 6]);
        string package = Path.Combine(root.Path, "Test.icpackage.zip");

        // Export receives the edition, package name, description, rows, wallpapers, default
        // wallpaper id and cursor scheme, and packs the icon, wallpaper and cursor files into the
        // zip.
        ExportResult exported = PackageService.Export(package, "Ultra", "Test", "Round trip", rows, [new WallpaperSource("night", "Night", wallpaper)], "night",
            new CursorSchemeSource("Scheme", Path.Combine(cursors, "scheme.inf"), [Path.Combine(cursors, "arrow.cur")]));
        PackageImportResult imported = PackageService.Import(package, false, false);

        Assert.Equal((3, 0), (exported.Exported, exported.Skipped));
        // Import reads the manifest back with FormatVersion 3, along with the edition and
        // description given to Export.
        Assert.Equal((3, "Ultra", "Round trip"), (imported.Manifest.FormatVersion, imported.Manifest.Edition, imported.Manifest.Description));
        Assert.Equal(rows.Select(x => x.Definition.Id), imported.Rows.Select(x => x.Definition.Id));
        Assert.All(imported.Rows, x => Assert.True(x.IsSelected && x.HasIcon));
        // Byte 6 of an ICO is the first directory entry's width, where 0 stands for 256 px. The
        // first row's source listed its 16-px frame first, so this shows the packaged ICO leads
        // with the 256-px frame.
        Assert.Equal(0, File.ReadAllBytes(imported.Rows[0].IconPath)[6]);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(imported.Wallpapers.Single().Path));
        Assert.Equal(("night", "Scheme"), (imported.DefaultWallpaperId, imported.CursorScheme!.Name));
        Assert.Equal([4, 5, 6], File.ReadAllBytes(imported.CursorScheme.Files.Single()));
        // Import workspaces live under the data root and are removed again.
        ThemeImportService.DeleteWorkspace(imported.Workspace);
        Assert.False(Directory.Exists(imported.Workspace));
        // Without either variable they follow AppPaths (here the local application data), never a
        // new Data folder beside the exe, which would turn the next start portable.
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // With ICONCHANGER_TEST_ROOT cleared and XDG_DATA_HOME pointed at the data root, the
        // workspace path must come from AppPaths, under IconChanger2026/PackageImports in that
        // folder.
        Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root.Path);
        try
        {
            string workspace = PackageService.Import(package, false, false).Workspace;
            Assert.StartsWith(Path.Combine(root.Path, "IconChanger2026", "PackageImports"), workspace);
            ThemeImportService.DeleteWorkspace(workspace);
            Assert.False(Directory.Exists(workspace));
        }
        finally { Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", root.Path); Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg); }
        // Hyper is retired as an export target.
        Assert.Contains("eingestellt", Assert.Throws<InvalidDataException>(() => PackageService.Export(package, "Hyper", "Test", "", rows)).Message);
    }

    [Fact]
    public void Package_TamperedProfileIsRefused()
    {
        using var root = new DataRoot();
        string package = Path.Combine(root.Path, "Test.icpackage.zip");
        PackageService.Export(package, "Pro", "Test", "", [Row("system:this-pc", Icon(Folder(root, "icons"), "pc.ico", 1, 256))]);
        // The profile is rewritten with the edition changed from Pro to Ultra, while signature.bin
        // is left as it was, so the signature no longer matches the profile.
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            ZipArchiveEntry profile = archive.GetEntry("profile.json")!;
            string text;
            using (var reader = new StreamReader(profile.Open())) text = reader.ReadToEnd();
            profile.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("profile.json").Open());
            writer.Write(text.Replace("\"Pro\"", "\"Ultra\"", StringComparison.Ordinal));
        }
        Assert.Throws<InvalidDataException>(() => PackageService.Import(package, false, false));
        // PackageImports must exist for GetDirectories to succeed, yet it must hold no workspace
        // after the refused import.
        Assert.Empty(Directory.GetDirectories(Path.Combine(root.Path, "PackageImports")));
    }

    [Fact]
    public void Package_DuplicateAssignmentsAreReconciled()
    {
        using var root = new DataRoot();
        string icons = Folder(root, "icons");
        string package = Path.Combine(root.Path, "Test.icpackage.zip");
        PackageService.Export(package, "Ultra", "Test", "", [Row("system:this-pc", Icon(icons, "pc.ico", 1, 256)), Row("system:network", Icon(icons, "net.ico", 2, 256))]);
        // The same target twice more: once with its own icon, once with the other row's icon,
        // signed again with the package key.
        using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            ZipArchiveEntry profile = archive.GetEntry("profile.json")!;
            ProfileManifest manifest;
            // The profile is deserialised as ProfileManifest, given two extra copies of the first
            // assignment and signed again. The new signature.bin is the HMAC-SHA256 of the new
            // profile bytes under PackageSignature.Key, so import accepts the changed package.
            using (Stream input = profile.Open()) manifest = System.Text.Json.JsonSerializer.Deserialize<ProfileManifest>(input)!;
            ProfileEntry first = manifest.Assignments[0];
            byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(manifest with { Assignments = [.. manifest.Assignments, first, first with { IconFile = manifest.Assignments[1].IconFile, Sha256 = manifest.Assignments[1].Sha256 }] });
            profile.Delete();
            archive.GetEntry("signature.bin")!.Delete();
            using (Stream output = archive.CreateEntry("profile.json").Open()) output.Write(bytes);
            using Stream signature = archive.CreateEntry("signature.bin").Open();
            signature.Write(System.Security.Cryptography.HMACSHA256.HashData(PackageSignature.Key, bytes));
        }
        PackageImportResult imported = PackageService.Import(package, false, false);
        // Worked through: the four assignments cover two targets. The two extra copies of this-pc
        // count as 2 duplicates, and 1 of them conflicts because it names the other icon. The
        // identical copy is dropped, which leaves 3 rows, and the conflicting row stays
        // unselected, so 2 rows are selected.
        Assert.Equal((2, 1, 3, 2), (imported.DuplicateAssignments, imported.ConflictingDuplicates, imported.Rows.Count, imported.Rows.Count(x => x.IsSelected)));
        // Selecting the last row leaves two selected rows on one target, which Export refuses with
        // an InvalidOperationException whose message contains "dasselbe Ziel".
        imported.Rows.Last().IsSelected = true;
        Assert.Contains("dasselbe Ziel", Assert.Throws<InvalidOperationException>(() => PackageService.Export(Path.Combine(root.Path, "Conflict.icpackage.zip"), "Ultra", "Conflict", "", imported.Rows)).Message);
    }

    [Fact]
    public void Package_SignedByTheAppOpensInTheBuilderAndTheReverse()
    {
        using var root = new DataRoot();
        string icons = Folder(root, "icons");
        var documents = new IconTarget { Id = "folder:documents", Kind = IconTargetKind.Folder, GermanName = "Dokumente", EnglishName = "Documents", Path = icons };
        // ProfileCatalog.Record stores the folder assignment, and ProfileService.Export packs the
        // recorded assignments into a package.
        ProfileCatalog.Record(documents, Icon(icons, "docs.ico", 1, 256));
        string fromApp = Path.Combine(root.Path, "App.icpackage.zip");
        ProfileService.Export(fromApp, "App", "");
        // The app's package opens with PackageService.Import, and the builder's package is read by
        // ProfileService.Inspect, so each side accepts the other's format and signature.
        PackageImportResult imported = PackageService.Import(fromApp, false, false);
        Assert.Equal(("App", "folder:documents"), (imported.Manifest.Name, imported.Rows.Single().Definition.Id));

        string fromBuilder = Path.Combine(root.Path, "Builder.icpackage.zip");
        PackageService.Export(fromBuilder, "Ultra", "Builder", "", [Row("system:this-pc", Icon(icons, "pc.ico", 2, 256))]);
        var (manifest, items) = ProfileService.Inspect(fromBuilder, [], [], [], [], false);
        Assert.Equal(("Builder", "system:this-pc"), (manifest.Name, items.Single().Entry.Id));
    }

    /// <summary>
    /// The targets a theme import mapped, read back from the canonical file names it wrote.
    /// </summary>
    static IEnumerable<string> MappedIds(ThemeImportResult theme) =>
        Directory.GetFiles(Path.Combine(theme.Root, "_IconChangerMapped"), "*", SearchOption.AllDirectories)
            .Select(x => NamingRules.TryParseCanonical(x, out var c, out var t, out var v) ? TargetCatalog.ResolveCanonical(c, t, v)?.Id : null).OfType<string>().Order();

    [Fact]
    public void IconPackager_ExportThenImportKeepsTheSlots()
    {
        using var root = new DataRoot();
        string icons = Folder(root, "icons");
        // Listed in sorted order, because MappedIds returns sorted ids and the assertion compares
        // the two sequences in order.
        string[] ids = ["filetype:.docx", "iconpackager:vista-home-system-and-maintenance", "machine-shell:iconpackager-drive-system", "machine-shell:livefolder-data", "shortcut:portable:word", "system:this-pc"];
        // Each row's file is named after its index, and its marker byte is that same index, so all
        // six icons differ.
        List<BuilderRow> rows = ids.Select((id, i) => Row(id, Icon(icons, i + ".ico", (byte)i, 256))).ToList();
        string package = Path.Combine(root.Path, "Test.ip");

        IconPackagerExportResult exported = IconPackagerExportService.Export(package, "Test", "Round trip", rows);
        ThemeImportResult theme = ThemeImportService.ImportIconPackager(package);

        Assert.Equal((6, 0), (exported.Exported, exported.Skipped));
        // Six explicit mappings: every exported slot is read back as a mapping.
        Assert.Equal((6, "IconPackager"), (theme.ExplicitMappings, theme.Format));
        Assert.Equal(ids, MappedIds(theme));
        ThemeImportService.DeleteWorkspace(theme.Root);
        Assert.False(Directory.Exists(theme.Root));
    }

    [Fact]
    public void ThemeImport_FromArchives()
    {
        using var root = new DataRoot();
        string source = Folder(root, "source");
        Icon(source, "computer.ico", 1, 256);
        Icon(source, "document.ico", 2, 256);
        // Saved with a byte-order mark, as editors do.
        File.WriteAllText(Path.Combine(source, "Sample.iconpackage"), "[.txt]\r\nDefault=document.ico\r\n[System Icons]\r\nMyComputer=computer.ico\r\n[File Types]\r\ndocx=document.ico\r\n", new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(source, "readme.txt"), "not an icon");
        string archive = Path.Combine(root.Path, "Sample-Theme.zip");
        ZipFile.CreateFromDirectory(source, archive);

        ThemeImportResult iconPackager = ThemeImportService.ImportIconPackager(archive);

        // Files counts all four archive entries: the two ICOs, the .iconpackage file and
        // readme.txt. The three mappings are Default under [.txt], MyComputer and docx.
        Assert.Equal(("Sample", 4, 3), (iconPackager.Name, iconPackager.Files, iconPackager.ExplicitMappings));
        // MyComputer maps to system:this-pc, Default under [.txt] to filetype:.txt, and docx under
        // [File Types] to filetype:.docx.
        Assert.Equal(["filetype:.docx", "filetype:.txt", "system:this-pc"], MappedIds(iconPackager));
        // Entries with other extensions count but are not extracted.
        Assert.False(File.Exists(Path.Combine(iconPackager.Root, "readme.txt")));
        Assert.True(File.Exists(Path.Combine(iconPackager.Root, "computer.ico")));
    }

    [Fact]
    public void ThemeImport_FromAPeFileExtractsTheLargestIconFrame()
    {
        using var root = new DataRoot();
        // This test assembly carries the app icon (32 and 256 px) as its icon group, as the app exe does.
        string source = Folder(root, "pe");
        // The assembly is copied into the data root, so the import reads the copy and not the
        // loaded file.
        File.Copy(typeof(PackageBuilderTests).Assembly.Location, Path.Combine(source, "sample.dll"));

        ThemeImportResult theme = ThemeImportService.Import7Tsp(Path.Combine(source, "sample.dll"));

        Assert.Equal(1, theme.ExtractedIcons);
        byte[] icon = File.ReadAllBytes(Directory.GetFiles(Path.Combine(theme.Root, "_IconChangerExtracted")).Single());
        // One frame, width and height byte 0: the 256-px frame, its PNG data after the 22-byte header.
        Assert.Equal((1, 0, 0), (BitConverter.ToUInt16(icon, 4), icon[6], icon[7]));
        // A single-frame ICO has its frame data at byte 22, after the 6-byte header and one
        // 16-byte entry, and 0x89 is the first byte of the PNG signature.
        Assert.Equal(0x89, icon[22]);
    }
}
