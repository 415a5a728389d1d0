/*
 * Checks the JSON stores through their real files. Each test opens its own DataRoot, and the
 * stores are expected to read and write under that root's path, because the assertions look for
 * settings.json, profile-catalog.json and original-values.json there. The xUnit collection keeps
 * these tests from running in parallel with other tests that use the same root. Most tests do a
 * save-and-load round trip, then delete or damage the file. Loads then fall back to defaults or
 * empty results, while writes throw JsonException and leave the damaged file as it was.
 */
using IconChanger2026;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>The JSON stores, through their real files under a temporary data root.</summary>
[Collection(DataRoot.Name)]
public class StoreTests
{
    /// <summary>
    /// The Id is the key every store here uses for the target. The stores are not expected to read
    /// the Path from disk.
    /// </summary>
    static IconTarget Folder(string id) => new() { Id = id, Kind = IconTargetKind.Folder, GermanName = "Ordner", EnglishName = "Folder", Path = @"C:\Users\Test\Documents" };

    [Fact]
    public void AppSettingsStore_SavesLoadsDeletesAndReadsAMissingOrBrokenFileAsDefaults()
    {
        using var root = new DataRoot();
        // With no settings.json yet, Load returns defaults, and a LanguageIndex of -1 is how a
        // default is told apart from a saved choice.
        Assert.Equal(-1, AppSettingsStore.Load().LanguageIndex);
        Assert.True(AppSettingsStore.Save(new AppSettings { ThemeIndex = 2, LanguageIndex = 1, IncludeSubfolders = true, LastShortcutFolder = "x" }));
        var loaded = AppSettingsStore.Load();
        Assert.Equal((2, 1, true, "x"), (loaded.ThemeIndex, loaded.LanguageIndex, loaded.IncludeSubfolders, loaded.LastShortcutFolder));
        // Invalid JSON must read the same as a missing file, so Load returns defaults instead of
        // throwing.
        File.WriteAllText(Path.Combine(root.Path, "settings.json"), "{ broken");
        Assert.Equal(-1, AppSettingsStore.Load().LanguageIndex);
        AppSettingsStore.Delete();
        Assert.False(File.Exists(Path.Combine(root.Path, "settings.json")));
    }

    [Fact]
    public void AssignmentStore_RecordsContainsAndRemoves()
    {
        using var root = new DataRoot();
        var target = Folder("folder:documents");
        AssignmentStore.Record(target, @"C:\Icons\a.ico");
        // A second Record for the same target overwrites the first, so the lookup below gives
        // b.ico, not a.ico.
        AssignmentStore.Record(target, @"C:\Icons\b.ico");
        Assert.Equal(@"C:\Icons\b.ico", AssignmentStore.GetIconPath(target));
        Assert.Contains("folder:documents", AssignmentStore.GetIds());
        AssignmentStore.Remove(target);
        Assert.False(AssignmentStore.Contains(target));
        Assert.Null(AssignmentStore.GetIconPath(target));
    }

    [Fact]
    public void ProfileCatalog_RecordsReplacesRemovesAndKeepsTheBuilderDraftApart()
    {
        using var root = new DataRoot();
        var target = Folder("folder:documents");
        ProfileCatalog.Record(target, @"C:\Icons\old.ico");
        ProfileCatalog.RecordShortcut(@"C:\Links\Word.lnk", "Word", @"C:\Icons\w.ico");
        // Recording the same Id again replaces the entry and moves it to the end.
        ProfileCatalog.Record(target, @"C:\Icons\new.ico");
        ProfileCatalog.RecordBuilder(target, @"C:\Icons\draft.ico");
        var all = ProfileCatalog.All();
        // The folder comes after the shortcut because it was recorded again. The builder draft
        // does not appear in All.
        Assert.Equal(["shortcut:C:\\Links\\Word.lnk", "folder:documents"], all.Select(x => x.Id));
        Assert.Equal(@"C:\Icons\new.ico", all[1].IconPath);
        // Folders carry their value name with the locator; the builder lookup ignores case.
        Assert.Equal(@"C:\Icons\draft.ico", ProfileCatalog.GetBuilder("FOLDER:DOCUMENTS")?.IconPath);
        Assert.EndsWith("|", ProfileCatalog.GetBuilder("folder:documents")!.Locator);
        ProfileCatalog.Remove("folder:documents");
        ProfileCatalog.ClearBuilder();
        Assert.Single(ProfileCatalog.All());
        Assert.Empty(ProfileCatalog.BuilderAll());
        // On a read, a file that is not JSON counts as an empty catalog, unlike the write path
        // tested below.
        File.WriteAllText(Path.Combine(root.Path, "profile-catalog.json"), "not json");
        Assert.Empty(ProfileCatalog.All());
    }

    [Fact]
    public void Stores_LeaveAnUnreadableFileAsItIsInsteadOfSavingOverIt()
    {
        using var root = new DataRoot();
        string catalog = Path.Combine(root.Path, "profile-catalog.json"), originals = Path.Combine(root.Path, "original-values.json");
        foreach (var file in new[] { catalog, originals }) File.WriteAllText(file, "{ damaged");

        // A write reads the existing file first. If it cannot parse it, it throws rather than
        // saving a new store over the old data.
        Assert.Throws<System.Text.Json.JsonException>(() => ProfileCatalog.Record(Folder("folder:documents"), @"C:\Icons\a.ico"));
        Assert.Throws<System.Text.Json.JsonException>(() => OriginalValueStore.Capture("drive:C", "old.ico,0"));
        Assert.All(new[] { catalog, originals }, file => Assert.Equal("{ damaged", File.ReadAllText(file)));
    }

    [Fact]
    public void SuggestionUsageStore_RecordsHashesAndRestoresThePreviousEntry()
    {
        using var root = new DataRoot();
        string icon = Path.Combine(root.Path, "a.ico");
        File.WriteAllBytes(icon, [1, 2, 3]);
        SuggestionUsageStore.Record("folder:documents", icon);
        var first = SuggestionUsageStore.Get("folder:documents");
        // Convert.ToHexString gives upper-case hex, while UsedHashes holds the same digest in
        // lower case, hence ToLowerInvariant in the next check.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(new byte[] { 1, 2, 3 })), first!.Sha256);
        Assert.Contains(first.Sha256.ToLowerInvariant(), SuggestionUsageStore.UsedHashes());
        // A missing file records nothing; restoring null clears the entry.
        SuggestionUsageStore.Record("folder:documents", Path.Combine(root.Path, "missing.ico"));
        Assert.Equal(first, SuggestionUsageStore.Get("folder:documents"));
        SuggestionUsageStore.Restore("folder:documents", null);
        Assert.Empty(SuggestionUsageStore.UsedHashes());
        // Restoring a saved entry puts back a value equal to the one read before the clear.
        SuggestionUsageStore.Restore("folder:documents", first);
        Assert.Equal(first, SuggestionUsageStore.Get("folder:documents"));
    }
}
