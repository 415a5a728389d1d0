namespace IconChanger2026;

/// <summary>Which of the item's target fields is set.</summary>
public enum IconSuggestionKind
{
    Shortcut,
    WindowsTarget,
    Nexus,
    Start11
}
