namespace IconChanger2026;

/// <summary>
/// The app's name for the builder's ICO conversion; one implementation, in ImageConverter.
/// </summary>
internal static class IcoConverter
{
    public static void CreateIcon(string source, string destination) => PackageBuilder.ImageConverter.ToIco(source, destination);
}
