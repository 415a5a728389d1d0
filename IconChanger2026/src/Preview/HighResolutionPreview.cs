/*
 * Turns an icon location such as "path,index" into a path to a PNG preview. Resolve expands and
 * splits the location, returns paths of other file types unchanged, and looks for a cached PNG in
 * the temp folder, named by a SHA-256 hash of the path, size, write time and index. On a miss,
 * Render takes the largest .ico frame or a 256-pixel shell icon and writes it through a temp file.
 * Any exception in Resolve or Render yields null.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace IconChanger2026.Preview;

public static class HighResolutionPreview
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHDefExtractIconW")]
    private static extern int SHDefExtractIcon(
        string path,
        int index,
        uint flags,
        out IntPtr large,
        out IntPtr small,
        uint size);

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>Resolves an icon location to a crisp cached PNG.  The cache key
    /// includes file path, file stamp, requested index and source version.</summary>
    public static string? Resolve(string? location)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(location)) return null;
            var value = Environment.ExpandEnvironmentVariables(location.Trim());
            var index = 0;
            var comma = value.LastIndexOf(',');
            // A trailing number after the last comma is the index: "C:\x\a.dll,-3" gives index -3
            // and path "C:\x\a.dll". A comma at position 0 or 1 is never taken as the separator.
            if (comma > 1 && int.TryParse(value[(comma + 1)..].Trim(), out var parsed))
            {
                index = parsed;
                value = value[..comma];
            }
            // Quotes are stripped only after the index is split off, so "\"C:\x\a.dll\",2" also
            // resolves.
            value = value.Trim().Trim('"');
            if (!File.Exists(value)) return null;
            var extension = Path.GetExtension(value).ToLowerInvariant();
            // Files of other types are returned as they are, with no PNG made.
            if (extension is not ".ico" and not ".exe" and not ".dll" and not ".icl" and not ".cpl") return value;

            var info = new FileInfo(value);
            // Length, write time and index are part of the key, so changing the file or the index
            // gives a new hash and a stale PNG is not reused.
            var key = $"v1|{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{index}";
            var root = Path.Combine(Path.GetTempPath(), "IconChanger2026", "Preview-HQ");
            Directory.CreateDirectory(root);
            var cached = Path.Combine(root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".png");
            if (File.Exists(cached)) return cached;
            return Render(value, extension, index, cached);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The WPF and shell work stays here, so Resolve runs where WPF is absent and answers null.</summary>
    private static string? Render(string value, string extension, int index, string cached)
    {
        // Native extraction for resource icon indices; .ico files use their
        // largest, deepest frame.
        BitmapSource? source;
        if (extension == ".ico")
        {
            using var stream = File.OpenRead(value);
            // OnLoad decodes fully before the stream is disposed. Frames are sorted by area, then
            // by bit depth. A file with no frames gives null.
            source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames
                .OrderByDescending(x => (long)x.PixelWidth * x.PixelHeight)
                .ThenByDescending(x => x.Format.BitsPerPixel)
                .FirstOrDefault();
        }
        else
        {
            source = ExtractResource(value, index);
        }
        if (source is null) return null;
        source.Freeze();
        // A unique temp name keeps parallel renders of the same key from writing to one file. The
        // cached name only appears once the PNG is complete.
        var temp = cached + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var output = File.Create(temp)) encoder.Save(output);
            File.Move(temp, cached, true);
        }
        finally
        {
            // If saving or moving fails, the temp file is removed and the exception reaches
            // Resolve, which returns null.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return cached;
    }

    private static BitmapSource? ExtractResource(string path, int index)
    {
        var large = IntPtr.Zero;
        var small = IntPtr.Zero;
        try
        {
            // Asks for a 256-pixel large icon from the given index.
            var result = SHDefExtractIcon(path, index, 0, out large, out small, 256);
            if (result < 0 || large == IntPtr.Zero) return null;
            return Imaging.CreateBitmapSourceFromHIcon(large, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            if (large != IntPtr.Zero) DestroyIcon(large);
            // Skips the small handle when it equals the large one, so one handle is never
            // destroyed twice.
            if (small != IntPtr.Zero && small != large) DestroyIcon(small);
        }
    }
}
