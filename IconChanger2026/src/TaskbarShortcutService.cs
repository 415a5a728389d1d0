/*
 * Locates the pinned taskbar shortcut for an application by scoring every .lnk in the pinned
 * folder. Find runs Score on each shortcut, and Score reads the shortcut's target through the
 * WScript.Shell COM object and its AppUserModelID through Shell.Application, both created by late
 * binding. The highest score wins only if it reaches the threshold and is not tied. COM objects
 * created along the way are released in finally blocks, and failures inside either lookup become
 * null instead of exceptions.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace IconChanger2026;

/// <summary>
/// Finds the pinned taskbar shortcut for a selected Windows application.
/// The result is recalculated on each access.
/// </summary>
internal static class TaskbarShortcutService
{
    public static string FolderPath
    {
        get
        {
            // When the environment variable is set, its value replaces the per-user pinned folder
            // outright; Find then checks that the folder exists.
            string? testRoot = Environment.GetEnvironmentVariable("ICONCHANGER_TASKBAR_TEST_ROOT");
            return testRoot ?? Path.Combine(
                    [
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar"
                    ]);
        }
    }

    public static string? GetTargetPath(string shortcutPath)
    {
        return GetWshProperty(shortcutPath, "TargetPath");
    }

    private static string? GetWshProperty(string shortcutPath, string property)
    {
        // Non-.lnk paths are rejected before any COM object is created.
        if (!shortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return null;
        Type? shell = Type.GetTypeFromProgID("WScript.Shell");
        if (shell is null) return null;
        object? instance = null;
        object? shortcut = null;
        try
        {
            instance = Activator.CreateInstance(shell);
            shortcut = shell.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                null, instance, [shortcutPath]);
            // The property is read by name; a non-string or blank result gives null, and variables
            // inside a target are expanded so it can be compared with an expanded path.
            string? value = shortcut!.GetType().InvokeMember(property,
                System.Reflection.BindingFlags.GetProperty, null, shortcut, null) as string;
            return string.IsNullOrWhiteSpace(value) ? null : Environment.ExpandEnvironmentVariables(value);
        }
        catch
        {
            return null;
        }
        finally
        {
            // The shortcut is released before the shell object that created it; either may still
            // be null if creation failed.
            Release(shortcut);
            Release(instance);
        }
    }

    public static string? GetAppUserModelId(string shortcutPath)
    {
        if (!shortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return null;
        Type? shell = Type.GetTypeFromProgID("Shell.Application");
        if (shell is null) return null;
        object? application = null, folder = null, item = null;
        try
        {
            application = Activator.CreateInstance(shell);
            string? directory = Path.GetDirectoryName(shortcutPath);
            string fileName = Path.GetFileName(shortcutPath);
            // The shortcut is reached through its parent folder and ParseName because the extended
            // property is read from a folder item.
            folder = shell.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod,
                null, application, [directory]);
            if (folder is null) return null;
            item = folder.GetType().InvokeMember("ParseName", System.Reflection.BindingFlags.InvokeMethod,
                null, folder, [fileName]);
            if (item is null) return null;
            // ToString accepts a non-string result, and a blank ID is treated as missing.
            string? value = item.GetType().InvokeMember("ExtendedProperty",
                System.Reflection.BindingFlags.InvokeMethod, null, item,
                ["System.AppUserModel.ID"])?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
        finally
        {
            Release(item);
            Release(folder);
            Release(application);
        }
    }

    public static string? Find(string name, string targetPath, string appUserModelId)
    {
        if (!Directory.Exists(FolderPath)) return null;
        // Scores add up as follows: file name equal to name gives 40, a matching AppUserModelID
        // 100 and a matching target 80. A name-only match therefore just passes the filter, and
        // every shortcut costs up to two COM lookups.
        var candidates = Directory.EnumerateFiles(FolderPath, "*.lnk", SearchOption.TopDirectoryOnly)
            .Select(path => new
            {
                Path = path, Score = Score(path, name, targetPath, appUserModelId)
            })
            .Where(candidate => candidate.Score >= 40)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A tie at the top yields null: two shortcuts each scoring 40 from the name alone both
        // lose, whereas 120 (name plus target) against 40 returns the first; ThenBy only makes the
        // order deterministic.
        if (candidates.Count == 0 || candidates.Count > 1 && candidates[0].Score == candidates[1].Score)
            return null;
        return candidates[0].Path;
    }

    private static int Score(string path, string name, string targetPath, string appUserModelId)
    {
        // The name uses a current-culture comparison, while the ID and target are compared
        // ordinally as path-like values.
        int score = Path.GetFileNameWithoutExtension(path).Equals(name,
            StringComparison.CurrentCultureIgnoreCase) ? 40 : 0;
        if (!string.IsNullOrWhiteSpace(appUserModelId) &&
            string.Equals(GetAppUserModelId(path), appUserModelId, StringComparison.OrdinalIgnoreCase))
            score += 100;
        // A blank ID or target skips that COM lookup entirely, so a name-only search never opens
        // the shortcut.
        if (!string.IsNullOrWhiteSpace(targetPath) &&
            string.Equals(GetTargetPath(path), Environment.ExpandEnvironmentVariables(targetPath),
                StringComparison.OrdinalIgnoreCase))
            score += 80;
        return score;
    }

    private static void Release(object? value)
    {
        // FinalReleaseComObject drops all runtime references at once; null or non-COM values are
        // ignored.
        if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
    }
}
