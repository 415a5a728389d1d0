// Replacement for the parts of Vestris.ResourceLib (a Win32 resource library that is not served on
// NuGet) that the package builder calls: reading the icon groups (RT_GROUP_ICON) of a PE file and
// the icon images (RT_ICON) they name. The PE parsing is done by AsmResolver.PE. Only the icon
// groups are loaded; names follow the original library.
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources;

namespace Vestris.ResourceLib;

public sealed class ResourceInfo : IDisposable
{
    public Dictionary<ResourceId, List<Resource>> Resources { get; } = [];

    public void Load(string path)
    {
        Resources.Clear();
        ResourceDirectory? root = PEImage.FromBytes(File.ReadAllBytes(path)).Resources;
        if (root is null || !root.TryGetDirectory(ResourceType.GroupIcon, out ResourceDirectory? groups)) return;
        root.TryGetDirectory(ResourceType.Icon, out ResourceDirectory? icons);
        var list = new List<Resource>();
        foreach (ResourceDirectory group in groups.Entries.OfType<ResourceDirectory>())
        {
            byte[]? data = FirstData(group);
            if (data is not null) list.Add(new IconDirectoryResource(new ResourceId(group.Name is null ? group.Id : null, group.Name), data, icons));
        }
        Resources[new ResourceId((uint)ResourceType.GroupIcon, null)] = list;
    }

    /// <summary>
    /// The first language entry of a named resource.
    /// </summary>
    internal static byte[]? FirstData(ResourceDirectory? directory) =>
        directory?.Entries.OfType<ResourceData>().FirstOrDefault() is { CanRead: true } data ? data.CreateReader().ReadToEnd() : null;

    public void Dispose() => Resources.Clear();
}

/// <summary>
/// A numeric (Id) or named (Name) resource type or resource name.
/// </summary>
public sealed record ResourceId(uint? IntId, string? Name)
{
    public IntPtr Id => (IntPtr)(IntId ?? 0);
    public bool IsIntResource() => IntId.HasValue;
    public string TypeName => IntId == (uint)ResourceType.GroupIcon ? "RT_GROUP_ICON" : Name ?? IntId.ToString()!;
}

public class Resource(ResourceId name)
{
    public ResourceId Name { get; } = name;
}

/// <summary>
/// An icon group (GRPICONDIR): a 6-byte header, then one 14-byte entry per image naming its RT_ICON
/// resource. Entries whose image is missing are left out.
/// </summary>
public sealed class IconDirectoryResource : Resource
{
    public List<IconResource> Icons { get; } = [];

    internal IconDirectoryResource(ResourceId name, byte[] data, ResourceDirectory? icons) : base(name)
    {
        int count = data.Length >= 6 ? BitConverter.ToUInt16(data, 4) : 0;
        for (int i = 0; i < count && 6 + (i + 1) * 14 <= data.Length; i++)
        {
            int at = 6 + i * 14;
            ResourceDirectory? image = null;
            if (icons?.TryGetDirectory(BitConverter.ToUInt16(data, at + 12), out image) != true) continue;
            if (ResourceInfo.FirstData(image) is not { } bytes) continue;
            var header = new GRPICONDIRENTRY { bWidth = data[at], bHeight = data[at + 1], bColors = data[at + 2], wPlanes = BitConverter.ToUInt16(data, at + 4), wBitsPerPixel = BitConverter.ToUInt16(data, at + 6) };
            Icons.Add(new IconResource(header, BitConverter.ToUInt32(data, at + 8), bytes));
        }
    }
}

public sealed class IconResource(GRPICONDIRENTRY header, uint imageSize, byte[] data)
{
    public GRPICONDIRENTRY Header { get; } = header;
    public uint ImageSize { get; } = imageSize;
    public DeviceIndependentBitmap Image { get; } = new(data);
    /// <summary>
    /// The real frame size: the header stores 256 px as 0.
    /// </summary>
    public int Width => Header.bWidth == 0 ? 256 : Header.bWidth;
    public int Height => Header.bHeight == 0 ? 256 : Header.bHeight;
}

public sealed class DeviceIndependentBitmap(byte[] data)
{
    public byte[] Data { get; } = data;
}

public struct GRPICONDIRENTRY
{
    public byte bWidth;
    public byte bHeight;
    public byte bColors;
    public ushort wPlanes;
    public ushort wBitsPerPixel;
}
