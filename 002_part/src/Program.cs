using System.Text.Json.Serialization;

/// <summary>
/// Only Command is required; a request JSON missing the other names binds to these defaults, so
/// Group arrives as an empty string rather than null.
/// </summary>
internal sealed record HostRequest(
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("group")] string Group = "",
    [property: JsonPropertyName("root")] string? Root = null,
    [property: JsonPropertyName("recursive")] bool Recursive = false,
    [property: JsonPropertyName("english")] bool English = false,
    [property: JsonPropertyName("id")] string? Id = null,
    [property: JsonPropertyName("iconPath")] string? IconPath = null,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("description")] string? Description = null,
    [property: JsonPropertyName("builderMode")] bool BuilderMode = false,
    [property: JsonPropertyName("rowsJson")] string? RowsJson = null);

/// <summary>
/// Result is typed object?, so System.Text.Json serializes it by its runtime type; any row list or
/// other payload placed here goes out with its own property names, and Error is written even when
/// null unless serializer options drop nulls.
/// </summary>
internal sealed record HostResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("result")] object? Result);

/// <summary>
/// Positional record: the front end must send and expect exactly these camelCase names, since each
/// JsonPropertyName fixes the wire key independent of naming policy.
/// </summary>
internal sealed record HostRow(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("group")] string Group,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("detail")] string Detail,
    [property: JsonPropertyName("currentIconPath")] string? CurrentIconPath,
    [property: JsonPropertyName("isCustomized")] bool IsCustomized,
    [property: JsonPropertyName("acceptsPng")] bool AcceptsPng,
    [property: JsonPropertyName("isBuilderAssigned")] bool IsBuilderAssigned,
    [property: JsonPropertyName("requiresAdministrator")] bool RequiresAdministrator,
    [property: JsonPropertyName("dropHint")] string DropHint,
    [property: JsonPropertyName("targetPath")] string? TargetPath,
    [property: JsonPropertyName("appUserModelId")] string? AppUserModelId,
    [property: JsonPropertyName("previewPath")] string? PreviewPath);

/// <summary>
/// The core host: one JSON request in, one JSON response out. The WinUI front end starts it for
/// every action.
/// </summary>
internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var response = Handle(Console.In.ReadToEnd());
        Console.Out.Write(System.Text.Json.JsonSerializer.Serialize(response));
        return response.Success ? 0 : 1;
    }

    internal static HostResponse Handle(string json)
    {
        try
        {
            var request = System.Text.Json.JsonSerializer.Deserialize<HostRequest>(json) ?? throw new System.IO.InvalidDataException("Empty request.");
            throw new NotSupportedException("Unknown command: " + request.Command);
        }
        catch (Exception ex) { return new HostResponse(false, ex.Message, null); }
    }
}
