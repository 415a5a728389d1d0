namespace IconChanger2026;

/// <summary>
/// One assignment in profile.json. IconFile is its path inside the archive and Sha256 is the
/// uppercase hex hash of that file.
/// </summary>
public sealed record ProfileEntry(string Id, string Kind, string Name, string Locator, string IconFile, string Sha256, string? TargetPath = null, string? AppUserModelId = null);
