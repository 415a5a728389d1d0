/*
 * Sends each command to a separate core host executable next to the running app and turns its JSON
 * reply into results for the UI. Each public method builds a CoreRequest and passes it to Send. It
 * then clones the Result element, deserializes it into one of the classes below, or reads it as a
 * string. Send writes the request to the host's standard input and reads the reply from standard
 * output. With elevate, SendElevated passes request and reply through temporary files instead, and
 * a reply whose Success is false becomes an InvalidOperationException.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace IconChanger2026.WinUI;

internal static class CoreClient
{
    public static JsonElement NativeIconPackagerSources()
    {
        using var response = Send(new CoreRequest("native-iconpackager-sources"));
        // Clone is needed because the element would otherwise point into the document that the
        // using statement disposes on return.
        return response.RootElement.GetProperty("Result").Clone();
    }

    public static JsonElement NativeIconPackagerSnapshot(string source, string path, bool english)
    {
        using var response = Send(new CoreRequest("native-iconpackager-snapshot",
            source, English: english, IconPath: path));
        return response.RootElement.GetProperty("Result").Clone();
    }

    public static JsonElement NativeIconPackagerExport(string path, string name, string description, string rowsJson)
    {
        using var response = Send(new CoreRequest("native-iconpackager-export",
            Name: name, Description: description, IconPath: path, RowsJson: rowsJson));
        return response.RootElement.GetProperty("Result").Clone();
    }

    public static IReadOnlyList<WinUiTargetRow> Load(string group, string root, bool recursive, bool english)
    {
        using var response = Send(new CoreRequest("list", group, root, recursive, english));
        // Uses default serializer options, so JSON property names must match WinUiTargetRow's
        // names exactly; a literal null Result yields an empty list.
        return JsonSerializer.Deserialize<List<WinUiTargetRow>>(
            response.RootElement.GetProperty("Result").GetRawText()) ?? [];
    }

    public static void Apply(
        WinUiTargetRow row,
        string root,
        bool recursive,
        bool english,
        string iconPath,
        bool builderMode,
        bool elevate = false)
    {
        // Only Group and Id are taken from the row, and the reply is disposed at once because only
        // its Success check matters.
        Send(new CoreRequest("apply", row.Group, root, recursive, english,
            row.Id, iconPath, BuilderMode: builderMode), elevate).Dispose();
    }

    public static void Reset(
        WinUiTargetRow row,
        string root,
        bool recursive,
        bool english,
        bool builderMode,
        bool elevate = false)
    {
        Send(new CoreRequest("reset", row.Group, root, recursive, english, row.Id,
            BuilderMode: builderMode), elevate).Dispose();
    }

    public static string ApplyWallpaper(string path)
    {
        return ResultString(new CoreRequest("wallpaper", IconPath: path));
    }

    public static string ApplyCursor(string path)
    {
        return ResultString(new CoreRequest("cursor", IconPath: path));
    }

    public static string ExportPackage(string path, string name, string description, bool builderMode)
    {
        return ResultString(new CoreRequest("export-package", Name: name,
            Description: description, IconPath: path, BuilderMode: builderMode));
    }

    public static WinUiPackageInfo InspectPackage(string path, string root, bool english)
    {
        using var response = Send(new CoreRequest("inspect-package", Root: root,
            English: english, IconPath: path));
        return JsonSerializer.Deserialize<WinUiPackageInfo>(
            response.RootElement.GetProperty("Result").GetRawText()) ?? new WinUiPackageInfo();
    }

    public static WinUiPackageInfo OpenDraft(string path, bool english)
    {
        using var response = Send(new CoreRequest("open-draft", English: english, IconPath: path));
        return JsonSerializer.Deserialize<WinUiPackageInfo>(
            response.RootElement.GetProperty("Result").GetRawText()) ?? new WinUiPackageInfo();
    }

    public static WinUiApplyResult ApplyPackage(string path, string root, bool english, bool builderMode)
    {
        using var response = Send(new CoreRequest("apply-package", Root: root,
            English: english, IconPath: path, BuilderMode: builderMode));
        return JsonSerializer.Deserialize<WinUiApplyResult>(
            response.RootElement.GetProperty("Result").GetRawText()) ?? new WinUiApplyResult();
    }

    public static IReadOnlyList<WinUiSuggestion> Suggest(
        string group, string root, bool recursive, string iconFolder, bool english)
    {
        using var response = Send(new CoreRequest("suggest", group, root,
            recursive, english, IconPath: iconFolder));
        return JsonSerializer.Deserialize<List<WinUiSuggestion>>(
            response.RootElement.GetProperty("Result").GetRawText()) ?? [];
    }

    public static void ClearBuilder()
    {
        Send(new CoreRequest("clear-builder")).Dispose();
    }

    public static int TemporaryIconCount(string root, bool english)
    {
        // ResultString turns a null Result into "", which makes int.Parse throw a FormatException;
        // a Result of "3" gives 3.
        return int.Parse(ResultString(new CoreRequest("temporary-icon-count", Root: root, English: english)));
    }

    public static WinUiApplyResult RepairTemporaryIcons(string root, bool english)
    {
        using var response = Send(new CoreRequest("repair-temporary-icons", Root: root, English: english));
        return JsonSerializer.Deserialize<WinUiApplyResult>(
            response.RootElement.GetProperty("Result").GetRawText()) ?? new WinUiApplyResult();
    }

    public static void SetFolderSymbolView(bool enabled)
    {
        // The enabled flag travels in the BuilderMode field, as the request has no separate field
        // for it.
        Send(new CoreRequest("folder-symbol-view", BuilderMode: enabled)).Dispose();
    }

    public static string TaskbarLauncherFolder()
    {
        return ResultString(new CoreRequest("taskbar-launchers"));
    }

    public static WinUiResetResult ResetAll(string root, bool builderMode)
    {
        using var response = Send(new CoreRequest("reset-all", Root: root, BuilderMode: builderMode));
        return JsonSerializer.Deserialize<WinUiResetResult>(
            response.RootElement.GetProperty("Result").GetRawText()) ?? new WinUiResetResult();
    }

    private static string ResultString(CoreRequest request)
    {
        using var response = Send(request);
        // GetString throws if Result is a number or object rather than a JSON string or null.
        return response.RootElement.GetProperty("Result").GetString() ?? "";
    }

    /// <summary>
    /// The caller owns the returned document and must dispose it; the public methods do so with
    /// using or Dispose.
    /// </summary>
    private static JsonDocument Send(CoreRequest request, bool elevate = false)
    {
        // Uses the folder of the current executable, falling back to AppContext.BaseDirectory when
        // ProcessPath gives no folder.
        var host = Path.Combine(
            Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory,
            "IconChanger2026.CoreHost.exe");
        if (!File.Exists(host)) throw new FileNotFoundException("IconChanger core host is missing.", host);

        if (elevate) return SendElevated(host, request);

        var start = new ProcessStartInfo(host)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // DarthMode is forwarded as an extra host argument here and in SendElevated.
        if (DarthMode.IsEnabled) start.ArgumentList.Add("-darthmode");
        using var process = Process.Start(start) ?? throw new InvalidOperationException("Core host could not be started.");
        process.StandardInput.Write(JsonSerializer.Serialize(request));
        // Closing standard input marks the end of the request, so the host can read it to the end
        // before replying.
        process.StandardInput.Close();
        // Stderr is read in the background while stdout is read, so a host that fills the stderr
        // pipe first cannot block both processes.
        var errorRead = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        var error = errorRead.GetAwaiter().GetResult();
        process.WaitForExit();

        // Empty output is reported with the host's stderr text when there is any, otherwise with a
        // fixed message.
        if (string.IsNullOrWhiteSpace(output))
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? "Core host returned no data."
                : error);

        var document = JsonDocument.Parse(output);
        // GetProperty throws KeyNotFoundException if the reply has no Success field at all.
        if (!document.RootElement.GetProperty("Success").GetBoolean())
        {
            var message = document.RootElement.TryGetProperty("Error", out var value)
                ? value.GetString()
                : null;
            // Disposed here because no caller will receive the document once the exception is
            // thrown.
            document.Dispose();
            throw new InvalidOperationException(message ?? "Unknown error");
        }
        return document;
    }

    private static JsonDocument SendElevated(string host, CoreRequest request)
    {
        // A fresh GUID folder ("N" format: 32 hex digits, no hyphens) for each call keeps
        // concurrent elevated requests from sharing files.
        var directory = Path.Combine(
            Path.GetTempPath(),
            "IconChanger2026",
            "Elevated-" + Guid.NewGuid().ToString("N"));
        var requestPath = Path.Combine(directory, "request.json");
        var responsePath = Path.Combine(directory, "response.json");
        Directory.CreateDirectory(directory);

        try
        {
            File.WriteAllText(requestPath, JsonSerializer.Serialize(request));
            // The runas verb needs shell execution, which cannot redirect pipes, so request and
            // reply go through files.
            var start = new ProcessStartInfo(host)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "--request-file " + Quote(requestPath) + " " + Quote(responsePath) +
                            (DarthMode.IsEnabled ? " -darthmode" : "")
            };

            try
            {
                using var process = Process.Start(start)
                    ?? throw new InvalidOperationException("Elevated core host could not be started.");
                // Blocks until the elevated host exits, so its response file is complete before it
                // is read.
                process.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception error)
                when (error.NativeErrorCode == 1223)
            {
                throw new InvalidOperationException(
                    "Die Administratorfreigabe wurde abgebrochen. / Administrator authorization was cancelled.",
                    error);
            }

            if (!File.Exists(responsePath))
                throw new InvalidOperationException("The elevated core host returned no data.");

            // The file is read into a string first, so the document does not depend on the file
            // the finally block deletes.
            var document = JsonDocument.Parse(File.ReadAllText(responsePath));
            if (!document.RootElement.GetProperty("Success").GetBoolean())
            {
                var message = document.RootElement.TryGetProperty("Error", out var value)
                    ? value.GetString()
                    : null;
                document.Dispose();
                throw new InvalidOperationException(message ?? "Unknown error");
            }
            return document;
        }
        finally
        {
            // Runs on success and failure alike; a deletion error is swallowed so it cannot
            // replace the real result or exception.
            try { Directory.Delete(directory, true); } catch { }
        }
    }

    private static string Quote(string value)
    {
        // Wraps the value in double quotes and escapes inner quotes with a backslash: C:\a"b
        // becomes "C:\a\"b".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}

/// <summary>
/// Serialized as the request body. Callers fill the leading parameters by position and the rest by
/// name, leaving unused fields at their defaults.
/// </summary>
internal sealed record CoreRequest(
    string Command,
    string Group = "",
    string? Root = null,
    bool Recursive = false,
    bool English = false,
    string? Id = null,
    string? IconPath = null,
    string? Name = null,
    string? Description = null,
    bool BuilderMode = false,
    string? RowsJson = null);

/// <summary>
/// Shape of each list element; string properties default to "" so fields missing from the JSON stay
/// empty rather than null.
/// </summary>
public sealed class WinUiTargetRow
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public string? CurrentIconPath { get; set; }
    public bool IsCustomized { get; set; }
    public string Detail { get; set; } = "";
    public bool AcceptsPng { get; set; }
    public string DropHint { get; set; } = "";
    public bool IsBuilderAssigned { get; set; }
    public bool RequiresAdministrator { get; set; }
    public string? TargetPath { get; set; }
    public string? AppUserModelId { get; set; }
    public string? PreviewPath { get; set; }
}

public sealed class WinUiPackageInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int Assignments { get; set; }
    public int Applicable { get; set; }
}

/// <summary>
/// Counts from apply-package and repair-temporary-icons; a null Result gives an instance with both
/// at 0.
/// </summary>
public sealed class WinUiApplyResult
{
    public int Applied { get; set; }
    public int Failed { get; set; }
}

public sealed class WinUiResetResult
{
    public int Restored { get; set; }
    public int Failed { get; set; }
}
