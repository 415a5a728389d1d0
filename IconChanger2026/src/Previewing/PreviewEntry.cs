/*
 * One preview row with its group and bitmap; IsAssigned defaults to true.
 */
using System.Windows.Media.Imaging;

namespace IconChanger2026.Previewing;

internal sealed record PreviewEntry(
    string Id,
    string Kind,
    string Name,
    PreviewGroup Group,
    BitmapSource Icon,
    bool IsAssigned = true);
