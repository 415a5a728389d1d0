/*
 * Declares immutable records that describe a saved profile and the counts from exporting one.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;

namespace IconChanger2026;

/// <summary>
/// The last three parameters default to null, so a manifest can be built without wallpapers, a
/// default wallpaper or a cursor scheme.
/// </summary>
internal sealed record ProfileManifest(
    int FormatVersion,
    string Product,
    string Edition,
    int EditionRank,
    string Name,
    string Description,
    DateTime CreatedUtc,
    List<ProfileEntry> Assignments,
    List<WallpaperPackageEntry>? Wallpapers = null,
    string? DefaultWallpaperId = null,
    CursorPackageEntry? CursorScheme = null);

internal sealed record PackageExportResult(string Edition, int EditionRank, int ExportedCount, int SkippedCount);
