namespace IconChanger2026;

public sealed record CatalogEntry(string Id, string Kind, string Name, string Locator, string IconPath, string? TargetPath, string? AppUserModelId);
