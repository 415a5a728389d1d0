using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace IconChanger2026;

/// <summary>
/// How Explorer shows assigned folder icons: the desktop.ini entries of one folder, and the
/// account-wide choice between content thumbnails and plain icons.
/// </summary>
internal static class FolderAppearanceService
{
    const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    const string SymbolViewId = "explorer:icons-only";

    /// <summary>
    /// Runs after the shell wrote desktop.ini. The icon is named relative to the folder in
    /// IconResource, which current Explorer and ReadFolderIcon read, and in IconFile/IconIndex for
    /// older readers; RemoveFolderIcon removes all three. The file is rewritten as UTF-16, like
    /// RemoveFolderIcon does; the caller sets Hidden and System again afterwards.
    /// </summary>
    public static void CompleteFolderAssignment(string folder, string iconPath)
    {
        var desktopIni = Path.Combine(folder, "desktop.ini");
        File.SetAttributes(desktopIni, File.GetAttributes(desktopIni) & ~(FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly));
        var lines = TargetService.ReadDesktopIni(desktopIni);
        var name = Path.GetRelativePath(folder, iconPath);
        var resource = "IconResource=" + name + ",0";
        TargetService.UpdateShellSection(lines, resource);
        lines.InsertRange(lines.IndexOf(resource) + 1, ["IconFile=" + name, "IconIndex=0"]);
        File.WriteAllLines(desktopIni, lines, Encoding.Unicode);
    }

    /// <summary>
    /// true shows icons instead of content thumbnails (Explorer's IconsOnly setting for this
    /// account); the setting found before the first switch is kept and false puts it back. Returns
    /// false when there is nothing saved to restore.
    /// </summary>
    public static bool SetSymbolView(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Advanced);
        if (enabled)
        {
            // An empty string records that the value did not exist.
            OriginalValueStore.Capture(SymbolViewId, key.GetValue("IconsOnly") is int current ? current.ToString() : string.Empty);
            key.SetValue("IconsOnly", 1, RegistryValueKind.DWord);
        }
        else
        {
            if (!OriginalValueStore.TryGet(SymbolViewId, out var original)) return false;
            if (int.TryParse(original, out int value)) key.SetValue("IconsOnly", value, RegistryValueKind.DWord);
            else key.DeleteValue("IconsOnly", false);
            OriginalValueStore.Remove(SymbolViewId);
        }
        // Open Explorer windows re-read their view settings on this broadcast.
        SendMessageTimeout(0xFFFF, 0x001A, 0, "ShellState", 0x0002, 1000, out _);
        ShellService.RefreshIcons();
        return true;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint SendMessageTimeout(nint window, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);
}
