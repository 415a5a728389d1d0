/*
 * Holds one export's edition, exported and skipped counts, and its path.
 */
namespace IconChanger2026.PackageBuilder;

internal sealed record ExportResult(string Edition, int Exported, int Skipped, string Path);
