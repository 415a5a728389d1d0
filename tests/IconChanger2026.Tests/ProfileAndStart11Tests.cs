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

    [Fact]
    public void Start11BackupListsEveryPinWithGroupAndTileKey()
    {
        // A regedit export: UTF-16 with escaped backslashes; the second group has no pins.
        var reg = Path.Combine(_root.Path, "start11.reg");
        File.WriteAllText(reg, """
            Windows Registry Editor Version 5.00

            [HKEY_CURRENT_USER\Software\Stardock\Start8\Start8.ini\Groups11]
            "0"="GRP1|Testgruppe|0"
            "1"="GRP2|Leer|0"

            [HKEY_CURRENT_USER\Software\Stardock\Start8\Start8.ini\GroupContents11\GRP1]
            "0"="%APPDATA%\\Test\\Demo.lnk|-1|0|0"
            "1"="C:\\Tools\\Calc.exe|-1|0|0"

            [HKEY_CURRENT_USER\Software\Stardock\Start8\Start8.ini\Start8\CustomTiles]
            "%APPDATA%_Test_Demo.lnk"="C:\\Icons\\demo.png"
            """, Encoding.Unicode);

        var items = Start11Service.LoadBackup(reg);

        Assert.Equal(2, items.Count);
        Assert.All(items, x => Assert.True(x.GroupName == "Testgruppe" && x.GroupId == "GRP1"));
        var demo = items.Single(x => x.Name == "Demo");
        Assert.Equal(@"%APPDATA%\Test\Demo.lnk", demo.Target);
        Assert.Equal("%APPDATA%_Test_Demo.lnk", demo.TileKey);
        Assert.Equal(@"C:\Icons\demo.png", demo.IconPath);
        Assert.Equal("", items.Single(x => x.Name == "Calc").IconPath);
    }
}
