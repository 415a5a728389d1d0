using IconChanger2026;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>The JSON stores, through their real files under a temporary data root.</summary>
[Collection(DataRoot.Name)]
public class StoreTests
{
    static IconTarget Folder(string id) => new() { Id = id, Kind = IconTargetKind.Folder, GermanName = "Ordner", EnglishName = "Folder", Path = @"C:\Users\Test\Documents" };

    [Fact]
    public void AppSettingsStore_SavesLoadsAndDefaultsTheLanguageToTheCulture()
    {
        using var root = new DataRoot();
        Assert.Equal(-1, AppSettingsStore.Load().LanguageIndex);
        Assert.True(AppSettingsStore.Save(new AppSettings { ThemeIndex = 2, LanguageIndex = 1, IncludeSubfolders = true, LastShortcutFolder = "x" }));
        var loaded = AppSettingsStore.Load();
        Assert.Equal((2, 1, true, "x"), (loaded.ThemeIndex, loaded.LanguageIndex, loaded.IncludeSubfolders, loaded.LastShortcutFolder));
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
        AssignmentStore.Record(target, @"C:\Icons\b.ico");
        Assert.Equal(@"C:\Icons\b.ico", AssignmentStore.GetIconPath(target));
        Assert.Contains("folder:documents", AssignmentStore.GetIds());
        AssignmentStore.Remove(target);
        Assert.False(AssignmentStore.Contains(target));
        Assert.Null(AssignmentStore.GetIconPath(target));
    }
}
