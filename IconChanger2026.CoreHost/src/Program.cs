using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using IconChanger2026;
using IconChanger2026.PackageBuilder;
using IconChanger2026.Preview;

/// <summary>
/// Only Command is required; a request JSON missing the other names binds to these defaults, so
/// Group arrives as an empty string rather than null.
/// </summary>
internal sealed record HostRequest(
    [property: JsonPropertyName("Command")] string Command,
    [property: JsonPropertyName("Group")] string Group = "",
    [property: JsonPropertyName("Root")] string? Root = null,
    [property: JsonPropertyName("Recursive")] bool Recursive = false,
    [property: JsonPropertyName("English")] bool English = false,
    [property: JsonPropertyName("Id")] string? Id = null,
    [property: JsonPropertyName("IconPath")] string? IconPath = null,
    [property: JsonPropertyName("Name")] string? Name = null,
    [property: JsonPropertyName("Description")] string? Description = null,
    [property: JsonPropertyName("BuilderMode")] bool BuilderMode = false,
    [property: JsonPropertyName("RowsJson")] string? RowsJson = null);

/// <summary>
/// Result is typed object?, so System.Text.Json serializes it by its runtime type; any row list or
/// other payload placed here goes out with its own property names, and Error is written even when
/// null unless serializer options drop nulls.
/// </summary>
internal sealed record HostResponse(
    [property: JsonPropertyName("Success")] bool Success,
    [property: JsonPropertyName("Error")] string? Error,
    [property: JsonPropertyName("Result")] object? Result);

/// <summary>
/// Positional record: the front end must send and expect exactly these PascalCase names, since each
/// JsonPropertyName fixes the wire key independent of naming policy.
/// </summary>
internal sealed record HostRow(
    [property: JsonPropertyName("Id")] string Id,
    [property: JsonPropertyName("Group")] string Group,
    [property: JsonPropertyName("Name")] string Name,
    [property: JsonPropertyName("Detail")] string Detail,
    [property: JsonPropertyName("CurrentIconPath")] string? CurrentIconPath,
    [property: JsonPropertyName("IsCustomized")] bool IsCustomized,
    [property: JsonPropertyName("AcceptsPng")] bool AcceptsPng,
    [property: JsonPropertyName("IsBuilderAssigned")] bool IsBuilderAssigned,
    [property: JsonPropertyName("RequiresAdministrator")] bool RequiresAdministrator,
    [property: JsonPropertyName("DropHint")] string DropHint,
    [property: JsonPropertyName("TargetPath")] string? TargetPath,
    [property: JsonPropertyName("AppUserModelId")] string? AppUserModelId,
    [property: JsonPropertyName("PreviewPath")] string? PreviewPath);

