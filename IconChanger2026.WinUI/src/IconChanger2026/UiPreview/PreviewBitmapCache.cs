using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace IconChanger2026.UiPreview;

/// <summary>
/// Decodes preview files on the UI thread at their native PNG width, capped at 1024, so a tile
/// never shows a downsampled preview. Decoded bitmaps are shared per file and write time.
/// </summary>
public static class PreviewBitmapCache
{
    internal const int MaximumWidth = 1024;
    private const int MaximumEntries = 512;
    private static readonly Dictionary<string, BitmapImage> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConditionalWeakTable<BitmapImage, string> Origins = [];
    private static int _decodes, _failures;

    public static int Decodes => _decodes;
    public static int Failures => _failures;

    /// <summary>The file a bitmap was decoded from, or null for a bitmap not made here.</summary>
    public static string? OriginOf(BitmapImage bitmap) => Origins.TryGetValue(bitmap, out var path) ? path : null;

    public static async Task<BitmapImage> Load(string path, CancellationToken token)
    {
        var key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
        if (Cache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, token);
            var bitmap = new BitmapImage();
            // A PNG stores its width big-endian at byte offset 16 of the IHDR chunk.
            if (bytes.Length >= 24 && bytes[0] == 137 && bytes[1] == 80)
                bitmap.DecodePixelWidth = Math.Min(MaximumWidth, (int)BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)));
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
            token.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _decodes);
            Origins.AddOrUpdate(bitmap, path);
            if (Cache.Count >= MaximumEntries) Cache.Clear();
            Cache[key] = bitmap;
            return bitmap;
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            Interlocked.Increment(ref _failures);
            throw;
        }
    }
}
