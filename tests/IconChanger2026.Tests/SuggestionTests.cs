/*
 * Each test builds icon files in a fresh DataRoot folder, runs IconSuggestionService.Find over it,
 * and checks which files are suggested for which target key, plus their order, rank, score and
 * preselection. FindSystem wraps Find with fixed system targets, one Nexus item and one Start11
 * item, while Files reduces a result to the file names proposed for one key. Fill supplies the
 * folder, and the content it writes decides whether files count as equal sources. The last test
 * also records a source in SuggestionUsageStore and feeds the resulting used set back into Find.
 */
using IconChanger2026;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>IconSuggestionService.Find on a folder each test fills; the rules of --suggestions-self-test.</summary>
[Collection(DataRoot.Name)]
public class SuggestionTests
{
    /// <summary>
    /// Every fixture target is a ShellRegistry target, so these tests separate the suggestions only
    /// by Id and by the German and English names.
    /// </summary>
    static IconTarget Target(string id, string de, string en) => new() { Id = id, Kind = IconTargetKind.ShellRegistry, GermanName = de, EnglishName = en };

    /// <summary>
    /// Within this set "Dokumente" and "Documents" match only system:documents, and the two
    /// live-folder targets differ only by front and back.
    /// </summary>
    static readonly IconTarget[] Targets =
    [
        Target("system:documents", "Dokumente", "Documents"), Target("system:recycle-empty", "Papierkorb leer", "Recycle Bin Empty"),
        Target("filetype:.docx", "Word-Dokument (.docx)", "Word document (.docx)"), Target("system:folder-open", "Ordner geöffnet", "Open folder"),
        Target("system:live-folder-front", "Live Folder Vorderseite", "Live Folder front"), Target("system:live-folder-back", "Live Folder Rückseite", "Live Folder back")
    ];

    /// <summary>
    /// The Nexus item is matched by Name, and the first test expects it to take a PNG where an ICO
    /// of the same name also exists.
    /// </summary>
    static readonly NexusDockItem Nexus = new() { Id = "nexus:calculator", RootSubKey = @"Software\Test", RegistrySubKey = @"Software\Test\Nexus",
        RegistryValueName = "IconPath", RegistryValueKind = Microsoft.Win32.RegistryValueKind.String, Name = "Nexus Calculator", IconPath = "old.ico" };

    static readonly Start11Item Start11 = new() { Id = "start11:calculator", GroupId = "tools", GroupName = "Tools", Target = "calc.exe", TileKey = "Start11Calculator", Name = "Calculator" };

