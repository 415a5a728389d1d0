using System.Windows.Media;

namespace IconChanger2026.Previewing;

/// <summary>Display row for the current system icon state.</summary>
internal sealed record CurrentIconPreviewItem(
    string Id,
    string Kind,
    string Name,
    ImageSource Icon,
    bool IsAssigned);
