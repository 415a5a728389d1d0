/*
 * Describes one wallpaper choice: the three-argument constructor sets every member, while the
 * parameterless one needs Name and Path set on init; Id defaults to a new hyphen-free GUID, and
 * ToString shows Name.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace IconChanger2026;

public sealed class WallpaperSource
{
    public WallpaperSource() { }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public WallpaperSource(string id, string name, string path) => (Id, Name, Path) = (id, name, path);

    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public required string Name { get; init; }
    public required string Path { get; init; }
    public override string ToString() => Name;
}
