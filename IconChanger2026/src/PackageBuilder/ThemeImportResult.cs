namespace IconChanger2026.PackageBuilder;

/// <summary>
/// Summary of an imported theme: its root folder, its name, its counts and its detected format.
/// </summary>
internal sealed record ThemeImportResult(string Root, string Name, int Files, int ExtractedIcons, int ExplicitMappings, string Format);