/// <summary>
/// The core host: one JSON request in, one JSON response out. The WinUI front end starts it for
/// every action.
/// </summary>
internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        // The standard handles stay with the host: a child (reg.exe, the taskbar watcher) would
        // otherwise write into the JSON answer or hold the front end's pipe open, so its read never ends.
        if (OperatingSystem.IsWindows()) foreach (var std in new[] { -10, -11, -12 }) SetHandleInformation(GetStdHandle(std), 1, 0);
        // -darthmode may follow any form; DarthMode reads it from the command line itself.
        if (args.FirstOrDefault() == "--taskbar-watcher")
        {
            WinUiBridge.RunTaskbarWatcher();
            return 0;
        }
        // The elevated form (started with runas) cannot redirect streams, so request and response are files.
        if (args.Length >= 3 && args[0] == "--request-file")
        {
            var elevated = Handle(File.ReadAllText(args[1]));
            File.WriteAllText(args[2], JsonSerializer.Serialize(elevated));
            return elevated.Success ? 0 : 1;
        }
        var input = Console.In.ReadToEnd();
        var response = args.FirstOrDefault() == "--package-editor" ? HandleEditor(input) : Handle(input);
        Console.Out.Write(JsonSerializer.Serialize(response));
        return response.Success ? 0 : 1;
    }

    internal static HostResponse Handle(string json)
    {
        try
        {
            var request = JsonSerializer.Deserialize<HostRequest>(json) ?? throw new InvalidDataException("Empty request.");
            return new HostResponse(true, null, Dispatch(request));
        }
        catch (Exception ex) { return new HostResponse(false, ex.Message, null); }
    }

    /// <summary>The package editor's requests (--package-editor).</summary>
    internal static HostResponse HandleEditor(string json)
    {
        try
        {
            var request = JsonSerializer.Deserialize<EditorRequest>(json) ?? throw new InvalidDataException("Empty request.");
            return new HostResponse(true, null, DispatchEditor(request));
        }
        catch (Exception ex) { return new HostResponse(false, ex.Message, null); }
    }

    private static object? Dispatch(HostRequest r) => r.Command switch
    {
        "list" => Load(r).Select(ToHostRow).ToList(),
        "apply" => Run(() => { if (r.BuilderMode) WinUiBridge.Stage(Find(r), Need(r.IconPath)); else WinUiBridge.Apply(Find(r), Need(r.IconPath)); }),
        "reset" => Run(() => { if (r.BuilderMode) WinUiBridge.ResetStaged(Find(r)); else WinUiBridge.Reset(Find(r)); }),
        "suggest" => Guarded(r.Group, () => WinUiBridge.FindSuggestions(r.Group, r.Root ?? "", r.Recursive, Need(r.IconPath), r.English)),
        "wallpaper" => WinUiBridge.ApplyWallpaper(Need(r.IconPath)),
        "cursor" => WinUiBridge.ApplyCursorScheme(Need(r.IconPath)),
        "export-package" => WinUiBridge.ExportPackage(Need(r.IconPath), r.Name ?? "", r.Description ?? "", r.BuilderMode),
        "inspect-package" => WinUiBridge.InspectPackage(Need(r.IconPath), r.Root ?? "", r.English),
        "apply-package" => r.BuilderMode ? WinUiBridge.StagePackage(Need(r.IconPath), r.Root ?? "", r.English) : WinUiBridge.ApplyPackage(Need(r.IconPath), r.Root ?? "", r.English),
        "open-draft" => Info(PackageDraftStore.Open(Need(r.IconPath), r.English)),
        "clear-builder" => Run(WinUiBridge.ClearBuilder),
        // The client parses the count from a string.
        "temporary-icon-count" => WinUiBridge.TemporaryIconReferences(r.Root ?? "", r.English).Count.ToString(CultureInfo.InvariantCulture),
        "repair-temporary-icons" => WinUiBridge.RepairTemporaryIconReferences(r.Root ?? "", r.English),
        // BuilderMode carries the on/off flag for this command.
        "folder-symbol-view" => WinUiBridge.SetFolderSymbolView(r.BuilderMode),
        "taskbar-launchers" => WinUiBridge.GetTaskbarLauncherFolder(),
        "reset-all" => WinUiBridge.ResetAll(r.Root ?? "", r.BuilderMode),
        "native-iconpackager-sources" => Guarded("iconpackager", NativeIconPackagerBridge.Sources),
        // Group names the snapshot's source: package, current or builder.
        "native-iconpackager-snapshot" => Guarded("iconpackager", () => NativeIconPackagerBridge.Snapshot(r.Group, r.IconPath, r.English)),
        "native-iconpackager-export" => Guarded("iconpackager", () => BuilderWinUiBridge.ExportIconPackager(Need(r.IconPath), r.Name ?? "", r.Description ?? "",
            JsonSerializer.Deserialize<List<BuilderWinUiRow>>(Need(r.RowsJson)) ?? [])),
        _ => throw new NotSupportedException("Unknown command: " + r.Command)
    };

    private static object? DispatchEditor(EditorRequest r) => r.Command switch
    {
        "read-cursor" => WinUiBridge.ReadCursorForPackage(Need(r.Path)),
        "preview-package" => WinUiBridge.SavePackagePreview(Need(r.Path), Need(r.OutputPath), r.English),
        "stage" => Stage(r),
        "import-iconpackager" => Guarded("iconpackager", () => BuilderWinUiBridge.ImportIconPackager(Need(r.Path), r.English)),
        "export-iconpackager" => Guarded("iconpackager", () => BuilderWinUiBridge.ExportIconPackager(Need(r.Path), r.Name ?? "", r.Description ?? "", r.Rows ?? [])),
        "preview" => HighResolutionPreview.Resolve(r.Path),
        "search" => BuilderWinUiBridge.Search(Need(r.Path), r.Recursive, r.English, r.Category ?? "all"),
        "import" => BuilderWinUiBridge.Import(Need(r.Path), r.English),
        "export" => Export(r, Need(r.Path)),
        _ => throw new NotSupportedException("Unknown command: " + r.Command)
    };

    /// <summary>The rows of one list group, as WinUiBridge loads them; docks read Root as their explicit .ini.</summary>
    private static IReadOnlyList<WinUiTargetRow> Load(HostRequest r) => Guarded(r.Group, () => r.Group switch
    {
        "shortcuts" => WinUiBridge.LoadShortcuts(r.Root ?? "", r.Recursive, r.English),
        "folders" => WinUiBridge.LoadFolders(r.Root ?? "", r.English),
        "taskbar" => WinUiBridge.LoadTaskbar(r.English),
        "system" or "control" or "apps" or "filetypes" => WinUiBridge.LoadTargets(r.Group, r.English),
        "nexus" or "start11" or "iconpackager" => WinUiBridge.LoadSpecial(r.Group, r.English),
        "docks" or "quickstart" or "flickdock" => WinUiBridge.LoadSpecial(r.Group, r.English, r.Root),
        "packages" => WinUiBridge.LoadPackageDraft(r.English),
        _ => throw new NotSupportedException("Unknown group: " + r.Group)
    });

    /// <summary>There is no lookup by id: the row's list is loaded and matched.</summary>
    private static WinUiTargetRow Find(HostRequest r)
        => Load(r).FirstOrDefault(x => x.Id.Equals(r.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("Target not found: " + r.Id);

    /// <summary>The IconPackager functions are offered only with -darthmode.</summary>
    private static T Guarded<T>(string group, Func<T> call)
    {
        if (group == "iconpackager") DarthMode.Require();
        return call();
    }

    private static HostRow ToHostRow(WinUiTargetRow x) => new(x.Id, x.Group, x.Name, x.Detail, x.CurrentIconPath, x.IsCustomized, x.AcceptsPng,
        x.IsBuilderAssigned, x.RequiresAdministrator, x.DropHint, x.TargetPath, x.AppUserModelId, HighResolutionPreview.Resolve(x.CurrentIconPath));

    private static WinUiPackageInfo Info(BuilderWinUiPackage package) => new()
    {
        Name = package.Name, Description = package.Description,
        Assignments = package.Rows.Count, Applicable = package.Rows.Count(x => x.IsSelected)
    };

    /// <summary>
    /// The editor's draft becomes a package file in the data folder that stays, so it can be
    /// previewed or applied later (apply-package).
    /// </summary>
    private static string Stage(EditorRequest r)
    {
        var folder = Path.Combine(AppPaths.DataRoot, "Staged");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"Draft-{DateTime.Now:yyyyMMdd-HHmmss-fff}.icpackage.zip");
        return Export(r, path);
    }

    /// <summary>The package the request carries, or its name, description and rows.</summary>
    private static string Export(EditorRequest r, string path) => r.Package != null ? BuilderWinUiBridge.ExportPackage(path, r.Package)
        : BuilderWinUiBridge.Export(path, r.Name ?? "", r.Description ?? "", r.Rows ?? []);

    [DllImport("kernel32.dll")] private static extern nint GetStdHandle(int handle);
    [DllImport("kernel32.dll")] private static extern bool SetHandleInformation(nint handle, uint mask, uint flags);

    private static object? Run(Action action)
    {
        action();
        return null;
    }

    private static string Need(string? value, [CallerArgumentExpression(nameof(value))] string name = "")
        => string.IsNullOrWhiteSpace(value) ? throw new InvalidDataException("Missing " + name.Split('.').Last() + ".") : value;
}
