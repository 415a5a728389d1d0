/*
 * Runs an end-to-end self-check of the package builder against a throwaway temp folder and reports
 * the outcome as a process exit code: 0 for success, 1 for any exception. Run creates sample PNGs,
 * INI dock configs, packages and theme files there, then drives IconSearchService, PackageService,
 * PackagePreviewService, IconPackagerExportService and ThemeImportService through export, import
 * and round trip. Each check throws InvalidDataException or InvalidOperationException with a short
 * message, and the single catch turns that into the report text. Later steps reuse earlier outputs
 * such as `rows` and `packagePath`, so the order of the steps matters. The report file is
 * overwritten, never appended, so it holds only the last message.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Drawing;
using System.Drawing.Imaging;
using IconChanger2026.Previewing;

namespace IconChanger2026.PackageBuilder;

/// <summary>
/// Every helper is private except Run, which shares the temp root with its local functions through
/// closure capture.
/// </summary>
internal static class BuilderSelfTest
{
    /// <summary>
    /// An empty or whitespace reportPath turns off every report write and the copy of the preview
    /// PNG; the checks still run and the exit code still reports the result.
    /// </summary>
    public static int Run(string reportPath)
    {
        // "START" is overwritten by the final OK or ERROR text, so a report that still reads START
        // means the process ended inside Run without reaching either write.
        Write(reportPath, "START");
        // A fresh GUID folder under the temp path keeps parallel runs apart, and the outer finally
        // deletes it recursively.
        string root = Path.Combine(Path.GetTempPath(), "IconChangerBuilderSelfTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // These five names probe different filename conventions: dot and hyphen aliases for
            // the same app, a double-comma file-type form, and the sys- and fldr- prefixes.
            // CreateImage always writes PNG bytes, whatever the extension.
            CreateImage(Path.Combine(root, "app.word.png"), Color.Firebrick);
            CreateImage(Path.Combine(root, "app-msword.png"), Color.DarkRed);
            CreateImage(Path.Combine(root, "file,,docx.png"), Color.RoyalBlue);
            CreateImage(Path.Combine(root, "sys-thispc.png"), Color.Goldenrod);
            CreateImage(Path.Combine(root, "fldr-documents.png"), Color.SeaGreen);

            // In this first search, `rows` should yield four selected targets: word, .docx,
            // this-pc and documents. The manifest check later relies on exactly these four
            // assignments.
            List<BuilderRow> rows = IconSearchService.Search(root, false, 3, false, null);
            // "app.word.png" and "app-msword.png" both have to land on the same portable Word
            // target. Two rows are expected, with only one of them selected, so duplicates for one
            // target are resolved to a single winner.
            List<BuilderRow> wordRows = rows.Where(x => x.Definition.Id == "shortcut:portable:word").ToList();
            if (wordRows.Count != 2 || wordRows.Count(x => x.IsSelected) != 1 || wordRows.Any(x => x.Definition.NameEn != "Word"))
                throw new InvalidDataException("Word alias normalization failed.");
            if (!rows.Any(x => x.Definition.Id == "filetype:.docx" && x.IsSelected))
                throw new InvalidDataException("File prefix failed.");
            if (!rows.Any(x => x.Definition.Id == "system:this-pc" && x.IsSelected))
                throw new InvalidDataException("System prefix failed.");
            // Same folder searched with 1 in place of 3 for the third argument, which the Light
            // checks below compare with MinimumEditionRank.
            List<BuilderRow> lightRows = IconSearchService.Search(root, false, 1, false, null);
            string[] lightSystem = ["system:this-pc", "system:network", "system:user-files", "system:recycle-empty", "system:recycle-full"];
            // Three conditions form the edition boundary. Exactly these five ids are rank 1 in the
            // catalog. Each of them is available in the rank-1 search. No other ShellRegistry
            // target has a rank below 2.
            if (TargetCatalog.All.Count(x => lightSystem.Contains(x.Id) && x.MinimumEditionRank == 1) != 5
                || lightRows.Where(x => lightSystem.Contains(x.Definition.Id)).Any(x => !x.EditionAvailable)
                || TargetCatalog.All.Where(x => x.Kind == "ShellRegistry" && !lightSystem.Contains(x.Id)).Any(x => x.MinimumEditionRank < 2))
                throw new InvalidDataException("Light system target boundary failed.");
            if (!rows.Any(x => x.Definition.Id == "folder:documents" && x.IsSelected))
                throw new InvalidDataException("Folder prefix failed.");

            // A separate folder holds only "sword.png", so a match on "word" inside another word
            // would show up as a row for the Word target.
            string falsePositiveFolder = Path.Combine(root, "FalsePositive");
            Directory.CreateDirectory(falsePositiveFolder);
            CreateImage(Path.Combine(falsePositiveFolder, "sword.png"), Color.Silver);
            if (IconSearchService.Search(falsePositiveFolder, false, 3, false, null).Any(x => x.Definition.Id == "shortcut:portable:word" && x.IconPath.EndsWith("sword.png", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Substring false positive was accepted.");

            string dockConfigFolder = Path.Combine(root, "DockConfigs");
            Directory.CreateDirectory(dockConfigFolder);
            // Tile values in the dock INIs are Base64 of UTF-8 (see B64). The discovery service is
            // expected to decode them in that form.
            File.WriteAllLines(Path.Combine(dockConfigFolder, "QuickStart-Dock.ini"),
            [
                "Version=1",
                "Tile1.Label=" + B64("Explorer"),
                "Tile1.Target=" + B64("explorer.exe"),
                "Tile1.Icon=" + B64(@"Data\Icons\tile01.png")
            ]);
            // FlickDock.ini describes one app tile and one recycle-bin tile with separate empty
            // and full icons, which is where the expected count of 3 targets comes from.
            File.WriteAllLines(Path.Combine(dockConfigFolder, "FlickDock.ini"),
            [
                "FormatVersion=4",
                "Dock1.Tile1.Label=" + B64("Calculator"),
                "Dock1.Tile1.Target=" + B64("calc.exe"),
                "Dock1.Tile1.Icon=" + B64(@"Data\Icons\tile01.png"),
                "Dock1.Tile2.Label=" + B64("Recycle Bin"),
                "Dock1.Tile2.RecycleBin.Enabled=True",
                "Dock1.Tile2.RecycleBin.EmptyIcon=" + B64(@"Data\Icons\empty.png"),
                "Dock1.Tile2.RecycleBin.FullIcon=" + B64(@"Data\Icons\full.png")
            ]);
            // The previous value is saved so the finally can restore it, including null, which
            // removes the variable again. Otherwise the process environment would keep pointing at
            // a folder that gets deleted.
            string? previousDockConfig = Environment.GetEnvironmentVariable("ICONCHANGER_PORTABLE_DOCK_CONFIG");
            Environment.SetEnvironmentVariable("ICONCHANGER_PORTABLE_DOCK_CONFIG", dockConfigFolder);
            try
            {
                // Load reads the dock config location from the environment variable set just
                // above.
                IReadOnlyList<TargetDefinition> dockTargets = PortableDockDiscoveryService.Load();
                // Each dock target's Locator starts with the full INI path followed by '|'. That
                // lets the checks count the targets that belong to each file.
                if (!dockTargets.Any(x => x.Locator.StartsWith(Path.Combine(dockConfigFolder, "QuickStart-Dock.ini") + "|", StringComparison.OrdinalIgnoreCase))
                    || dockTargets.Count(x => x.Locator.StartsWith(Path.Combine(dockConfigFolder, "FlickDock.ini") + "|", StringComparison.OrdinalIgnoreCase)) != 3
                    || dockTargets.Where(x => x.Kind == "FlickDock").Any(x => !x.NameDe.StartsWith("FlickDock – ", StringComparison.Ordinal)))
                    throw new InvalidDataException("Current QuickStart/FlickDock INI formats were not discovered completely.");

                string dockIconFolder = Path.Combine(root, "DockIcons");
                Directory.CreateDirectory(dockIconFolder);
                CreateImage(Path.Combine(dockIconFolder, "app-calculator.png"), Color.Purple);
                // A hand-built target passed as the last Search argument shows that extra
                // definitions take part in matching. The "app-" prefix of app-calculator.png has
                // to match its "calculator"/"calc" terms.
                TargetDefinition start11Calculator = new("start11", "calculator", "base", "start11:test:calculator", "Start11", "Calculator", "Calculator", "calc.exe", 3, ["calculator", "calc"], "calc.exe");
                // The env var is still set here, so the FlickDock calculator tile discovered above
                // competes for the same PNG. It has to be selected while the extra target also
                // gets the icon.
                List<BuilderRow> dockRows = IconSearchService.Search(dockIconFolder, false, 3, false, [start11Calculator]);
                if (!dockRows.Any(x => x.Definition.Kind == "FlickDock" && x.IconPath.EndsWith("app-calculator.png", StringComparison.OrdinalIgnoreCase) && x.IsSelected))
                    throw new InvalidDataException("FlickDock PNG discovery failed.");
                if (!dockRows.Any(x => x.Definition.Id == start11Calculator.Id && x.IconPath.EndsWith("app-calculator.png", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("Start11 app-prefix recognition failed.");
            }
            finally
            {
                // Runs even when a dock check throws, so the variable is never left pointing into
                // the temp root.
                Environment.SetEnvironmentVariable("ICONCHANGER_PORTABLE_DOCK_CONFIG", previousDockConfig);
            }

            // "codextest" is not a real extension, so no file in root can match it. The canonical
            // resolve has to create the target on demand, or the run stops here.
            TargetDefinition fileTarget = TargetCatalog.ResolveCanonical("filetype", "codextest", "base") ?? throw new InvalidDataException("Manual file target unavailable.");
            BuilderRow manual = IconSearchService.Search(root, false, 3, false, [fileTarget]).First(x => x.Definition.Id == "filetype:.codextest");
            // For a target with no icon, the row must show a default preview, must not be
            // selectable, and must carry a status containing "Kein Icon".
            if (manual.HasIcon || manual.CanSelect || manual.Preview is null || !manual.Status.Contains("Kein Icon", StringComparison.Ordinal))
                throw new InvalidDataException("Missing target placeholder failed.");
            // Setting IconPath alone has to flip CanSelect, which shows that selectability is
            // computed from the icon path rather than fixed at search time.
            manual.IconPath = Path.Combine(root, "file,,docx.png");
            if (!manual.CanSelect) throw new InvalidDataException("Manual assignment did not enable the target.");
            // Worked example: 1023 items and requested page 4 must give 5 pages and 23 items
            // starting at 1000. That implies 250 items per page and zero-based pages: 4 × 250 =
            // 1000 and 1023 − 1000 = 23.
            var paging = MainWindow.PageItems(Enumerable.Range(0, 1023), 4);
            if (paging.Total != 1023 || paging.Pages != 5 || paging.Page != 4 || paging.Items.Count != 23 || paging.Items[0] != 1000)
                throw new InvalidDataException("Target pagination truncated the catalog.");

            BuilderRow documentsRow = rows.First(x => x.Definition.Id == "folder:documents");
            // ActualTarget must be a concrete path. Any '%' left over means an
            // environment-variable placeholder was not expanded.
            if (string.IsNullOrWhiteSpace(documentsRow.ActualTarget) || documentsRow.ActualTarget.Contains('%'))
                throw new InvalidDataException("Actual technical target is missing or was not expanded.");

            // This package is the base for the manifest, preview, import, duplicate and tamper
            // steps that follow.
            string packagePath = Path.Combine(root, "SelfTest-Ultra-v0.97.2.icpackage.zip");
            PackageService.Export(packagePath, "Ultra", "SelfTest", "Builder compatibility test", rows);
            // Exporting with edition "Hyper" must throw InvalidDataException whose message
            // contains "eingestellt". Any other exception type or message escapes to the outer
            // catch and fails the run.
            bool hyperRejected = false;
            try { PackageService.Export(Path.Combine(root, "SelfTest-Hyper.icpackage.zip"), "Hyper", "Retired", "", rows); }
            catch (InvalidDataException ex) when (ex.Message.Contains("eingestellt", StringComparison.OrdinalIgnoreCase)) { hyperRejected = true; }
            if (!hyperRejected) throw new InvalidDataException("Retired Hyper export was not rejected.");

            // `using var` keeps this archive open until Run returns. Later steps only read
            // packagePath or copy it, so the open handle does not get in their way.
            using var zip = ZipFile.OpenRead(packagePath);
            ZipArchiveEntry profileEntry = zip.GetEntry("profile.json") ?? throw new InvalidDataException("profile.json missing");
            // 32 bytes is the size of an HMAC-SHA256 digest, which is how CreateDuplicatePackage
            // below builds signature.bin.
            if ((zip.GetEntry("signature.bin") ?? throw new InvalidDataException("signature.bin missing")).Length != 32
                || !zip.Entries.Any(x => x.FullName.StartsWith("icons/", StringComparison.Ordinal)))
                throw new InvalidDataException("Package payload invalid.");
            using var manifest = JsonDocument.Parse(profileEntry.Open());
            // 4 assignments follow from the four selected targets of the first search; the
            // unselected Word alias is not exported.
            if (manifest.RootElement.GetProperty("Edition").GetString() != "Ultra"
                || manifest.RootElement.GetProperty("Assignments").GetArrayLength() != 4)
                throw new InvalidDataException("Manifest invalid.");

            // The second argument is an edition rank. Rank 3 opens this Ultra package, and rank 2
            // must be rejected further down.
            PreviewDocument preview = PackagePreviewService.Read(packagePath, 3);
            IReadOnlyList<PreviewPage> previewPages = PackagePreviewService.Render(preview, false);
            string previewPath = Path.Combine(root, "SelfTest-Ultra-preview.png");
            var previewFiles = PackagePreviewService.Save(previewPages, previewPath);
            // Every rendered page must be 1920 pixels wide, and Save must return one existing file
            // per page.
            if (preview.Entries.Count != 4 || preview.Description != "Builder compatibility test"
                || previewPages.Count < 1 || previewPages.Any(x => x.Image.PixelWidth != 1920)
                || previewFiles.Count != previewPages.Count || previewFiles.Any(x => !File.Exists(x)))
                throw new InvalidDataException("Package preview rendering failed.");
            // Copies the first preview page next to the report with a .png extension, overwriting
            // any earlier copy.
            if (!string.IsNullOrWhiteSpace(reportPath)) File.Copy(previewFiles[0], Path.ChangeExtension(reportPath, ".png"), true);
            bool crossEditionPreviewRejected = false;
            try { PackagePreviewService.Read(packagePath, 2); }
            catch (InvalidDataException) { crossEditionPreviewRejected = true; }
            if (!crossEditionPreviewRejected) throw new InvalidDataException("Package preview edition boundary failed.");

            // Import unpacks into a workspace directory that each import block deletes in its
            // finally, even when a check fails.
            var imported = PackageService.Import(packagePath, false, true);
            try
            {
                if (imported.Manifest.Edition != "Ultra" || imported.Rows.Count != 4 || imported.Rows.Any(x => !x.IsSelected || !x.HasIcon))
                    throw new InvalidDataException("Own package import failed.");
            }
            finally { ThemeImportService.DeleteWorkspace(imported.Workspace); }

            string wallpaperPath = Path.Combine(root, "wallpaper-night.png");
            // The wallpaper file is just the bytes 0 to 255. The round trip checks counts and ids,
            // not whether the image can be decoded.
            File.WriteAllBytes(wallpaperPath, Enumerable.Range(0, 256).Select(x => (byte)x).ToArray());
            string cursorInf = Path.Combine(root, "cursor.inf");
            // A tiny .cur file with the name the INF below refers to, so CursorInfService can find
            // a file for the scheme.
            File.WriteAllBytes(Path.Combine(root, "arrow.cur"), [0, 0, 2, 0, 1, 0]);
            // The INF has a [Strings] Scheme value used as %Scheme% in [Scheme.Reg]. The import
            // check expects that scheme to come back with exactly one file.
            File.WriteAllText(cursorInf, "[Version]\r\nSignature=\"$Windows NT$\"\r\n[Strings]\r\nScheme=\"Self Test Cursor\"\r\n[Scheme.Reg]\r\nHKCU,\"Control Panel\\Cursors\\Schemes\",\"%Scheme%\",,\"arrow.cur\"\r\n");
            string appearancePath = Path.Combine(root, "SelfTest-Appearance.icpackage.zip");
            var appearanceWallpaper = new WallpaperSource("night", "Night", wallpaperPath);
            var appearanceCursors = CursorInfService.Import(cursorInf);
            // This overload also takes wallpapers, a default wallpaper id and a cursor scheme. On
            // import the manifest must report FormatVersion 3 for such a package.
            PackageService.Export(appearancePath, "IconChanger2026", "Appearance", "Wallpaper and cursor", rows, [appearanceWallpaper], appearanceWallpaper.Id, appearanceCursors);
            var appearanceImport = PackageService.Import(appearancePath, false, true);
            try
            {
                if (appearanceImport.Manifest.FormatVersion != 3 || appearanceImport.Wallpapers.Count != 1 || appearanceImport.DefaultWallpaperId != "night" || appearanceImport.CursorScheme?.Files.Count != 1)
                    throw new InvalidDataException("Wallpaper/cursor package round trip failed.");
            }
            finally { ThemeImportService.DeleteWorkspace(appearanceImport.Workspace); }

            string duplicatePackagePath = Path.Combine(root, "SelfTest-Duplicate-Targets.icpackage.zip");
            // Builds a copy of the main package with two extra assignments (see
            // CreateDuplicatePackage). One is identical to the first assignment and the other
            // points the same target at a different icon.
            CreateDuplicatePackage(packagePath, duplicatePackagePath);
            var duplicate = PackageService.Import(duplicatePackagePath, false, true);
            try
            {
                // Expected numbers: 2 duplicate assignments, and 1 of them conflicts because its
                // icon differs. That gives 4 + 1 = 5 rows, and only 4 are selected because the
                // conflicting row starts unselected.
                if (duplicate.DuplicateAssignments != 2 || duplicate.ConflictingDuplicates != 1
                    || duplicate.Rows.Count != 5 || duplicate.Rows.Count(x => x.IsSelected) != 4)
                    throw new InvalidDataException("Duplicate target reconciliation failed.");
                // The reconciled rows, with one winner per target, must export exactly 4
                // assignments again.
                if (PackageService.Export(Path.Combine(root, "SelfTest-Duplicate-Reconciled.icpackage.zip"), "Ultra", "Reconciled", "Duplicate reconciliation", duplicate.Rows).Exported != 4)
                    throw new InvalidDataException("Reconciled package export failed.");
                // Selecting the remaining unselected row puts two selected rows on one target.
                // Export must then throw InvalidOperationException mentioning "dasselbe Ziel".
                duplicate.Rows.Last(x => !x.IsSelected).IsSelected = true;
                bool conflictingExportRejected = false;
                try { PackageService.Export(Path.Combine(root, "SelfTest-Conflicting-Export.icpackage.zip"), "Ultra", "Conflict", "", duplicate.Rows); }
                catch (InvalidOperationException ex) when (ex.Message.Contains("dasselbe Ziel", StringComparison.Ordinal)) { conflictingExportRejected = true; }
                if (!conflictingExportRejected) throw new InvalidDataException("Conflicting duplicate export was not rejected.");
            }
            finally { ThemeImportService.DeleteWorkspace(duplicate.Workspace); }

            // "searchConnector-ms" contains a hyphen and mixed case. The resolve has to accept it
            // as a file type.
            TargetDefinition hyphenatedType = TargetCatalog.ResolveCanonical("filetype", "searchConnector-ms", "base")
                ?? throw new InvalidDataException("Hyphenated Windows file type was rejected.");
            string hyphenatedIconPath = Path.Combine(root, "file-searchConnector-ms.png");
            CreateImage(hyphenatedIconPath, Color.CadetBlue);
            // The row is built by hand, so SourceHash is set to the uppercase hex SHA-256 of the
            // icon file.
            string hyphenatedHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(hyphenatedIconPath)));
            BuilderRow hyphenatedRow = new()
            {
                Definition = hyphenatedType,
                IconPath = hyphenatedIconPath,
                SourceHash = hyphenatedHash,
                Score = 1000,
                MatchDe = "Normales Editionspaket",
                MatchEn = "Regular edition package",
                EditionAvailable = true,
                Preview = IconSearchService.LoadPreview(hyphenatedIconPath),
                IsSelected = true
            };
            string regularPath = Path.Combine(root, "Regular-Pro-Package.icpackage.zip");
            PackageService.Export(regularPath, "Pro", "Regular package", "Compatibility regression", [hyphenatedRow]);
            var regular = PackageService.Import(regularPath, false, true);
            try
            {
                // On reopen the id is expected in lowercase ("filetype:.searchconnector-ms"), so
                // ids are normalised regardless of the casing used when resolving.
                if (regular.Rows.Count != 1 || regular.Rows[0].Definition.Id != "filetype:.searchconnector-ms")
                    throw new InvalidDataException("Regular edition package with a hyphenated file type did not reopen.");
            }
            finally { ThemeImportService.DeleteWorkspace(regular.Workspace); }

            string tamperedPath = Path.Combine(root, "SelfTest-Tampered.icpackage.zip");
            // The copy keeps the original signature.bin. Only profile.json is replaced with "{}",
            // so the stored HMAC no longer matches the profile bytes and import must throw
            // InvalidDataException.
            File.Copy(packagePath, tamperedPath);
            using (var archive = ZipFile.Open(tamperedPath, ZipArchiveMode.Update))
            {
                (archive.GetEntry("profile.json") ?? throw new InvalidDataException("Tamper test profile missing.")).Delete();
                // ZipArchive in Update mode cannot overwrite an entry in place. The old
                // profile.json is deleted first and a new entry of the same name is created.
                using var writer = new StreamWriter(archive.CreateEntry("profile.json").Open());
                writer.Write("{}");
            }
            bool tamperedRejected = false;
            try { PackageService.Import(tamperedPath, false, true); }
            catch (InvalidDataException) { tamperedRejected = true; }
            if (!tamperedRejected) throw new InvalidDataException("Tampered package was accepted.");

            // Native IconPackager desktop and known-folder slots. The visible File Explorer slots as well as
            // the default drive/search registry locations are part of IconPackager's file format, so this
            // regression test also protects File/File, Folder/Folder, Drive/Drive and Search/Search collisions.
            TargetDefinition ipComputerTarget = rows.First(x => x.Definition.Id == "system:this-pc").Definition with { Id = "system:thispc" };
            // The this-pc definition is copied under the id "system:thispc". The round-trip list
            // below expects "system:this-pc" back, so the import has to map the older id to the
            // current one.
            List<BuilderRow> iconPackagerRows = [IpMapping(ipComputerTarget), .. rows.Where(x => x.Definition.Id != "system:this-pc")];
            // These ten catalog slots plus the four targets from `rows` make the 14 icons expected
            // by the export count, the .ico entry count and the round-trip list.
            iconPackagerRows.Add(IpMappingFor("system", "recycle-bin", "empty"));
            iconPackagerRows.Add(IpMappingFor("system", "folder", "base"));
            iconPackagerRows.Add(IpMappingFor("system", "drive-hard", "base"));
            iconPackagerRows.Add(IpMappingFor("system", "drive-system", "base"));
            iconPackagerRows.Add(IpMappingFor("system", "search", "base"));
            iconPackagerRows.Add(IpMappingFor("folder", "public-pictures", "base"));
            iconPackagerRows.Add(IpMappingFor("system", "live-folder", "front"));
            iconPackagerRows.Add(IpMappingFor("system", "live-folder", "back"));
            iconPackagerRows.Add(IpMappingFor("system", "live-folder", "data"));
            iconPackagerRows.Add(IpMappingFor("filetype", "txt", "base"));
            // The .ip output is a ZIP holding SelfTest.iptheme, the .ico files and a report. The
            // theme's name comes from the second Export argument.
            string ipPackagePath = Path.Combine(root, "SelfTest-IconPackager.ip");
            IconPackagerExportResult ipResult = IconPackagerExportService.Export(ipPackagePath, "SelfTest", "IconPackager compatibility test", iconPackagerRows);
            // Skipped must be 0, so every row handed over, including the renamed computer target,
            // has to map to a slot.
            if (ipResult.Exported != 14 || ipResult.Skipped != 0) throw new InvalidDataException($"IconPackager export count invalid: exported={ipResult.Exported}, skipped={ipResult.Skipped}.");
            using (var ipZip = ZipFile.OpenRead(ipPackagePath))
            {
                using var reader = new StreamReader((ipZip.GetEntry("SelfTest.iptheme") ?? throw new InvalidDataException("IconPackager raw theme missing.")).Open());
                string theme = reader.ReadToEnd();
                // Among other things, the theme must use paths directly after %ThemeDir% with no
                // backslash. .DOCX must appear only under [Custom Icons], never under [File Icons]
                // or [Drive Icons], and never as its own section or registry key. [Quick Launch]
                // is required, while [Quick Launch Icons] must be absent.
                if (!theme.Contains("[Package Info]", StringComparison.Ordinal) || !theme.Contains("[Desktop Icons]", StringComparison.Ordinal)
                    || !theme.Contains("[File Icons]", StringComparison.Ordinal) || !theme.Contains("[Folder Icons]", StringComparison.Ordinal)
                    || !theme.Contains("[Quick Launch]", StringComparison.Ordinal) || theme.Contains("[Quick Launch Icons]", StringComparison.Ordinal)
                    || theme.Contains("%ThemeDir%\\", StringComparison.Ordinal)
                    || !theme.Contains("Software=IconPackager 3.00.00", StringComparison.Ordinal)
                    || !theme.Contains("Computer=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("Documents=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("Closed Folder=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("Recycle Bin (empty)=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("[Start Icons]", StringComparison.Ordinal) || !theme.Contains("Search=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("Hard Drive (System)=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("Live Folder (Front)=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("Live Folder (Back)=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("Live Folder (Data)=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("[File Icons]\r\nText Document=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains("[Custom Icons]\r\n.DOCX=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal)
                    || !theme.Contains(".TXT=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal) || theme.Contains("[.DOCX]", StringComparison.Ordinal)
                    || theme.Contains("[HKEY_CLASSES_ROOT\\", StringComparison.OrdinalIgnoreCase)
                    || theme.Contains("[File Icons]\r\n.DOCX=", StringComparison.Ordinal) || theme.Contains("[Drive Icons]\r\n.DOCX=", StringComparison.Ordinal)
                    || ipZip.GetEntry("IconChanger-IconPackager-Export-Report.txt") == null
                    || ipZip.Entries.Count(x => x.FullName.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) != 14)
                    throw new InvalidDataException("IconPackager package payload invalid.");
            }
            // ImportIconPackager extracts into ipTheme.Root. The Search over that root (flag true)
            // must give an icon for each of the 14 expected ids.
            ThemeImportResult ipTheme = ThemeImportService.ImportIconPackager(ipPackagePath);
            try
            {
                List<BuilderRow> importedRoundTrip = IconSearchService.Search(ipTheme.Root, true, 3, false, null);
                string[] missing = new[] { "system:this-pc", "filetype:.docx", "folder:documents", "shortcut:portable:word", "system:recycle-empty",
                    "machine-shell:folder", "machine-shell:iconpackager-drive-hard", "machine-shell:iconpackager-drive-system", "machine-shell:iconpackager-search", "folder:public-pictures",
                    "machine-shell:livefolder-front", "machine-shell:livefolder-back", "machine-shell:livefolder-data", "filetype:.txt"
                }.Where(id => !importedRoundTrip.Any(x => x.HasIcon && x.Definition.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).ToArray();
                // On failure the message lists the mapping count, the ids that did not come back
                // and every id that did map, so the report shows which slot was lost.
                if (ipTheme.ExplicitMappings != 14 || missing.Length != 0)
                    throw new InvalidDataException($"IconPackager export/import round trip failed: mappings={ipTheme.ExplicitMappings}; missing={string.Join(',', missing)}; mapped={string.Join(',', importedRoundTrip.Where(x => x.HasIcon).Select(x => x.Definition.Id).Distinct())}");
            }
            finally { ThemeImportService.DeleteWorkspace(ipTheme.Root); }

            string legacyIp = Path.Combine(root, "LegacyIpTheme"); Directory.CreateDirectory(legacyIp);
            // Both .ico files here are copies of a PNG. This step checks only that the older [File
            // Icons]/[Custom Icons] keys map to .txt and .docx, not how the images decode.
            string legacyTextIco = Path.Combine(legacyIp, "Text Document.ico"); File.Copy(Path.Combine(root, "sys-thispc.png"), legacyTextIco);
            string legacyDocxIco = Path.Combine(legacyIp, "Word Document.ico"); File.Copy(Path.Combine(root, "sys-thispc.png"), legacyDocxIco);
            string legacyIpPath = Path.Combine(legacyIp, "Legacy.iptheme");
            // Written as ASCII with CRLF line endings, with a [Software Info] header and no
            // [Package Info]. The importer must still find the 2 mappings.
            File.WriteAllText(legacyIpPath, "[Software Info]\r\nSoftware=IconPackager 3.00.00\r\n\r\n[File Icons]\r\nText Document=%ThemeDir%Text Document.ico\r\n\r\n[Custom Icons]\r\n.DOCX=%ThemeDir%Word Document.ico\r\n", Encoding.ASCII);
            ThemeImportResult ipThemeNative = ThemeImportService.ImportIconPackager(legacyIpPath);
            try
            {
                List<BuilderRow> nativeImported = IconSearchService.Search(ipThemeNative.Root, true, 3, false, null);
                if (ipThemeNative.ExplicitMappings != 2
                    || !nativeImported.Any(x => x.HasIcon && x.Definition.Id == "filetype:.txt")
                    || !nativeImported.Any(x => x.HasIcon && x.Definition.Id == "filetype:.docx"))
                    throw new InvalidDataException("Classic IconPackager [File Icons]/[Custom Icons] import failed.");
            }
            finally { ThemeImportService.DeleteWorkspace(ipThemeNative.Root); }

            // Verify the separate .iptheme export, not only the ZIP container.
            string ipThemePath = Path.Combine(root, "SelfTest-Raw.iptheme");
            // Writing a bare .iptheme puts the 14 "IconChanger Icon *.ico" files and
            // "SelfTest-Raw-Export-Report.txt" loose in root. The count of exactly 14 also means
            // the earlier .ip export left no loose .ico files there.
            if (IconPackagerExportService.Export(ipThemePath, "SelfTest Raw", "Direct IconPackager theme test", iconPackagerRows).Exported != 14
                || !File.Exists(ipThemePath)
                || Directory.GetFiles(root, "IconChanger Icon *.ico").Length != 14
                || !File.Exists(Path.Combine(root, "SelfTest-Raw-Export-Report.txt")))
                throw new InvalidDataException("Direct IconPackager .iptheme export failed.");

            // Every IconPackager-only slot of the catalog must be exported and read back.
            List<BuilderRow> allIconPackagerRows =
            [
                .. TargetCatalog.All.Where(x => x.Kind.Equals("IconPackagerOnly", StringComparison.OrdinalIgnoreCase)).Select(IpMapping)
            ];
            // Uses its own folder so the loose .ico files from this export do not mix with the
            // ones counted in root above.
            string nativeIconPackagerDir = Path.Combine(root, "NativeIconPackagerSlots");
            Directory.CreateDirectory(nativeIconPackagerDir);
            string nativeIpPath = Path.Combine(nativeIconPackagerDir, "SelfTest-IconPackager-Native-Slots.iptheme");
            // allIconPackagerRows holds one row for every IconPackagerOnly catalog entry, each
            // using the same sys-thispc.png icon. The expected count therefore grows with the
            // catalog.
            IconPackagerExportResult nativeResult = IconPackagerExportService.Export(nativeIpPath, "Native Slots", "Complete native IconPackager slot test", allIconPackagerRows);
            if (nativeResult.Exported != allIconPackagerRows.Count || nativeResult.Skipped != 0)
                throw new InvalidDataException($"Native IconPackager slot export incomplete: exported={nativeResult.Exported}, expected={allIconPackagerRows.Count}, skipped={nativeResult.Skipped}.");
            string nativeTheme = File.ReadAllText(nativeIpPath, Encoding.ASCII);
            foreach (TargetDefinition target in allIconPackagerRows.Select(x => x.Definition))
            {
                // Each Locator of this kind has the form "Section|Key", split at the first '|'
                // only. The theme must contain both "[Section]" and "Key=%ThemeDir%IconChanger
                // Icon ".
                string[] locator = target.Locator.Split('|', 2);
                if (locator.Length != 2 || !nativeTheme.Contains("[" + locator[0] + "]", StringComparison.Ordinal)
                    || !nativeTheme.Contains(locator[1] + "=%ThemeDir%IconChanger Icon ", StringComparison.Ordinal))
                    throw new InvalidDataException("Native IconPackager slot missing from theme: " + target.Id);
            }
            ThemeImportResult nativeRoundTrip = ThemeImportService.ImportIconPackager(nativeIpPath);
            try
            {
                List<BuilderRow> nativeImported = IconSearchService.Search(nativeRoundTrip.Root, true, 3, false, null);
                string[] missingNative = allIconPackagerRows.Select(x => x.Definition.Id)
                    .Where(id => !nativeImported.Any(x => x.HasIcon && x.Definition.Id.Equals(id, StringComparison.OrdinalIgnoreCase))).ToArray();
                // At least as many mappings as rows are required, not exactly as many, so the
                // importer may report extra mappings without failing.
                if (nativeRoundTrip.ExplicitMappings < allIconPackagerRows.Count || missingNative.Length != 0)
                    throw new InvalidDataException($"Native IconPackager slot round trip incomplete: mappings={nativeRoundTrip.ExplicitMappings}, expected-at-least={allIconPackagerRows.Count}, missing={string.Join(',', missingNative)}.");
            }
            finally { ThemeImportService.DeleteWorkspace(nativeRoundTrip.Root); }

            // A reverse-order ICO must still preview its largest frame, and conversion must put that frame first.
            string sourcePng = Path.Combine(root, "Preview-Source.png");
            // ToIco turns the 64×64 PNG into an ICO that includes a 256-pixel frame, as the
            // preview width check below requires.
            string reversedIco = Path.Combine(root, "Preview-Reversed.ico");
            string normalizedIco = Path.Combine(root, "Preview-Normalized.ico");
            CreateImage(sourcePng, Color.MediumOrchid);
            ImageConverter.ToIco(sourcePng, reversedIco);
            // Only the 16-byte directory entries are reordered. Each entry keeps its own size and
            // offset fields, so the file stays valid with the largest frame listed last.
            ReverseIcoDirectory(reversedIco);
            // LoadPreview has to choose the frame by size, not by position in the directory, and
            // report a 256-pixel BitmapSource.
            if (IconSearchService.LoadPreview(reversedIco) is not System.Windows.Media.Imaging.BitmapSource reversedPreview || reversedPreview.PixelWidth != 256)
                throw new InvalidDataException("Largest ICO preview frame was not selected.");
            // Converting the reversed ICO again must reorder the frames. Bytes 6 and 7 are the
            // first directory entry's width and height, and in the ICO format 0 means 256.
            ImageConverter.ToIco(reversedIco, normalizedIco);
            byte[] normalizedIcoBytes = File.ReadAllBytes(normalizedIco);
            // 22 is the 6-byte header plus one 16-byte entry, the least data needed before bytes 6
            // and 7 can be read.
            if (normalizedIcoBytes.Length < 22 || normalizedIcoBytes[6] != 0 || normalizedIcoBytes[7] != 0)
                throw new InvalidDataException("ICO frames were not normalized to largest-first order.");

            string conflictFolder = Path.Combine(root, "IcoPreference");
            Directory.CreateDirectory(conflictFolder);
            CreateImage(Path.Combine(conflictFolder, "app-excel.png"), Color.ForestGreen);
            // Both files contain PNG bytes, because CreateImage always encodes PNG. The preference
            // is therefore decided by file extension only.
            CreateImage(Path.Combine(conflictFolder, "app-excel.ico"), Color.DarkGreen);
            List<BuilderRow> preferred = IconSearchService.Search(conflictFolder, false, 3, false, null);
            // Outside the dock and tile kinds (Nexus, Start11, QuickStartDock, FlickDock), no row
            // may use the .png when an .ico with the same stem exists. Excel must get exactly one
            // .ico row.
            if (preferred.Any(x => x.Definition.Kind is not ("Nexus" or "Start11" or "QuickStartDock" or "FlickDock") && x.IconPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                || preferred.Count(x => x.Definition.Id == "shortcut:portable:excel" && x.IconPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) != 1)
                throw new InvalidDataException("ICO preference over same-name PNG failed.");
            // With a null target, dropping the PNG must resolve to the sibling ICO of the same
            // stem.
            if (!string.Equals(MainWindow.ResolveDroppedIcon(new DataObject(DataFormats.FileDrop, new[] { Path.Combine(conflictFolder, "app-excel.png") }), null), Path.Combine(conflictFolder, "app-excel.ico"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Tile drop did not preserve ICO-over-PNG preference.");
            // A Start11-kind target accepts only PNG. FormatAllowed must refuse the .ico, and
            // dropping the .ico must resolve to the sibling PNG, the reverse of the case above.
            TargetDefinition pngOnlyTarget = new("start11", "excel", "base", "start11:test:excel", "Start11", "Excel", "Excel", "", 3, ["excel"]);
            DataObject icoDrop = new(DataFormats.FileDrop, new[] { Path.Combine(conflictFolder, "app-excel.ico") });
            if (IconSearchService.FormatAllowed(pngOnlyTarget, Path.Combine(conflictFolder, "app-excel.ico"))
                || !IconSearchService.FormatAllowed(pngOnlyTarget, Path.Combine(conflictFolder, "app-excel.png"))
                || !string.Equals(MainWindow.ResolveDroppedIcon(icoDrop, pngOnlyTarget), Path.Combine(conflictFolder, "app-excel.png"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("PNG preference over same-name ICO failed for PNG targets.");

            // The native IconPackager scanner does not recurse; the Builder should use
            // one global winner per file stem, independent of the selected subfolder.
            string globalIco = Path.Combine(conflictFolder, "ico"); Directory.CreateDirectory(globalIco);
            // app-word.ico and app-word.png sit in different subfolders. With the flag set to
            // true, the search must still treat them as one stem and keep only the ICO.
            string globalPng = Path.Combine(conflictFolder, "png"); Directory.CreateDirectory(globalPng);
            CreateImage(Path.Combine(globalIco, "app-word.ico"), Color.Navy);
            CreateImage(Path.Combine(globalPng, "app-word.png"), Color.SkyBlue);
            List<BuilderRow> globalPreferred = IconSearchService.Search(conflictFolder, true, 3, false, null);
            if (globalPreferred.Any(x => x.Definition.Id == "shortcut:portable:word" && x.IconPath.EndsWith("app-word.png", StringComparison.OrdinalIgnoreCase))
                || !globalPreferred.Any(x => x.Definition.Id == "shortcut:portable:word" && x.IconPath.EndsWith("app-word.ico", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Global same-name ICO/PNG filtering across subfolders failed.");

            string iconPackagerTheme = Path.Combine(root, "IconPackagerSample");
            Directory.CreateDirectory(iconPackagerTheme);
            // Each "*.ico.png" image is copied to a plain ".ico" name, so the .ico files named in
            // the theme exist.
            CreateImage(Path.Combine(iconPackagerTheme, "computer.ico.png"), Color.DarkSlateBlue);
            CreateImage(Path.Combine(iconPackagerTheme, "document.ico.png"), Color.CornflowerBlue);
            string computerIco = Path.Combine(iconPackagerTheme, "computer.ico");
            File.Copy(Path.Combine(iconPackagerTheme, "computer.ico.png"), computerIco);
            string documentIco = Path.Combine(iconPackagerTheme, "document.ico");
            File.Copy(Path.Combine(iconPackagerTheme, "document.ico.png"), documentIco);
            string iconPackagerPath = Path.Combine(iconPackagerTheme, "Sample.iconpackage");
            // An .iconpackage file using [System Icons] MyComputer and [File Types] docx has to
            // yield exactly 2 mappings, to this-pc and .docx.
            File.WriteAllText(iconPackagerPath, "[System Icons]\r\nMyComputer=computer.ico\r\n[File Types]\r\ndocx=document.ico\r\n");
            ThemeImportResult themeResult = ThemeImportService.ImportIconPackager(iconPackagerPath);
            try
            {
                List<BuilderRow> themeRows = IconSearchService.Search(themeResult.Root, true, 3, false, null);
                if (themeResult.ExplicitMappings != 2 || !themeRows.Any(x => x.Definition.Id == "system:this-pc") || !themeRows.Any(x => x.Definition.Id == "filetype:.docx"))
                    throw new InvalidDataException("IconPackager import failed.");
            }
            finally { ThemeImportService.DeleteWorkspace(themeResult.Root); }

            // The archive holds only prefixed PNGs. Import7Tsp extracts them, and the normal
            // prefix search then has to recognise both targets.
            string sevenSource = Path.Combine(root, "SevenSource"); Directory.CreateDirectory(sevenSource);
            CreateImage(Path.Combine(sevenSource, "sys-thispc.png"), Color.MediumPurple);
            CreateImage(Path.Combine(sevenSource, "fldr-documents.png"), Color.MediumSeaGreen);
            string sevenPath = Path.Combine(root, "Sample-7tsp.zip");
            ZipFile.CreateFromDirectory(sevenSource, sevenPath);
            ThemeImportResult sevenResult = ThemeImportService.Import7Tsp(sevenPath);
            try
            {
                List<BuilderRow> sevenRows = IconSearchService.Search(sevenResult.Root, true, 3, false, null);
                if (!sevenRows.Any(x => x.Definition.Id == "system:this-pc") || !sevenRows.Any(x => x.Definition.Id == "folder:documents"))
                    throw new InvalidDataException("7tsp archive import failed.");
            }
            finally { ThemeImportService.DeleteWorkspace(sevenResult.Root); }

            // Test the embedded-resource path with a PE file.
            string resourceTheme = Path.Combine(root, "ResourceSource"); Directory.CreateDirectory(resourceTheme);
            // ProcessPath can be null, so the fallback looks for the builder executable next to
            // the app base directory. If neither exists, the run fails with
            // InvalidOperationException.
            string executable = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "IconChanger2026PackageBuilder.exe");
            if (!File.Exists(executable)) throw new InvalidOperationException("Builder executable unavailable for resource test.");
            string resourcePath = Path.Combine(resourceTheme, "sample.dll.res");
            // The running executable is copied under a ".dll.res" name, so Import7Tsp has to
            // detect the PE content itself and extract at least one embedded icon.
            File.Copy(executable, resourcePath);
            ThemeImportResult resourceResult = ThemeImportService.Import7Tsp(resourcePath);
            try { if (resourceResult.ExtractedIcons < 1) throw new InvalidDataException("7tsp PE resource extraction failed."); }
            finally { ThemeImportService.DeleteWorkspace(resourceResult.Root); }

            // This text is written only after every check has passed. The ERROR branch writes the
            // exception's full ToString output instead.
            Write(reportPath, "OK: complete native IconPackager desktop, known-folder, drive and Vista Control Panel slot export/round trip, separated hard/system drive targets, CHM/INF/VBS/PDF visible file slots, retired Hyper export rejection with legacy package reading retained, duplicate target import reconciliation and conflicting export guard, signed package preview rendering and edition boundary, own and regular-edition signed package open, hyphenated Windows file types, tamper rejection, complete paged target catalog, themed selection controls, Windows-default placeholders, manual assignment, responsive tiles, technical targets, tile drop, short prefixes, ICO-over-PNG preference, largest ICO preview and normalized frame order, Light system-target boundary, legacy My Computer ID, all three Live Folder targets, classic IconPackager File Icons/Custom Icons associations, drive/file collision guard, direct IconPackager .iptheme export plus .ip round trip, 7tsp archive and PE resource import, package payload and signature verified.");
            return 0;
        }
        catch (Exception ex) { Write(reportPath, "ERROR: " + ex); return 1; }
        finally { try { Directory.Delete(root, true); } catch { } }

        // Base64 of UTF-8 bytes, the encoding the dock INI values use above.
        string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        // Every mapping points at the same sys-thispc.png and is already selected and
        // edition-available, so export counts depend only on which targets are passed in.
        BuilderRow IpMapping(TargetDefinition definition) => new()
        {
            Definition = definition,
            IconPath = Path.Combine(root, "sys-thispc.png"),
            SourceHash = "self-test",
            Score = 1000,
            MatchDe = "IconPackager-Test",
            MatchEn = "IconPackager test",
            EditionAvailable = true,
            Preview = IconSearchService.LoadPreview(Path.Combine(root, "sys-thispc.png")),
            IsSelected = true
        };

        // Throws if the catalog cannot resolve the slot, which fails the run before any export.
        BuilderRow IpMappingFor(string category, string target, string variant)
            => IpMapping(TargetCatalog.ResolveCanonical(category, target, variant) ?? throw new InvalidDataException("IconPackager test target unavailable."));
    }

    /// <summary>
    /// Overwrites the whole file on each call, and does nothing when no path was given.
    /// </summary>
    private static void Write(string path, string text) { if (!string.IsNullOrWhiteSpace(path)) File.WriteAllText(path, text); }

    /// <summary>
    /// Builds a copy of the package with a manifest that now holds every assignment, then the first
    /// one again, then the first one pointing at the second one's icon file and hash. That gives
    /// the two duplicates and the one conflict the duplicate check expects.
    /// </summary>
    private static void CreateDuplicatePackage(string sourcePath, string destinationPath)
    {
        using var sourceZip = ZipFile.OpenRead(sourcePath);
        using var manifestStream = sourceZip.GetEntry("profile.json")?.Open() ?? throw new InvalidDataException("Duplicate test profile missing.");
        ProfileManifest manifest = JsonSerializer.Deserialize<ProfileManifest>(manifestStream) ?? throw new InvalidDataException("Duplicate test manifest invalid.");
        // At least two assignments are needed, because the conflicting copy takes its icon from
        // the second one.
        if (manifest.Assignments.Count < 2) throw new InvalidDataException("Duplicate test needs two assignments.");
        ProfileEntry original = manifest.Assignments[0];
        ProfileEntry replacement = manifest.Assignments[1];
        // `with` on the record copies the first assignment and changes only IconFile and Sha256,
        // so the target fields stay the same and the entry clashes with the original.
        List<ProfileEntry> assignments = [.. manifest.Assignments, original, original with { IconFile = replacement.IconFile, Sha256 = replacement.Sha256 }];
        // The profile is serialised once into a byte array. The same bytes are written to the
        // archive and hashed for the signature, so the two cannot differ.
        byte[] profile = JsonSerializer.SerializeToUtf8Bytes(manifest with { Assignments = assignments }, new JsonSerializerOptions { WriteIndented = true });
        using (var destination = File.Create(destinationPath))
        using (var archive = new ZipArchive(destination, ZipArchiveMode.Create))
        {
            // Only entries under "icons/" are copied. The old profile.json and signature.bin are
            // left out and written fresh below.
            foreach (ZipArchiveEntry source in sourceZip.Entries.Where(x => x.FullName.StartsWith("icons/", StringComparison.OrdinalIgnoreCase)))
            {
                using Stream input = source.Open();
                using Stream output = archive.CreateEntry(source.FullName, CompressionLevel.Optimal).Open();
                input.CopyTo(output);
            }
            using (Stream output = archive.CreateEntry("profile.json", CompressionLevel.Optimal).Open()) output.Write(profile);
            // Signs with the package's own HMAC key over the exact profile bytes, so the changed
            // manifest passes signature checks on import.
            using var hmac = new HMACSHA256(PackageSignature.Key);
            using Stream signature = archive.CreateEntry("signature.bin", CompressionLevel.NoCompression).Open();
            signature.Write(hmac.ComputeHash(profile));
        }
    }

    private static void ReverseIcoDirectory(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // In the ICO header, the entry count is a little-endian UInt16 at offset 4, and the
        // 16-byte directory entries start at offset 6.
        int count = BitConverter.ToUInt16(bytes, 4);
        // Each entry is copied out with ToArray before any write-back, so reversing in place
        // cannot read an entry that has already been overwritten.
        byte[][] entries = Enumerable.Range(0, count).Select(i => bytes.AsSpan(6 + i * 16, 16).ToArray()).Reverse().ToArray();
        for (int i = 0; i < entries.Length; i++) entries[i].CopyTo(bytes, 6 + i * 16);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Writes a 64×64 transparent bitmap with a filled ellipse, always PNG-encoded even when the
    /// path ends in .ico.
    /// </summary>
    private static void CreateImage(string path, Color color)
    {
        using var bitmap = new Bitmap(64, 64, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);
        using var brush = new SolidBrush(color);
        graphics.FillEllipse(brush, 6, 6, 52, 52);
        bitmap.Save(path, ImageFormat.Png);
    }
}
