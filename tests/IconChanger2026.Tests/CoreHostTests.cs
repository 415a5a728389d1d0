/*
 * Drives the core host's request handling end to end through JSON. Each test serialises an
 * anonymous object or raw text and passes it to Program.Handle or Program.HandleEditor, then
 * serialises and parses the answer again, so assertions see exactly the property names that go
 * over the wire. Every answer has the same envelope of Success, Error and Result, and the Result
 * helper fails the test with the host's error text whenever Success is false. Every test opens a
 * DataRoot first, so all stores write into the shared temporary folder, and the collection
 * attribute keeps these tests from running side by side with the other data-root tests.
 */
using System.IO.Compression;
using System.Text.Json;
using IconChanger2026.PackageBuilder;
using Xunit;

namespace IconChanger2026.Tests;

/// <summary>
/// The core host through its real handlers (Program.Handle and, for --package-editor,
/// HandleEditor): requests written in the names the front end's clients serialise, answers read
/// back from the wire text by the names CoreClient and PackageEditorClient read.
/// </summary>
[Collection(DataRoot.Name)]
public class CoreHostTests
{
    /// <summary>
    /// Serialised with default options, so property names keep their C# casing, such as Command,
    /// Group and IconPath, as the host expects.
    /// </summary>
    static JsonElement Send(object request, bool editor = false) => Send(JsonSerializer.Serialize(request), editor);

    /// <summary>
    /// The answer object is serialised and parsed again rather than inspected directly, so a
    /// renamed or dropped property fails here just as it would in the clients.
    /// </summary>
    static JsonElement Send(string json, bool editor = false)
        => JsonDocument.Parse(JsonSerializer.Serialize(editor ? Program.HandleEditor(json) : Program.Handle(json))).RootElement;

    static JsonElement Result(JsonElement response)
    {
        // The host's Error text becomes the assertion message, so a failing command shows its
        // reason in the test output.
        Assert.True(response.GetProperty("Success").GetBoolean(), response.GetProperty("Error").GetString());
        return response.GetProperty("Result");
    }

