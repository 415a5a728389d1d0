/*
 * Parses and normalizes the builder's icon file names. Tokens builds on Normalize, and
 * TryParseShortPrefix matches the normalized stem against the four prefixes. TryParseCanonical
 * splits the raw stem on "--" instead.
 */
using System.Diagnostics.CodeAnalysis;

namespace IconChanger2026.PackageBuilder;

/// <summary>
/// File-name rules of the builder: short prefixes ("sys-thispc", "app.word", "file,,docx") and
/// canonical names ("ic26--category--target--variant").
/// </summary>
internal static class NamingRules
{
    /// <summary>
    /// The comparer ignores case, so ".PNG" counts as well.
    /// </summary>
    public static IReadOnlySet<string> ImageExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".ico", ".png", ".jpg", ".jpeg", ".bmp" };

    static readonly string[] ShortPrefixes = ["sys", "fldr", "file", "app"];

    /// <summary>
    /// Lower case, and every run of characters other than letters and digits becomes one "-":
    /// "File,,DOCX" gives "file-docx", "Microsoft.Office.WINWORD" gives "microsoft-office-winword".
    /// </summary>
    public static string Normalize(string value)
    {
        var result = new System.Text.StringBuilder(value.Length);
        foreach (char c in value.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) result.Append(c);
            else if (result.Length > 0 && result[^1] != '-') result.Append('-');
        return result.ToString().Trim('-');
    }

    public static HashSet<string> Tokens(string value) => Normalize(value).Split('-', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);

    public static bool TryParseShortPrefix(string path, out string prefix, out string name)
    {
        string stem = Normalize(Path.GetFileNameWithoutExtension(path));
        // The stem is normalized first, so "Sys_ThisPC.ico" gives prefix "sys" and name "thispc".
        // "sys.ico" has no hyphen after the prefix, so it finds no prefix.
        prefix = ShortPrefixes.FirstOrDefault(x => stem.StartsWith(x + "-", StringComparison.Ordinal)) ?? "";
        name = prefix.Length == 0 ? "" : stem[(prefix.Length + 1)..];
        return name.Length > 0;
    }

    public static bool TryParseCanonical(string path, [NotNullWhen(true)] out string? category, [NotNullWhen(true)] out string? target, [NotNullWhen(true)] out string? variant)
    {
        // Single hyphens stay inside the parts: "ic26--system--this-pc--base" gives target
        // "this-pc".
        string[] parts = Path.GetFileNameWithoutExtension(path).Split("--");
        // A fifth part or a blank part fails the whole parse, and all three outs are then null.
        bool ok = parts.Length == 4 && parts[0].Equals("ic26", StringComparison.OrdinalIgnoreCase) && parts.Skip(1).All(x => x.Trim().Length > 0);
        category = ok ? parts[1].Trim().ToLowerInvariant() : null;
        // Target keeps its case, while category and variant are lower-cased.
        target = ok ? parts[2].Trim() : null;
        variant = ok ? parts[3].Trim().ToLowerInvariant() : null;
        return ok;
    }

    /// <summary>
    /// An unknown category is returned as given.
    /// </summary>
    public static string CategoryDisplay(string category, bool english) => category switch
    {
        "system" => "System",
        "drive" => english ? "Drive" : "Laufwerk",
        "folder" => english ? "Folder" : "Ordner",
        "app" or "shortcut" => "App",
        "taskbar" => english ? "Taskbar" : "Taskleiste",
        "filetype" => english ? "File type" : "Dateityp",
        "nexus" => "Nexus",
        "start11" => "Start11",
        "quickstartdock" => "QuickStart Dock",
        "flickdock" => "FlickDock",
        "iconpackager" => "IconPackager",
        _ => category
    };
}
