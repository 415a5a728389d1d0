/*
 * Holds the exported and skipped counts and the path, without an edition.
 */
namespace IconChanger2026.PackageBuilder;

internal sealed record IconPackagerExportResult(int Exported, int Skipped, string Path);
