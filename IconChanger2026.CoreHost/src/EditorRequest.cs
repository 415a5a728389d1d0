using IconChanger2026.PackageBuilder;

/// <summary>
/// The package editor's request (PackageEditorClient.Request), in its PascalCase names; its rows
/// and package bind to the builder's own row and package model.
/// </summary>
internal sealed record EditorRequest(
    string Command,
    string? Path = null,
    bool Recursive = false,
    bool English = false,
    string? Name = null,
    string? Description = null,
    List<BuilderWinUiRow>? Rows = null,
    string? Category = null,
    BuilderWinUiPackage? Package = null,
    string? OutputPath = null);
