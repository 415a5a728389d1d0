/*
 * Record of a preview package's metadata, its entries, a skipped count and a current-state flag.
 */
using System.Collections.Generic;

namespace IconChanger2026.Previewing;

internal sealed record PreviewDocument(
    string PackagePath,
    string Name,
    string Description,
    string Edition,
    string Version,
    System.DateTime CreatedUtc,
    IReadOnlyList<PreviewEntry> Entries,
    int Skipped,
    bool IsCurrentState = false);
