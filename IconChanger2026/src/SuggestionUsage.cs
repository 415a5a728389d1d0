namespace IconChanger2026;

/// <summary>
/// The target id together with a source file and that file's SHA-256.
/// </summary>
internal sealed record SuggestionUsage(string TargetId, string SourcePath, string Sha256);
