using System.Windows.Media.Imaging;

namespace IconChanger2026.Previewing;

/// <summary>
/// One rendered page image, with its number within the set of pages.
/// </summary>
internal sealed record PreviewPage(BitmapSource Image, int Number, int PageCount);