    /// <summary>Creates the files under root; each file's content is its name unless one content is given for all.</summary>
    static string Fill(DataRoot root, string folder, string[] names, byte[]? content = null)
    {
        // Names may hold subfolders, as in the recursive case of the first test, so the folder is
        // created for each file and not just once.
        string path = Path.Combine(root.Path, folder);
        foreach (string name in names)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, name))!);
            // By default each file holds its own name as UTF-8, so no two files share content;
            // passing one content for all makes them identical sources.
            File.WriteAllBytes(Path.Combine(path, name), content ?? System.Text.Encoding.UTF8.GetBytes(name));
        }
        return path;
    }

    /// <summary>
    /// The fourth argument is the shortcut list, left empty here, so only the system targets, the
    /// Nexus item and the Start11 item can receive suggestions.
    /// </summary>
    static List<IconSuggestionItem> FindSystem(string folder, bool recursive = false, IReadOnlySet<string>? used = null) =>
        IconSuggestionService.Find(folder, recursive, false, [], [("System", "System", Targets)], [Nexus], [Start11], used);

    /// <summary>
    /// The names come back in result order, so index 0 is the best-ranked file for that key.
    /// </summary>
    static string[] Files(IEnumerable<IconSuggestionItem> items, string key) => items.Where(x => x.TargetKey == key).Select(x => x.FileName).ToArray();

    [Fact]
    public void Find_MatchesGermanAndEnglishNamesAndKeepsTheFormatsApart()
    {
        using var root = new DataRoot();
        string folder = Fill(root, "icons", ["Documents-Blue.ico", "Documents-Blue.png", "Papierkorb-Leer.png", "WordDocument.ico", "FolderOpen.ico", "FolderClosed.ico",
            "LiveFolder-Front.ico", "LiveFolder-Back.ico", "Nexus-Calculator.ico", "Nexus-Calculator.png", "Start11-Calculator.png", "app-windows-recovery-drive.ico"]);
        var found = FindSystem(folder);
        Assert.Equal("Documents-Blue.ico", Files(found, "system:documents")[0]);
        Assert.Equal("Papierkorb-Leer.png", Files(found, "system:recycle-empty")[0]);
        Assert.Equal("WordDocument.ico", Files(found, "filetype:.docx")[0]);
        Assert.Equal(["FolderOpen.ico"], Files(found, "system:folder-open"));
        Assert.Equal(["LiveFolder-Front.ico"], Files(found, "system:live-folder-front"));
        Assert.Equal(["LiveFolder-Back.ico"], Files(found, "system:live-folder-back"));
        // Nexus and Start11 take the PNG; the other targets the ICO of a name that exists as both.
        Assert.Equal(["Nexus-Calculator.png"], Files(found, "nexus:calculator"));
        Assert.Equal("Start11-Calculator.png", Files(found, "start11:calculator")[0]);
        // The PNG loses to its ICO twin, the Nexus ICO loses to its PNG twin, and the
        // recovery-drive file matches no target.
        Assert.DoesNotContain(found, x => x.FileName is "Documents-Blue.png" or "Nexus-Calculator.ico" or "app-windows-recovery-drive.ico");
        // Only suggestions for Windows targets carry a Target; the Nexus and Start11 suggestions
        // must have none.
        Assert.All(found, x => Assert.Equal(x.Target is not null, x.Kind == IconSuggestionKind.WindowsTarget));

        // The same name as ICO and PNG in sibling folders of a recursive scan keeps the PNG out.
        Fill(root, "icons", [Path.Combine("cross", "ico", "Documents-Cross.ico"), Path.Combine("cross", "png", "Documents-Cross.png")]);
        // The rerun with recursion reaches the cross subfolders, which the first, non-recursive
        // scan did not include.
        var recursive = FindSystem(folder, true);
        Assert.Contains("Documents-Cross.ico", Files(recursive, "system:documents"));
        Assert.DoesNotContain(recursive, x => x.FileName == "Documents-Cross.png");
    }

    [Fact]
    public void Find_MatchesShortcutsByTheirAppFilesAndTheCatalogAliases()
    {
        using var root = new DataRoot();
        string folder = Fill(root, "apps", ["app-adobe-lightroom.ico", "app-snipping-tool.ico", "app-synology-drive-client.ico", "app-onlyoffice-desktop-editors.ico", "sys-snipping-tool.ico",
            "app-wingetui.ico", "app-msword.ico", "WordDocument.ico"]);
        // No .lnk file is written; each shortcut item carries only a name and a path under a
        // Desktop folder.
        ShortcutItem Link(string name) => new() { Name = name, Path = Path.Combine(root.Path, "Desktop", name + ".lnk") };
        var found = IconSuggestionService.Find(folder, false, true, [Link("Lightroom"), Link("MIXO"), Link("Snipping Tool"), Link("UniGetUI"), Link("Word")], []);
        // The catalog knows "msword" as Word and "wingetui" as UniGetUI.
        Assert.Equal(["app-wingetui.ico"], found.Where(x => x.Shortcut?.Name == "UniGetUI").Select(x => x.FileName));
        // Both files are expected in this order, the app- file ahead of WordDocument.ico.
        Assert.Equal(["app-msword.ico", "WordDocument.ico"], found.Where(x => x.Shortcut?.Name == "Word").Select(x => x.FileName));
        Assert.Equal(["app-adobe-lightroom.ico"], found.Where(x => x.Shortcut?.Name == "Lightroom").Select(x => x.FileName));
        // The sys- prefix belongs to system targets, so only the app- file is offered.
        Assert.Equal(["app-snipping-tool.ico"], found.Where(x => x.Shortcut?.Name == "Snipping Tool").Select(x => x.FileName));
        // No file name resembles MIXO, so that shortcut gets no suggestion at all.
        Assert.DoesNotContain(found, x => x.Shortcut?.Name == "MIXO");
        // Each suggestion here comes from a shortcut, so each key has to be "shortcut:" followed
        // by the .lnk path.
        Assert.All(found, x => Assert.Equal("shortcut:" + x.Shortcut!.Path, x.TargetKey));
    }

    [Fact]
    public void Find_KeepsThreePerTargetAndSelectsEachTargetAndSourceOnce()
    {
        using var root = new DataRoot();
        string folder = Fill(root, "many", ["Documents.ico", "Documents-Blue.ico", "Documents-Red.ico", "Documents-Green.ico", "Documents-Gray.ico"]);
        var found = FindSystem(folder);
        // Five files match Documents, yet only ranks 1 to 3 come back, which is the cap of three
        // per target.
        Assert.Equal([1, 2, 3], found.Select(x => x.Rank));
        Assert.Equal("Documents.ico", found[0].FileName);
        // The exact name Documents.ico must score strictly higher than the names with a colour
        // suffix.
        Assert.True(found[0].Score > found[1].Score);
        Assert.Equal([true, false, false], found.Select(x => x.IsSelected));

        // Files of equal content count once per target and are preselected for one target only.
        string same = Fill(root, "same", ["Papierkorb-Leer.ico", "Recycle-Bin-Empty.ico", "Dokumente.ico"], [0]);
        var shared = FindSystem(same);
        // Papierkorb-Leer.ico and Recycle-Bin-Empty.ico both match this target but hold the same
        // single byte, so only one remains; Dokumente.ico gives the second item, for documents.
        Assert.Single(shared, x => x.TargetKey == "system:recycle-empty");
        Assert.Equal(2, shared.Count);
        Assert.Single(shared, x => x.IsSelected);
    }

    [Fact]
    public void Find_PutsTheMappedFileFirstAndLeavesUsedFilesOut()
    {
        using var root = new DataRoot();
        string folder = Fill(root, "mapped", ["Documents-Blue.ico", "Manifest-Special.ico", "Papierkorb-Leer.ico"]);
        // The mapping sits in the scanned folder and names a file whose name alone would not match
        // documents.
        File.WriteAllText(Path.Combine(folder, "icon-mapping.json"), """{"mappings":{"system:documents":"Manifest-Special.ico"}}""");
        var mapped = FindSystem(folder).Where(x => x.TargetKey == "system:documents").ToList();
        // The mapped file must come first, with rank 1, the exact score 120, and preselection.
        Assert.Equal(("Manifest-Special.ico", 1, 120, true), (mapped[0].FileName, mapped[0].Rank, mapped[0].Score, mapped[0].IsSelected));
        Assert.Equal("Documents-Blue.ico", mapped[1].FileName);

        // A source recorded for another target is left out, wherever it lies now.
        SuggestionUsageStore.Record("occupied:test", Path.Combine(folder, "Documents-Blue.ico"));
        // The file was recorded under an unrelated key, and the used set read back from the store
        // must keep it out of every suggestion.
        var reused = FindSystem(folder, used: SuggestionUsageStore.UsedHashes());
        Assert.DoesNotContain(reused, x => x.FileName == "Documents-Blue.ico");
        Assert.Contains(reused, x => x.FileName == "Papierkorb-Leer.ico");
    }
}
