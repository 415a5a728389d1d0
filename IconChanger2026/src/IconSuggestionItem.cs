using System.ComponentModel;

namespace IconChanger2026;

/// <summary>
/// One proposed icon file for one target. Exactly one of Shortcut, Target, NexusTarget and
/// Start11Target is set; TargetKey is the key the suggestion usage is recorded under.
/// </summary>
public sealed class IconSuggestionItem : INotifyPropertyChanged
{
    private bool _selected;
    public required IconSuggestionKind Kind { get; init; }
    public required string Group { get; init; }
    public required string TargetName { get; init; }
    public required string IconPath { get; init; }
    public string Confidence { get; init; } = "";
    public string Reason { get; init; } = "";
    public int Score { get; init; }
    public int Rank { get; init; }
    public required string TargetKey { get; init; }
    public string SourceHash { get; init; } = "";
    public IconTarget? Target { get; init; }
    public ShortcutItem? Shortcut { get; init; }
    public NexusDockItem? NexusTarget { get; init; }
    public Start11Item? Start11Target { get; init; }
    public string FileName => Path.GetFileName(IconPath);
    public bool IsSelected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
