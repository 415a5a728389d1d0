using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace IconChanger2026;

/// <summary>
/// Sha256 is the hex SHA-256 of the archived file; ProfileService writes it on export and checks it on import.
/// </summary>
public sealed record WallpaperPackageEntry(string Id, string Name, string File, string Sha256);
public sealed record CursorAssetPackageEntry(string Name, string File, string Sha256);
/// <summary>
/// A cursor package holds one INF file with its hash plus the cursor files it lists, each with its
/// own hash.
/// </summary>
public sealed record CursorPackageEntry(string Name, string InfFile, string InfSha256, List<CursorAssetPackageEntry> Files);
