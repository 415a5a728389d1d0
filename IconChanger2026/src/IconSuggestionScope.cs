namespace IconChanger2026;

/// <summary>The targets of one tab that "Suggest icons" may fill; the slots of other tabs stay empty.</summary>
internal sealed record IconSuggestionScope(
    string Category,
    IEnumerable<ShortcutItem> Shortcuts,
    IEnumerable<(string Category, string Search, IEnumerable<IconTarget> Targets)> Groups,
    IEnumerable<NexusDockItem> NexusTargets,
    IEnumerable<Start11Item> Start11Targets)
{
    public int TargetCount => Shortcuts.Count() + Groups.Sum(x => x.Targets.Count()) + NexusTargets.Count() + Start11Targets.Count();
}
