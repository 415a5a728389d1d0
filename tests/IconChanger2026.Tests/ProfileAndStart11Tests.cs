using System.IO.Compression;
using System.Text;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>
/// Start11 backups and profile packages. Start11's live registry, the taskbar windows and the
/// IconPackager registry state are written for Windows and are not tested here.
/// </summary>
[Collection(DataRoot.Name)]
public sealed class ProfileAndStart11Tests : IDisposable
{
    readonly DataRoot _root = new();
    public void Dispose() => _root.Dispose();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Start11BackupListsEveryPinWithGroupAndTileKey(bool archived)
    {
        // A regedit export: UTF-16 with escaped backslashes; the second group has no pins. An
        // .S11Backup archive holds such an export.
        var reg = Path.Combine(_root.Path, "start11.reg");
        File.WriteAllText(reg, """
            Windows Registry Editor Version 5.00

            [HKEY_CURRENT_USER\Software\Stardock\Start8\Start8.ini\Groups11]
            "0"="GRP1|Testgruppe|0"
            "1"="GRP2|Leer|0"

            [HKEY_CURRENT_USER\Software\Stardock\Start8\Start8.ini\GroupContents11\GRP1]
            "0"="%APPDATA%\\Test\\Demo.lnk|-1|0|0"
            "1"="C:\\Tools\\Calc.exe|-1|0|0"
            "2"="Microsoft.Office.WINWORD.EXE.15|-1|0|0"

            [HKEY_CURRENT_USER\Software\Stardock\Start8\Start8.ini\Start8\CustomTiles]
            "%APPDATA%_Test_Demo.lnk"="C:\\Icons\\demo.png"
            """, Encoding.Unicode);

        var backup = Path.Combine(_root.Path, "start11.S11Backup");
        if (archived)
            using (var zip = ZipFile.Open(backup, ZipArchiveMode.Create)) zip.CreateEntryFromFile(reg, "settings.reg");

        var items = Start11Service.LoadBackup(archived ? backup : reg);

        Assert.Equal(3, items.Count);
        // An Office app id is named after the app; a tile that names nothing known keeps its stem.
        Assert.Equal("Microsoft.Office.WINWORD.EXE.15", items.Single(x => x.Name == "Word").Target);
        Assert.All(items, x => Assert.True(x.GroupName == "Testgruppe" && x.GroupId == "GRP1"));
        var demo = items.Single(x => x.Name == "Demo");
        Assert.Equal(@"%APPDATA%\Test\Demo.lnk", demo.Target);
        Assert.Equal("%APPDATA%_Test_Demo.lnk", demo.TileKey);
        Assert.Equal(@"C:\Icons\demo.png", demo.IconPath);
        Assert.Equal("", items.Single(x => x.Name == "Calc").IconPath);
    }

    string Icon(string name, string content)
    {
        var path = Path.Combine(_root.Path, name);
        File.WriteAllText(path, content);
        return path;
    }

    (IconTarget Folder, Start11Item Tile) RecordCatalog()
    {
        var folder = new IconTarget { Id = "folder:docs", Kind = IconTargetKind.Folder, GermanName = "Dokumente", EnglishName = "Documents", Path = @"C:\Users\Test\Documents" };
        var tile = new Start11Item { Id = "start11:Demo.lnk", GroupId = "GRP1", GroupName = "Tools", Target = "Demo.lnk", TileKey = "Demo.lnk", Name = "Demo" };
        ProfileCatalog.Record(folder, Icon("folder.ico", "ico"));
        ProfileCatalog.Record(tile, Icon("tile.png", "png"));
        ProfileCatalog.RecordShortcut(@"C:\Missing\App.lnk", "App", Icon("app.ico", "app"));
        // Its icon file is gone, so the export skips it.
        ProfileCatalog.RecordShortcut(@"C:\Missing\Gone.lnk", "Gone", Path.Combine(_root.Path, "gone.ico"));
        return (folder, tile);
    }

    [Fact]
    public void ProfileExportThenInspectGivesOneSelectedEntryPerAssignment()
    {
        var (folder, tile) = RecordCatalog();
        var zip = Path.Combine(_root.Path, "profile.zip");

        var result = ProfileService.Export(zip, "Test", "Roundtrip");
        Assert.Equal((3, 1), (result.ExportedCount, result.SkippedCount));

        var (manifest, items) = ProfileService.Inspect(zip, [folder], [tile], [], [], true);
        Assert.Equal("Test", manifest.Name);
        Assert.Equal(3, items.Count);
        // The Start11 PNG stays a PNG; the extracted files carry the recorded bytes.
        Assert.EndsWith(".png", items.Single(x => x.Entry.Kind == "Start11").Entry.IconFile);
        Assert.Equal("png", File.ReadAllText(items.Single(x => x.Entry.Kind == "Start11").IconPath));
        Assert.True(items.Single(x => x.Entry.Kind == "Folder").IsSelected);
        Assert.Same(tile, items.Single(x => x.Entry.Kind == "Start11").Start11Target);
        // The shortcut's file does not exist here and no target matches it by name.
        Assert.False(items.Single(x => x.Entry.Kind == "Shortcut").IsSelected);

        // Without targets on this machine nothing is selected.
        var (_, unmatched) = ProfileService.Inspect(zip, [], [], [], [], false);
        Assert.All(unmatched, x => Assert.True(!x.IsSelected && x.Status == "Nicht gefunden"));
    }

    [Fact]
    public void ProfileExportKeepsToTheEditionAndInspectRefusesChangedPackages()
    {
        RecordCatalog();
        var zip = Path.Combine(_root.Path, "light.zip");
        // Light takes shortcuts only: the folder and the Start11 tile are skipped with the missing file.
        var light = ProfileService.Export(zip, "Light", "", targetEdition: "light");
        Assert.Equal(("Light", 1, 3), (light.Edition, light.ExportedCount, light.SkippedCount));
        Assert.Throws<InvalidDataException>(() => ProfileService.Export(zip, "X", "", targetEdition: "Gold"));

        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            var entry = archive.GetEntry("profile.json")!;
            string json;
            using (var reader = new StreamReader(entry.Open())) json = reader.ReadToEnd();
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("profile.json").Open());
            writer.Write(json.Replace("\"Light\",", "\"Ultra\","));
        }
        Assert.Throws<InvalidDataException>(() => ProfileService.Inspect(zip, [], [], [], [], false));
    }
}