    /// <summary>
    /// Writes an ICO with a 256-px and a 32-px frame whose data starts with the PNG signature;
    /// different marker bytes give different files and so different hashes.
    /// </summary>
    static string Icon(string folder, string name, byte marker)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, ImageConverter.BuildIco([(256, [0x89, 0x50, 0x4E, 0x47, marker]), (32, [0x89, 0x50, 0x4E, 0x47, marker, 32])]));
        return path;
    }

    [Theory]
    [InlineData(false, """{"Command":"nope"}""", "Unknown command: nope")]
    [InlineData(true, """{"Command":"nope"}""", "Unknown command: nope")]
    [InlineData(false, """{"Command":"list","Group":"elsewhere"}""", "Unknown group: elsewhere")]
    // The IconPackager functions are offered only in -darthmode, which the test runner lacks.
    [InlineData(false, """{"Command":"list","Group":"iconpackager"}""", "This function requires -darthmode.")]
    [InlineData(true, """{"Command":"export-iconpackager","Path":"x.iptheme"}""", "This function requires -darthmode.")]
    [InlineData(false, """{"Command":"apply","Group":"packages","Id":"system:none","IconPath":"x.ico","BuilderMode":true}""", "Target not found: system:none")]
    [InlineData(false, """{"Command":"wallpaper"}""", "Missing IconPath.")]
    [InlineData(false, "{ not json", null)]
    public void Failures_AnswerSuccessFalseWithTheMessage(bool editor, string request, string? error)
    {
        // Even the plain error cases open a DataRoot, so commands such as a builder-mode apply
        // touch only the temporary stores.
        using var root = new DataRoot();
        var response = Send(request, editor);
        Assert.False(response.GetProperty("Success").GetBoolean());
        string? message = response.GetProperty("Error").GetString();
        Assert.False(string.IsNullOrEmpty(message));
        // The JSON reader's own message for a request that is not JSON.
        if (error != null) Assert.Equal(error, message);
        // A failed answer still carries Result, as an explicit JSON null rather than a missing
        // property, so GetProperty does not throw here.
        Assert.Equal(JsonValueKind.Null, response.GetProperty("Result").ValueKind);
    }

    [Fact]
    public void RequestFile_TheElevatedFormAnswersIntoTheResponseFile()
    {
        using var root = new DataRoot();
        // Both files sit in the data root and are removed with it.
        string request = Path.Combine(root.Path, "request.json"), response = Path.Combine(root.Path, "response.json");
        File.WriteAllText(request, """{"Command":"clear-builder"}""");
        // Main returns 0 after a successful command and 1 after a failed one, and it writes the
        // full answer envelope into the response file each time, replacing the earlier answer.
        Assert.Equal(0, Program.Main(["--request-file", request, response]));
        Assert.True(JsonDocument.Parse(File.ReadAllText(response)).RootElement.GetProperty("Success").GetBoolean());
        File.WriteAllText(request, """{"Command":"nope"}""");
        Assert.Equal(1, Program.Main(["--request-file", request, response]));
        Assert.Equal("Unknown command: nope", JsonDocument.Parse(File.ReadAllText(response)).RootElement.GetProperty("Error").GetString());
    }

    [Fact]
    public void BuilderMode_ListsStagesAndResetsARowFoundByItsId()
    {
        using var root = new DataRoot();
        // Parent of the created Docs folder is the Folders root, so listing that root yields
        // exactly one row, the Docs subfolder.
        string folders = Directory.CreateDirectory(Path.Combine(root.Path, "Folders", "Docs")).Parent!.FullName;
        string png = Path.Combine(root.Path, "docs.png");
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47, 1]);
        string ico = Icon(root.Path, "docs.ico", 2);
        // A folder row's id is "folder:" followed by its full path; the packages list later
        // reports the staged row under this same id.
        string id = "folder:" + Path.Combine(folders, "Docs");

        // English = true selects the English drop hint that is asserted below.
        var row = Assert.Single(Result(Send(new { Command = "list", Group = "folders", Root = folders, English = true })).EnumerateArray());
        Assert.Equal((id, "folders", "Docs", "Drop an ICO file here", false), (row.GetProperty("Id").GetString(), row.GetProperty("Group").GetString(),
            row.GetProperty("Name").GetString(), row.GetProperty("DropHint").GetString(), row.GetProperty("IsBuilderAssigned").GetBoolean()));
        // Rows go out as HostRow: the native target stays in the host.
        Assert.False(row.TryGetProperty("NativeTarget", out _));

        // Builder mode stages into the package draft; Windows is not touched.
        Result(Send(new { Command = "apply", Group = "folders", Root = folders, Id = id, IconPath = png, BuilderMode = true }));
        // After a builder-mode apply, the staged assignment is the only packages row, and its
        // current icon lies in ManagedIcons under the data root rather than at the source path.
        row = Assert.Single(Result(Send(new { Command = "list", Group = "packages" })).EnumerateArray());
        string? current = row.GetProperty("CurrentIconPath").GetString();
        Assert.Equal(Path.Combine(root.Path, "ManagedIcons"), Path.GetDirectoryName(current));
        Assert.True(row.GetProperty("IsBuilderAssigned").GetBoolean());
        // A PNG is its own preview.
        Assert.Equal(current, row.GetProperty("PreviewPath").GetString());

        // The id is sent upper-cased, yet the list still holds a single row, now pointing at an
        // .ico, so the staged row is found regardless of case and is replaced, not duplicated.
        Result(Send(new { Command = "apply", Group = "packages", Id = id.ToUpperInvariant(), IconPath = ico, BuilderMode = true }));
        row = Assert.Single(Result(Send(new { Command = "list", Group = "packages" })).EnumerateArray());
        Assert.EndsWith(".ico", row.GetProperty("CurrentIconPath").GetString());

        // A builder-mode reset removes the staged row again, which leaves the packages list empty.
        Result(Send(new { Command = "reset", Group = "packages", Id = id, BuilderMode = true }));
        Assert.Empty(Result(Send(new { Command = "list", Group = "packages" })).EnumerateArray());
    }

    [Fact]
    public void Editor_ExportsAndStagesPackagesReadsCursorsAndResolvesPreviews()
    {
        using var root = new DataRoot();
        string icon = Icon(root.Path, "this-pc.ico", 1);
        // Anonymous rows carry the names the editor client serialises: Id, IconPath and
        // IsSelected.
        var rows = new[] { new { Id = "system:this-pc", IconPath = icon, IsSelected = true } };

        // Without a Package the rows are exported; the answer is the package path.
        string path = Path.Combine(root.Path, "out", "rows.icpackage.zip");
        // The out folder does not exist beforehand, and the export still succeeds and writes the
        // zip there.
        Assert.Equal(path, Result(Send(new { Command = "export", Path = path, Name = "Rows", Description = "", Rows = rows }, editor: true)).GetString());
        using (var zip = ZipFile.OpenRead(path))
            Assert.Contains(zip.Entries, x => x.FullName == "profile.json");

        // Stage keeps the request's package in the data folder, to be applied later.
        string staged = Result(Send(new { Command = "stage", Name = "Draft", Description = "", Rows = rows, Package = new { Name = "Draft", Description = "", Rows = rows } }, editor: true)).GetString()!;
        // Stage answers with the path of the package it keeps, which lies in Staged under the data
        // root.
        Assert.Equal(Path.Combine(root.Path, "Staged"), Path.GetDirectoryName(staged));
        Assert.True(File.Exists(staged));

        // The scheme name is given through the %SCHEME_NAME% variable from [Strings], and
        // read-cursor must resolve it to report "Blue Glass". The scheme line lists arrow.cur and
        // help.cur, but only arrow.cur is written beside the INF, and Files is expected to hold
        // one entry.
        string inf = Path.Combine(Directory.CreateDirectory(Path.Combine(root.Path, "Cursors")).FullName, "scheme.inf");
        File.WriteAllText(inf, "[Strings]\nSCHEME_NAME = \"Blue Glass\"\n[Scheme]\nHKCU,\"Control Panel\\Cursors\\Schemes\",\"%SCHEME_NAME%\",,\"%10%\\Cursors\\Blue\\arrow.cur,%10%\\Cursors\\Blue\\help.cur\"\n");
        File.WriteAllBytes(Path.Combine(root.Path, "Cursors", "arrow.cur"), [0, 0, 2, 0]);
        var cursor = Result(Send(new { Command = "read-cursor", Path = inf }, editor: true));
        Assert.Equal((inf, "Blue Glass"), (cursor.GetProperty("InfPath").GetString(), cursor.GetProperty("Name").GetString()));
        Assert.Single(cursor.GetProperty("Files").EnumerateArray());
        // The editor command and CursorInfService.Import must agree on the scheme name.
        Assert.Equal("Blue Glass", IconChanger2026.PackageBuilder.CursorInfService.Import(inf).Name);

        string png = Path.Combine(root.Path, "preview.png");
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47]);
        // Previewing a PNG answers with the same path. A missing file still succeeds, because
        // Result asserts Success, but its Result is JSON null.
        Assert.Equal(png, Result(Send(new { Command = "preview", Path = png }, editor: true)).GetString());
        Assert.Equal(JsonValueKind.Null, Result(Send(new { Command = "preview", Path = png + ".missing" }, editor: true)).ValueKind);
    }
}
