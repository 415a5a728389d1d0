/*
 * Matches dock entries to app icons and finds display names for them. Identity reduces a path,
 * shortcut, package-style id or file name to a key, resolved through TargetCatalog under the "app"
 * prefix with hyphens removed. Matches compares the key from a .png icon's name with the keys of
 * the given identities. DisplayName prefers an installed-app name and falls back to the catalog
 * only for Office targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IconChanger2026.PackageBuilder;

internal static class DockAppNameMatcher
{
    /// <summary>
    /// Maps both executable names and plain names of Office apps to one id.
    /// </summary>
    private static readonly Dictionary<string, string> OfficeIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["excel"] = "excel",
        ["winword"] = "word",
        ["word"] = "word",
        ["onenote"] = "onenote",
        ["msaccess"] = "access",
        ["access"] = "access",
        ["outlook"] = "outlook",
        ["powerpnt"] = "powerpoint",
        ["powerpoint"] = "powerpoint",
        ["mspub"] = "publisher",
        ["publisher"] = "publisher",
        ["visio"] = "visio",
        ["winproj"] = "project",
        ["project"] = "project"
    };

    /// <summary>
    /// Keys too vague to name an app; checked case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "app", "application", "exe", "lnk", "ico", "png",
        "windows", "microsoft", "office", "start11", "flickdock",
        "quickstart-dock"
    };

    public static string DisplayName(string target)
    {
        // An installed name is rejected when it normalizes to a generic word, such as "Microsoft".
        var installed = InstalledAppNames.Find(target);
        if (!string.IsNullOrWhiteSpace(installed)
            && !Generic.Contains(NamingRules.Normalize(installed)))
            return installed;
        // Only Office targets fall through to the catalog; anything else without a usable
        // installed name gives null.
        if (!target.StartsWith("Microsoft.Office.", StringComparison.OrdinalIgnoreCase))
            return null;
        var identity = Identity(target);
        return identity.Length == 0 ? null : TargetCatalog.ResolvePrefixed("app", identity)?.NameEn;
    }

    public static bool Matches(string iconPath, params string[] identities)
    {
        // Only .png icons can match; other extensions return false.
        if (!Path.GetExtension(iconPath).Equals(".png", StringComparison.OrdinalIgnoreCase))
            return false;
        string candidate;
        // Prefixed icon names match only under the "app" prefix.
        if (NamingRules.TryParseShortPrefix(iconPath, out var prefix, out var target))
        {
            if (prefix != "app") return false;
            candidate = Identity(target);
        }
        else if (NamingRules.TryParseCanonical(iconPath, out prefix, out target, out _))
        {
            if (prefix != "app") return false;
            candidate = Identity(target);
        }
        else
        {
            // A name with no known naming pattern is treated as the target itself.
            candidate = Identity(Path.GetFileNameWithoutExtension(iconPath));
        }
        // An empty key on either side never matches, so generic or unknown names match nothing.
        return candidate.Length > 0
               && identities.Select(Identity).Any(x =>
                   x.Length > 0 && x.Equals(candidate, StringComparison.OrdinalIgnoreCase));
    }

    private static string Identity(string value)
    {
        var text = Environment.ExpandEnvironmentVariables(value ?? "")
            .Trim().Trim('"').TrimEnd('\\');
        if (text.Length == 0) return "";
        var bang = text.IndexOf('!');
        // Keeps the text before "!" and then before the first "_": "Foo.Bar_abc!App" becomes
        // "Foo.Bar".
        if (bang >= 0) text = text[..bang].Split('_')[0];
        // A target that is itself an image path has no identity.
        if (NamingRules.ImageExtensions.Contains(Path.GetExtension(text))) return "";
        text = Path.GetFileName(text);
        if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || text.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            text = text[..^4];
        // "Notepad++" becomes "Notepad-plus-plus" before normalizing.
        var key = NamingRules.Normalize(text.Replace("++", "-plus-plus", StringComparison.Ordinal));
        foreach (var p in new[] { "flickdock-", "quickstart-dock-" })
            if (key.StartsWith(p, StringComparison.OrdinalIgnoreCase)) key = key[p.Length..];
        const string officePrefix = "microsoft-office-";
        // Office ids are settled only through OfficeIds, so "winword" and "word" both become
        // "word"; an unknown Office app gives "" rather than falling through to the catalog. The
        // app is the first part after the prefix: "Microsoft.Office.WINWORD.EXE.15" is Word.
        if (key.StartsWith(officePrefix, StringComparison.OrdinalIgnoreCase))
            return OfficeIds.GetValueOrDefault(key[officePrefix.Length..].Split('-')[0], "");
        if (key.Length < 2 || Generic.Contains(key)) return "";
        // "microsoft-windows-x" is looked up as "windows-x".
        if (key.StartsWith("microsoft-windows-", StringComparison.OrdinalIgnoreCase))
            key = key["microsoft-".Length..];
        // Unresolved keys give "".
        return TargetCatalog.ResolvePrefixed("app", key)?.Target.Replace("-", "", StringComparison.Ordinal) ?? "";
    }
}
