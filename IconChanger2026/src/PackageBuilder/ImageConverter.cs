using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IconChanger2026.PackageBuilder;

/// <summary>
/// Writes ICO files with the frames 256, 48, 32 and 16 px, largest first, and PNG files. An ICO
/// that already holds a 256-px frame only gets its directory sorted; everything else is drawn anew
/// from its largest frame through WPF imaging.
/// </summary>
internal static class ImageConverter
{
    static readonly int[] Sizes = [256, 48, 32, 16];

    public static void ToIco(string source, string destination)
    {
        File.WriteAllBytes(destination, SortIco(File.ReadAllBytes(source)) ?? RenderIco(source));
    }

    public static void ToPng(string source, string destination)
    {
        byte[] bytes = File.ReadAllBytes(source);
        // A PNG is taken as it is; other formats keep their largest frame.
        File.WriteAllBytes(destination, bytes.AsSpan().StartsWith((byte[])[0x89, 0x50, 0x4E, 0x47]) ? bytes : RenderPng(source));
    }

    // The WPF work stays in these two methods, so the byte-level paths above run without it.
    static byte[] RenderIco(string source)
    {
        BitmapSource image = LargestFrame(source);
        return BuildIco(Sizes.Select(size => (size, EncodePng(Scale(image, size)))).ToList());
    }
    static byte[] RenderPng(string source) => EncodePng(LargestFrame(source));

    /// <summary>
    /// Returns the ICO with its directory entries ordered by frame area and colour depth, largest
    /// first, or null when the bytes are no ICO or hold no 256-px frame (width byte 0). The image
    /// data stays in place; each entry keeps its own offset.
    /// </summary>
    private static byte[]? SortIco(byte[] bytes)
    {
        if (bytes.Length < 22 || BitConverter.ToUInt16(bytes, 0) != 0 || BitConverter.ToUInt16(bytes, 2) != 1) return null;
        int count = BitConverter.ToUInt16(bytes, 4);
        if (count < 1 || 6 + count * 16 > bytes.Length) return null;
        byte[][] entries = Enumerable.Range(0, count).Select(i => bytes.AsSpan(6 + i * 16, 16).ToArray()).ToArray();
        if (!entries.Any(x => x[0] == 0)) return null;
        byte[] result = (byte[])bytes.Clone();
        int index = 0;
        foreach (byte[] entry in entries.OrderByDescending(x => (x[0] == 0 ? 256 : x[0]) * (x[1] == 0 ? 256 : x[1])).ThenByDescending(x => BitConverter.ToUInt16(x, 6)))
            entry.CopyTo(result, 6 + index++ * 16);
        return result;
    }

    /// <summary>
    /// One 32-bit entry per frame, PNG-compressed data after the directory.
    /// </summary>
    internal static byte[] BuildIco(IReadOnlyList<(int Size, byte[] Data)> frames)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)frames.Count);
        int offset = 6 + frames.Count * 16;
        foreach (var (size, data) in frames)
        {
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(data.Length);
            writer.Write(offset);
            offset += data.Length;
        }
        foreach (var (_, data) in frames) writer.Write(data);
        writer.Flush();
        return memory.ToArray();
    }

    /// <summary>The largest, deepest frame, chosen as the builder's previews choose it.</summary>
    static BitmapSource LargestFrame(string source) =>
        IconSearchService.LoadPreview(source) as BitmapSource ?? throw new InvalidDataException("The image could not be read: " + source);

    /// <summary>
    /// Fits the image into a square of the given size, centred, keeping its aspect ratio.
    /// </summary>
    static BitmapSource Scale(BitmapSource image, int size)
    {
        double scale = Math.Min((double)size / image.PixelWidth, (double)size / image.PixelHeight);
        double width = image.PixelWidth * scale, height = image.PixelHeight * scale;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen()) context.DrawImage(image, new Rect((size - width) / 2, (size - height) / 2, width, height));
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        return memory.ToArray();
    }
}
