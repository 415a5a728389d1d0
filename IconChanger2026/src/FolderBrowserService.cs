namespace IconChanger2026;

/// <summary>
/// The folders tab: the direct subfolders of a starting point, sorted by name. Hidden folders are
/// always left out, even when listed; System folders stay only when their TargetId is listed.
/// </summary>
internal static class FolderBrowserService
{
    public static string TargetId(string path) => "folder:" + Path.GetFullPath(path);

    public static IEnumerable<string> EnumerateVisibleChildren(string root, IReadOnlySet<string>? targetIds = null) =>
        Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly)
            .Where(path => IsVisible(path, targetIds))
            .OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase);

    static bool IsVisible(string path, IReadOnlySet<string>? targetIds)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            return (attributes & FileAttributes.Hidden) == 0
                && ((attributes & FileAttributes.System) == 0 || targetIds?.Contains(TargetId(path)) == true);
        }
        // A folder whose attributes cannot be read is left out.
        catch { return false; }
    }
}
