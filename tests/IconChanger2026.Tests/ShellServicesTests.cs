using System.Text;
using IconChanger2026;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>
/// Shortcut and folder services as far as they are plain files: .url shortcuts, desktop.ini and
/// the folder listing. The .lnk side (Windows Script Host), shell images, the shell refresh and
/// the registry (Shell Icons, IconsOnly) need Windows and are not tested here.
/// </summary>
[Collection(DataRoot.Name)]
public class ShellServicesTests
{
    static string NewFolder(DataRoot root) => Directory.CreateDirectory(Path.Combine(root.Path, "work")).FullName;

    [Fact]
    public void UrlShortcut_UndoRoundTripKeepsTheFileIndexForm()
    {
        using var root = new DataRoot();
        // The --undo-self-test sequence.
        string temp = Path.Combine(NewFolder(root), "undo.url");
        File.WriteAllLines(temp, ["[InternetShortcut]", "URL=https://example.invalid", "IconFile=before.ico", "IconIndex=2"]);
        var before = ShortcutService.GetIconLocation(temp);
        ShortcutService.SetIcon(temp, "after.ico");
        var changed = ShortcutService.GetIconLocation(temp);
        ShortcutService.SetIconLocation(temp, before);
        Assert.Equal(("before.ico,2", "after.ico,0", "before.ico,2"), (before, changed, ShortcutService.GetIconLocation(temp)));
        // A null location (no saved original) removes the icon and keeps the rest.
        ShortcutService.SetIconLocation(temp, null);
        Assert.Equal("", ShortcutService.GetIconLocation(temp));
        Assert.Equal(["[InternetShortcut]", "URL=https://example.invalid"], File.ReadAllLines(temp));
    }

    [Fact]
    public void UrlShortcut_OnlyTheInternetShortcutSectionIsReadAndWrittenAndAnsiBytesStay()
    {
        using var root = new DataRoot();
        string url = Path.Combine(NewFolder(root), "site.url");
        File.WriteAllLines(url, ["[{000214A0-0000-0000-C000-000000000046}]", "IconFile=other.ico", "", "[InternetShortcut]", "URL=https://example.invalid", "", "[Extra]", "IconIndex=7", "Name=Müller"], System.Text.Encoding.Latin1);
        Assert.Equal("", ShortcutService.GetIconLocation(url));
        ShortcutService.SetIconLocation(url, @"C:\Icons\app.dll,-5");
        Assert.Equal(@"C:\Icons\app.dll,-5", ShortcutService.GetIconLocation(url));
        Assert.Equal(["[{000214A0-0000-0000-C000-000000000046}]", "IconFile=other.ico", "", "[InternetShortcut]", "URL=https://example.invalid",
            @"IconFile=C:\Icons\app.dll", "IconIndex=-5", "", "[Extra]", "IconIndex=7", "Name=Müller"], File.ReadAllLines(url, System.Text.Encoding.Latin1));
    }

    [Fact]
    public void ShortcutOriginalStore_RestoresTheFirstCapturedLocation()
    {
        using var root = new DataRoot();
        string url = Path.Combine(root.Path, "store.url");
        File.WriteAllLines(url, ["[InternetShortcut]", "URL=https://example.invalid", "IconFile=first.ico", "IconIndex=1"]);
        // SetIcon captures the original itself; the second change keeps the first one.
        ShortcutService.SetIcon(url, "second.ico");
        ShortcutService.SetIcon(url, "third.ico");
        Assert.True(ShortcutOriginalStore.RestoreOrDefault(url));
        Assert.Equal("first.ico,1", ShortcutService.GetIconLocation(url));
        Assert.Empty(ShortcutOriginalStore.Paths());
    }

    [Fact]
    public void FolderBrowser_ListsDirectChildrenSortedAndDropsHiddenOnesEvenWhenListed()
    {
        using var root = new DataRoot();
        string folders = NewFolder(root);
        Directory.CreateDirectory(Path.Combine(folders, "Visible", "SecondLevel"));
        Directory.CreateDirectory(Path.Combine(folders, "alpha"));
        // Linux reports a dot folder as Hidden; the System attribute cannot be set here.
        string hidden = Directory.CreateDirectory(Path.Combine(folders, ".Hidden")).FullName;
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { FolderBrowserService.TargetId(hidden) };
        var found = FolderBrowserService.EnumerateVisibleChildren(folders, targets).Select(x => Path.GetFileName(x)).ToArray();
        Assert.Equal(["alpha", "Visible"], found);
    }

    [Fact]
    public void FolderIcon_CompletedDesktopIniIsReadBackAndRemovedAgain()
    {
        using var root = new DataRoot();
        string folder = NewFolder(root);
        string icon = Path.Combine(folder, ".IconChanger2026-0123456789ABCDEF.ico");
        string other = Path.Combine(folder, "other.ico");
        File.WriteAllBytes(icon, [0]);
        File.WriteAllBytes(other, [0]);
        string ini = Path.Combine(folder, "desktop.ini");
        // As a shell may leave it: only the legacy entries, beside keys of its own.
        File.WriteAllLines(ini, ["[.ShellClassInfo]", "IconFile=.IconChanger2026-0123456789ABCDEF.ico", "IconIndex=0", "InfoTip=Keep me", "[ViewState]", "IconFile=stays.ico"]);
        var target = new IconTarget { Id = "folder:test", Kind = IconTargetKind.Folder, GermanName = "Test", EnglishName = "Test", Path = folder };

        FolderAppearanceService.CompleteFolderAssignment(folder, icon);
        Assert.Equal(icon, TargetService.CurrentIconPath(target));
        Assert.True(TargetService.IsManaged(target));

        // The shell notification at the end of RemoveFolderIcon needs shell32.
        try { TargetService.RemoveFolderIcon(folder); } catch (DllNotFoundException) { }
        Assert.Equal(["[.ShellClassInfo]", "InfoTip=Keep me", "[ViewState]", "IconFile=stays.ico"], File.ReadAllLines(ini));
        Assert.Equal(Encoding.Unicode.GetPreamble(), File.ReadAllBytes(ini)[..2]);
        Assert.Equal((false, true), (File.Exists(icon), File.Exists(other)));
        Assert.Null(TargetService.CurrentIconPath(target));
    }
}
