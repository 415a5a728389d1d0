/*
 * Runs each editor operation in its own CoreHost helper process. A Request record is serialized to
 * JSON and written to the helper's standard input, and the single JSON reply on standard output is
 * parsed. Every public method goes through Send, which throws with the reply's Error text when
 * Success is false, or with the standard error text when output is blank. Callers then read the
 * reply's Result as a string, a cloned element or a deserialized DTO. No state is kept between
 * calls.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
namespace IconChanger2026.WinUI;

internal static class PackageEditorClient
{
 public static EditorCursorDto ReadCursor(string inf)
 {
  using var document = Send(new Request("read-cursor", inf, false, false));
  return JsonSerializer.Deserialize<EditorCursorDto>(document.RootElement.GetProperty("Result").GetRawText())!;
 }
 public static List<string> SavePreview(string package, string output, bool english)
 {
  using var document=Send(new Request("preview-package",package,false,english,OutputPath:output));
  return JsonSerializer.Deserialize<List<string>>(document.RootElement.GetProperty("Result").GetRawText())??[];
 }
 /// <summary>
 /// A null package is replaced by a new one. Otherwise name, description and rows are written onto
 /// the caller's own object, so the caller sees these changes. The rows are then sent both on their
 /// own and inside the package.
 /// </summary>
 public static string Stage(string name,string description,List<BuilderRowDto> rows,bool english,BuilderPackageDto package)
 {
  package=package??new(); package.Name=name;package.Description=description;package.Rows=rows;
  using var document=Send(new Request("stage",null!,false,english,name,description,rows,null,package));
  return document.RootElement.GetProperty("Result").GetString()!;
 }

 public static BuilderPackageDto ImportIconPackager(string path, bool english)
 {
  using var document = Send(new Request("import-iconpackager", path, false, english));
  return JsonSerializer.Deserialize<BuilderPackageDto>(document.RootElement.GetProperty("Result").GetRawText()) ?? new();
 }

 public static JsonElement ExportIconPackager(string path, string name, string description, IEnumerable<BuilderRowDto> rows, bool english)
 {
  using var document = Send(new Request("export-iconpackager", path, false, english, name, description, rows.ToList()));
  // Clone is required because the document is disposed on return, and an element still tied to it
  // would throw once used.
  return document.RootElement.GetProperty("Result").Clone();
 }

 public static string Preview(string path)
 {
  using var document = Send(new Request("preview", path, false, false));
  return document.RootElement.GetProperty("Result").GetString() ?? "";
 }

 public static List<BuilderRowDto> Search(string path, bool recursive, bool english, string category)
  => Rows(new Request("search", path, recursive, english, Category: category));

 public static BuilderPackageDto Import(string path, bool english)
 {
  using var document = Send(new Request("import", path, false, english));
  return JsonSerializer.Deserialize<BuilderPackageDto>(document.RootElement.GetProperty("Result").GetRawText()) ?? new();
 }

 public static string Export(string path, string name, string description, IEnumerable<BuilderRowDto> rows, bool english, BuilderPackageDto? package=null)
 {
  // A given package has its Name, Description and Rows overwritten in place. rows is enumerated
  // twice, here and for the request.
  if(package!=null){package.Name=name;package.Description=description;package.Rows=rows.ToList();}
  using var document = Send(new Request("export", path, false, english, name, description, rows.ToList(), Package:package));
  // When Result is JSON null, the requested path is returned instead.
  return document.RootElement.GetProperty("Result").GetString() ?? path;
 }

 private static List<BuilderRowDto> Rows(Request request)
 {
  using var document = Send(request);
  return JsonSerializer.Deserialize<List<BuilderRowDto>>(document.RootElement.GetProperty("Result").GetRawText()) ?? [];
 }

 private static JsonDocument Send(Request request)
 {
  // The helper is looked for beside the running executable. When ProcessPath is null, its
  // directory is null and AppContext.BaseDirectory is used.
  var startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? AppContext.BaseDirectory, "IconChanger2026.CoreHost.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
  startInfo.ArgumentList.Add("--package-editor");
  if (DarthMode.IsEnabled) startInfo.ArgumentList.Add("-darthmode");
  using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Package editor could not be started.");
  process.StandardInput.Write(JsonSerializer.Serialize(request));
  process.StandardInput.Close();
  // Standard error is read in the background while output is read to the end, then the process is
  // awaited, so a helper that writes much to standard error cannot block.
  var errorRead = process.StandardError.ReadToEndAsync();
  var output = process.StandardOutput.ReadToEnd();
  var error = errorRead.GetAwaiter().GetResult();
  process.WaitForExit();
  if (string.IsNullOrWhiteSpace(output)) throw new InvalidOperationException(error);
  var document = JsonDocument.Parse(output);
  // The document is disposed before throwing, since no caller will receive it.
  if (!document.RootElement.GetProperty("Success").GetBoolean()) { var message = document.RootElement.GetProperty("Error").GetString() ?? "Unknown error"; document.Dispose(); throw new InvalidOperationException(message); }
  return document;
 }
 private sealed record Request(string Command, string Path, bool Recursive, bool English, string? Name = null, string? Description = null, List<BuilderRowDto>? Rows = null, string? Category = null, BuilderPackageDto? Package = null,string? OutputPath=null);
}
