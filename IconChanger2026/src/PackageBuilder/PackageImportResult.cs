namespace IconChanger2026.PackageBuilder;

/// <summary>
/// Bundles an import's manifest, rows, workspace, duplicate counts, wallpapers and cursor scheme.
/// </summary>
internal sealed record PackageImportResult(ProfileManifest Manifest, List<BuilderRow> Rows, string Workspace, int ConflictingDuplicates, int DuplicateAssignments, List<WallpaperSource> Wallpapers, string? DefaultWallpaperId, CursorSchemeSource? CursorScheme);
