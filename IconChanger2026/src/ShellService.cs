using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IconChanger2026;

/// <summary>
/// Images from the shell for every list: the icon at a "file,index" location, the shell's own icon
/// for a path, and the refresh that makes Explorer drop its cached icons after a change. The package
/// builder's DefaultIconService hands on to the same code.
/// </summary>
internal static class ShellService
{
    public static ImageSource? GetShellIcon(string path, bool useFileAttributes = false) =>
        LoadShell(path, FileAttributeNormal, useFileAttributes);

    /// <summary>
    /// SHCNE_ASSOCCHANGED tells Explorer that icons may have changed anywhere, so it rebuilds the
    /// images it holds.
    /// </summary>
    public static void RefreshIcons() => TargetService.SHChangeNotifyPath(0x08000000, 0x0000, null, 0);

    public static ImageSource? GetIconFromLocation(string? value)
    {
        if(string.IsNullOrWhiteSpace(value))return null;
        var expanded=Environment.ExpandEnvironmentVariables(value.Trim());
        var index=0;
        var comma=expanded.LastIndexOf(',');
        // The trailing ",N" is taken as an icon index only when the comma comes after position 1
        // and the text after it parses as an integer. For example, "C:\x.dll,-5" gives the file
        // "C:\x.dll" and index -5. Without a valid suffix, index 0 is used and the whole string is
        // the path.
        if(comma>1&&int.TryParse(expanded[(comma+1)..].Trim(),out var parsedIndex))
        {
            index=parsedIndex;expanded=expanded[..comma];
        }
        // Quotes are removed after the index is split off, so a quoted path followed by an index
        // still resolves to a bare file path.
        var file=expanded.Trim().Trim('"');
        if(!File.Exists(file))return null;
        var icons=new IntPtr[1];
        if(ExtractIconEx(file,index,icons,null,1)==0||icons[0]==IntPtr.Zero)return null;
        return ConvertAndDestroy(icons[0]);
    }
    internal static ImageSource? LoadShell(string path,uint attributes,bool useAttributes=true)
    {
        // The flags request an icon. When useAttributes is set, the shell uses the given file
        // attributes instead of touching the disk, so made-up names like "placeholder.ext" still
        // get their type's icon.
        uint flags=0x000000100|(useAttributes?0x000000010u:0u);
        if(SHGetFileInfo(path,attributes,out var info,(uint)Marshal.SizeOf<ShFileInfo>(),flags)==IntPtr.Zero||
           info.Icon==IntPtr.Zero)return null;
        return ConvertAndDestroy(info.Icon);
    }
    /// <summary>
    /// Every HICON passed here is destroyed after conversion, even if conversion throws. Callers
    /// must not use the handle afterwards.
    /// </summary>
    private static ImageSource? ConvertAndDestroy(IntPtr icon)
    {
        try
        {
            var source=Imaging.CreateBitmapSourceFromHIcon(
                icon,Int32Rect.Empty,BitmapSizeOptions.FromWidthAndHeight(72,72));
            // Freezing makes the cached image usable from threads other than the one that created
            // it.
            source.Freeze();return source;
        }
        finally{DestroyIcon(icon);}
    }
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path,uint attributes,out ShFileInfo info,uint size,uint flags);
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file,int index,IntPtr[]? large,IntPtr[]? small,uint count);
    [DllImport("user32.dll")]private static extern bool DestroyIcon(IntPtr icon);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct ShFileInfo{
        public IntPtr Icon;public int IconIndex;public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=80)]public string TypeName;
    }
    private const uint FileAttributeNormal=0x000000080;
}
