/*
 * Startup works as a command-line dispatcher as well as a window launcher. Each recognised switch,
 * with its exact argument count, runs one icon operation or one self-test and ends the process
 * with exit code 0 for success or 1 for failure; the normal window is not shown. Switch names are
 * compared case-sensitively and checked in order, and the first match returns. Arguments that
 * match no switch, including a known switch with the wrong count, fall through to the normal
 * start. The App also forwards the main window's drag, drop and reset events to that window. Some
 * tests set ICONCHANGER_TEST_ROOT before creating the objects they check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace IconChanger2026;

public partial class App : Application {
    /// <summary>
    /// Used only by the console self-test. It returns IntPtr.Zero when the process has no console
    /// window attached.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();
    /// <summary>
    /// This is null until the normal start assigns a MainWindow, and also null if the assigned
    /// window is not a MainWindow. The ?. calls below therefore turn these events into no-ops in
    /// that state.
    /// </summary>
    MainWindow? Window => MainWindow as MainWindow;
    /// <summary>
    /// Each handler from here to the Start11 and PortableDock ones passes its sender and arguments
    /// unchanged to the method of the same name on the main window. When adding a new drop zone,
    /// add a matching forwarder here.
    /// </summary>
    void Target_DragEnter(object sender, DragEventArgs e) => Window?.Target_DragEnter(sender, e);
    void Target_DragLeave(object sender, DragEventArgs e) => Window?.Target_DragLeave(sender, e);
    void Target_DragOver(object sender, DragEventArgs e) => Window?.Target_DragOver(sender, e);
    void Target_Drop(object sender, DragEventArgs e) => Window?.Target_Drop(sender, e);
    void Reset_Click(object sender, RoutedEventArgs e) => Window?.Reset_Click(sender, e);
    void Nexus_DragEnter(object sender, DragEventArgs e) => Window?.Nexus_DragEnter(sender, e);
    void Nexus_DragLeave(object sender, DragEventArgs e) => Window?.Nexus_DragLeave(sender, e);
    void Nexus_DragOver(object sender, DragEventArgs e) => Window?.Nexus_DragOver(sender, e);
    void Nexus_Drop(object sender, DragEventArgs e) => Window?.Nexus_Drop(sender, e);
    void Nexus_Reset_Click(object sender, RoutedEventArgs e) => Window?.Nexus_Reset_Click(sender, e);
    void Start11_DragEnter(object sender, DragEventArgs e) => Window?.Start11_DragEnter(sender, e);
    void Start11_DragLeave(object sender, DragEventArgs e) => Window?.Start11_DragLeave(sender, e);
    void Start11_DragOver(object sender, DragEventArgs e) => Window?.Start11_DragOver(sender, e);
    void Start11_Drop(object sender, DragEventArgs e) => Window?.Start11_Drop(sender, e);
    void Start11_Reset_Click(object sender, RoutedEventArgs e) => Window?.Start11_Reset_Click(sender, e);
    void PortableDock_DragEnter(object sender, DragEventArgs e) => Window?.PortableDock_DragEnter(sender, e);
    void PortableDock_DragLeave(object sender, DragEventArgs e) => Window?.PortableDock_DragLeave(sender, e);
    void PortableDock_DragOver(object sender, DragEventArgs e) => Window?.PortableDock_DragOver(sender, e);
    void PortableDock_Drop(object sender, DragEventArgs e) => Window?.PortableDock_Drop(sender, e);
    void PortableDock_Reset_Click(object sender, RoutedEventArgs e) => Window?.PortableDock_Reset_Click(sender, e);
    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        // A switch ends the process itself with its result: closing a test window must not end it
        // first with exit code 0. The normal start below again ends when its last window closes.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Exits 0 only when GetConsoleWindow reports no console, so the test passes for a process
        // started without a console window.
        if(e.Args.Length == 1 && e.Args[0] == "--console-self-test") { Shutdown(GetConsoleWindow() == IntPtr.Zero ? 0 : 1); return; }
        if(e.Args.Length == 1 && e.Args[0] == "--titlebar-self-test") {
            // A fresh folder named from a GUID in the temp path gives each run its own root. The
            // variable is set before the window is built, so anything the window reads from it
            // during construction already sees that folder.
            var root = Path.Combine(Path.GetTempPath(), "IconChangerTitleBar-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", root);
            // The window is fully transparent, off-screen, kept out of the taskbar and not
            // activated, so it can be shown and themed without appearing to the user.
            var test = new MainWindow { Opacity = 0, ShowInTaskbar = false, ShowActivated = false, Left = -10000, Top = -10000 };
            test.Show();
            // The test expects index 2 of the theme selector to give a dark title bar and index 1
            // a light one. Both checks must hold for exit code 0.
            test.ThemeSelector.SelectedIndex = 2;
            bool dark = WindowTitleBar.IsDark(test);
            test.ThemeSelector.SelectedIndex = 1;
            bool light = !WindowTitleBar.IsDark(test);
            test.Close();
            // Deletes the settings that the theme changes may have saved, so the test leaves no
            // file behind.
            AppSettingsStore.Delete();
            Shutdown(dark && light ? 0 : 1);
            return;
        }
        // This pairs with the read test below and must run first in a separate process. The single
        // & evaluates both sides, so Save is attempted even when the app is not portable. The exit
        // code is 0 only if the app is portable and Save returns true.
        if(e.Args.Length == 2 && e.Args[0] == "--portable-settings-write-self-test") { Shutdown(AppPaths.IsPortable & AppSettingsStore.Save(new AppSettings { ThemeIndex = 2, LanguageIndex = 1, IncludeSubfolders = true, LastShortcutFolder = e.Args[1], LastFolderRoot = e.Args[1] }) ? 0 : 1); return; }
        if(e.Args.Length == 2 && e.Args[0] == "--portable-settings-read-self-test") {
            var settings = AppSettingsStore.Load();
            // Every value checked here is one the write test stored: theme 2, language 1,
            // subfolders on, and both folder fields equal to the same argument. The settings file
            // is deleted whether or not the check passes.
            bool ok = AppPaths.IsPortable && settings.ThemeIndex == 2 && settings.LanguageIndex == 1 && settings.IncludeSubfolders
                && settings.LastShortcutFolder == e.Args[1] && settings.LastFolderRoot == e.Args[1];
            AppSettingsStore.Delete();
            Shutdown(ok ? 0 : 1);
            return;
        }
        // Expects the shortcut path and then the icon path. Any exception from setting the icon or
        // from refreshing the shell turns into exit code 1.
        if(e.Args.Length == 3 && e.Args[0] == "--set-icon") {
            try { ShortcutService.SetIcon(e.Args[1], e.Args[2]); ShortcutService.RefreshShellIcons(); Shutdown(0); }
            catch { Shutdown(1); }
            return;
        }
        // The second argument is a full icon location string. The undo test below shows its form,
        // for example "before.ico,2". Only the given shortcut's icon is refreshed, unlike the
        // argument-less refresh used by --set-icon.
        if(e.Args.Length == 3 && e.Args[0] == "--restore-icon-location") { try { ShortcutService.SetIconLocation(e.Args[1], e.Args[2]); ShortcutService.RefreshShellIcons(e.Args[1]); Shutdown(0); } catch { Shutdown(1); } return; }
        if(e.Args.Length == 2 && e.Args[0] == "--undo-self-test") {
            try {
                // A .url file is used because its icon is stored as plain IconFile and IconIndex
                // lines.
                Directory.CreateDirectory(e.Args[1]); var temp = Path.Combine(e.Args[1], "undo.url");
                // With IconFile=before.ico and IconIndex=2, GetIconLocation is expected to return
                // "before.ico,2". After SetIcon with "after.ico" it is expected to return
                // "after.ico,0", so setting an icon resets the index to 0. SetIconLocation with
                // the saved string must then bring back "before.ico,2" exactly.
                File.WriteAllLines(temp, ["[InternetShortcut]", "URL=https://example.invalid", "IconFile=before.ico", "IconIndex=2"]);
                var before = ShortcutService.GetIconLocation(temp); ShortcutService.SetIcon(temp, "after.ico"); var changed = ShortcutService.GetIconLocation(temp);
                ShortcutService.SetIconLocation(temp, before);
                Shutdown(before == "before.ico,2" && changed == "after.ico,0" && ShortcutService.GetIconLocation(temp) == before ? 0 : 1);
            } catch { Shutdown(1); } return;
        }
        // At least two arguments are accepted, and any beyond the shortcut path are ignored. An
        // empty icon path is passed to the same call that --set-shortcut-icon uses with a real
        // path.
        if(e.Args.Length >= 2 && e.Args[0] == "--reset-shortcut") {
            try { TargetService.SetShortcutIcon(e.Args[1], string.Empty); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        // The argument names a text file that lists one shortcut path per line.
        if(e.Args.Length == 2 && e.Args[0] == "--reset-shortcuts-file") {
            bool failed = false;
            try {
                foreach(string shortcut in File.ReadAllLines(e.Args[1])) {
                    // A failure on one shortcut is only recorded, so the remaining shortcuts are
                    // still processed. The exit code becomes 1 if any entry failed.
                    try { TargetService.SetShortcutIcon(shortcut, string.Empty); }
                    catch { failed = true; }
                }
                // The shell is refreshed once after the whole list, not once per shortcut. The
                // list file is then deleted. If reading or deleting the file throws, the outer
                // catch exits with 1 even though some icons may already have been changed.
                ShellService.RefreshIcons();
                File.Delete(e.Args[1]);
                Shutdown(failed ? 1 : 0);
            } catch { Shutdown(1); }
            return;
        }
        // As with --reset-shortcut, extra arguments after the icon path are ignored.
        if(e.Args.Length >= 3 && e.Args[0] == "--set-shortcut-icon") {
            try { TargetService.SetShortcutIcon(e.Args[1], e.Args[2]); ShellService.RefreshIcons(); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        // Folder path first, then icon path. After the change, the shell refresh runs before the
        // success exit.
        if(e.Args.Length == 3 && e.Args[0] == "--set-folder-icon") {
            try { TargetService.SetFolderIcon(e.Args[1], e.Args[2]); ShellService.RefreshIcons(); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 2 && e.Args[0] == "--reset-folder-icon") {
            try { TargetService.RemoveFolderIcon(e.Args[1]); ShellService.RefreshIcons(); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        // The machine-shell and drive commands below pass both arguments straight through and
        // request no shell refresh afterwards, unlike the folder and shortcut commands.
        if(e.Args.Length == 3 && e.Args[0] == "--set-machine-shell-icon") {
            try { TargetService.SetMachineShellIcon(e.Args[1], e.Args[2]); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 3 && e.Args[0] == "--reset-machine-shell-icon") {
            try { TargetService.ResetMachineShellIcon(e.Args[1], e.Args[2]); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 3 && e.Args[0] == "--set-drive-icon") {
            try { TargetService.SetDriveIcon(e.Args[1], e.Args[2]); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 3 && e.Args[0] == "--reset-drive-icon") {
            try { TargetService.ResetDriveIcon(e.Args[1], e.Args[2]); Shutdown(0); } catch { Shutdown(1); }
            return;
        }
        // The builder self-test computes its own exit code, which is passed to Shutdown unchanged.
        if(e.Args.Length == 2 && e.Args[0] == "--builder-self-test") { Shutdown(PackageBuilder.BuilderSelfTest.Run(e.Args[1])); return; }
        if(e.Args.Length == 1 && e.Args[0] == "--drive-targets-self-test") {
            try {
                // Builds the expected ids from the first letter of each drive root. For example,
                // "c:\" becomes "drive:C". The comparison ignores case, and an empty drive list
                // fails the test.
                var expected = DriveInfo.GetDrives().Select(x => "drive:" + x.Name.Substring(0, 1).ToUpperInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var actual = TargetService.LoadSystemTargets().Where(x => x.Kind == IconTargetKind.Drive).Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                Shutdown(expected.Count > 0 && expected.SetEquals(actual) ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 2 && e.Args[0] == "--suggestions-self-test") {
            try {
                string root = e.Args[1];
                Directory.CreateDirectory(root);
                // Points the suggestion code at the test folder before any lookups, so the
                // mapping, usage and assignment records written later in this test use that root
                // if they read the variable.
                Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", root);
                // Each name is written as a one-byte file directly in the root. The checks below
                // compare only file names.
                foreach(string name in new[] { "Documents-Blue.ico", "Documents-Blue.png", "Papierkorb-Leer.png", "WordDocument.ico", "FolderOpen.ico",
                    "FolderClosed.ico", "LiveFolder-Front.ico", "LiveFolder-Back.ico", "Nexus-Calculator.ico", "Nexus-Calculator.png", "Start11-Calculator.png",
                    "Manifest-Special.ico", "app-synology-drive-client.ico", "app-windows-recovery-drive.ico", "app-onlyoffice-desktop-editors.ico",
                    "app-adobe-lightroom.ico", "app-snipping-tool.ico", "app-wingetui.ico", "app-msword.ico" })
                    File.WriteAllBytes(Path.Combine(root, name), [0]);
                // Each target is built by the Target helper at the end of OnStartup, as a
                // ShellRegistry target with language set through SetLanguage(false).
                var targets = new[] { Target("system:documents", "Dokumente", "Documents"), Target("system:recycle-empty", "Papierkorb leer", "Recycle Bin Empty"),
                    Target("filetype:.docx", "Word-Dokument (.docx)", "Word document (.docx)"), Target("system:folder-open", "Ordner geöffnet", "Open folder"),
                    Target("system:live-folder-front", "Live Folder Vorderseite", "Live Folder front"), Target("system:live-folder-back", "Live Folder Rückseite", "Live Folder back") };
                // The Nexus item points at test registry paths and the Start11 item at calc.exe.
                // Neither is read or written here; they only give Find something to match names
                // against.
                var nexus = new NexusDockItem { Id = "nexus:calculator", RootSubKey = @"Software\Test", RegistrySubKey = @"Software\Test\Nexus",
                    RegistryValueName = "IconPath", RegistryValueKind = Microsoft.Win32.RegistryValueKind.String, Name = "Nexus Calculator", IconPath = "old.ico" };
                var start11 = new Start11Item { Id = "start11:calculator", GroupId = "tools", GroupName = "Tools", Target = "calc.exe", TileKey = "Start11Calculator", Name = "Calculator" };
                // Both flags are false here. The cross-format run below sets the first flag to
                // true.
                var found = IconSuggestionService.Find(root, false, false, [], [("System", "System", targets)], [nexus], [start11]);
                // Each listed target must receive a suggestion with the given file name, compared
                // without case. The Nexus item must get the .png and never the .ico of the same
                // name, and the Start11 item must get its .png.
                bool expectedApps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["system:documents"] = "Documents-Blue.ico", ["system:recycle-empty"] = "Papierkorb-Leer.png", ["filetype:.docx"] = "WordDocument.ico",
                    ["system:folder-open"] = "FolderOpen.ico", ["system:live-folder-front"] = "LiveFolder-Front.ico", ["system:live-folder-back"] = "LiveFolder-Back.ico"
                }.All(pair => found.Any(x => x.Target is { } target && target.Id.Equals(pair.Key, StringComparison.OrdinalIgnoreCase) && x.FileName.Equals(pair.Value, StringComparison.OrdinalIgnoreCase)))
                    && found.Any(x => x.NexusTarget?.Id == nexus.Id && x.FileName.Equals("Nexus-Calculator.png", StringComparison.OrdinalIgnoreCase))
                    && found.Where(x => x.NexusTarget?.Id == nexus.Id).All(x => !x.FileName.Equals("Nexus-Calculator.ico", StringComparison.OrdinalIgnoreCase))
                    && found.Any(x => x.Start11Target?.Id == start11.Id && x.FileName.Equals("Start11-Calculator.png", StringComparison.OrdinalIgnoreCase));
                // The checks are: at most three suggestions and at most one selected per
                // TargetKey; no two selected suggestions share a SourceHash; "Open folder" is
                // never offered FolderClosed.ico; and Documents-Blue.png appears nowhere, although
                // its .ico twin is expected for Documents.
                bool limits = found.GroupBy(x => x.TargetKey).All(group => group.Count() <= 3 && group.Count(x => x.IsSelected) <= 1)
                    && found.Where(x => x.IsSelected).Select(x => x.SourceHash).Distinct(StringComparer.OrdinalIgnoreCase).Count() == found.Count(x => x.IsSelected)
                    && found.Where(x => x.Target?.Id == "system:folder-open").All(x => !x.FileName.Equals("FolderClosed.ico", StringComparison.OrdinalIgnoreCase))
                    && found.All(x => !x.FileName.Equals("Documents-Blue.png", StringComparison.OrdinalIgnoreCase));
                // These shortcut paths are never created on disk. Only their names and paths are
                // passed to Find.
                var shortcuts = new[]
                {
                    new ShortcutItem { Name = "Lightroom", Path = Path.Combine(root, "OneDrive", "Desktop", "Lightroom.lnk") },
                    new ShortcutItem { Name = "MIXO", Path = Path.Combine(root, "OneDrive", "Desktop", "MIXO.lnk") },
                    new ShortcutItem { Name = "Snipping Tool", Path = Path.Combine(root, "OneDrive", "Desktop", "Snipping Tool.lnk") },
                    new ShortcutItem { Name = "UniGetUI", Path = Path.Combine(root, "OneDrive", "Desktop", "UniGetUI.lnk") },
                    new ShortcutItem { Name = "Word", Path = Path.Combine(root, "OneDrive", "Desktop", "Word.lnk") }
                };
                var shortcutFound = IconSuggestionService.Find(root, false, false, shortcuts, []);
                // Lightroom, Snipping Tool and UniGetUI must each get exactly their own app icon
                // and nothing else. The UniGetUI shortcut must match app-wingetui.ico even though
                // the two names differ. Word must have app-msword.ico at rank 1, and MIXO must get
                // no suggestion at all.
                bool allKinds = expectedApps && limits && shortcutFound.Where(x => x.Shortcut?.Name == "Lightroom").All(x => x.FileName.Equals("app-adobe-lightroom.ico", StringComparison.OrdinalIgnoreCase))
                    && shortcutFound.Any(x => x.Shortcut?.Name == "Lightroom" && x.FileName.Equals("app-adobe-lightroom.ico", StringComparison.OrdinalIgnoreCase))
                    && shortcutFound.Where(x => x.Shortcut?.Name == "Snipping Tool").All(x => x.FileName.Equals("app-snipping-tool.ico", StringComparison.OrdinalIgnoreCase))
                    && shortcutFound.Any(x => x.Shortcut?.Name == "Snipping Tool" && x.FileName.Equals("app-snipping-tool.ico", StringComparison.OrdinalIgnoreCase))
                    && shortcutFound.Where(x => x.Shortcut?.Name == "UniGetUI").All(x => x.FileName.Equals("app-wingetui.ico", StringComparison.OrdinalIgnoreCase))
                    && shortcutFound.Any(x => x.Shortcut?.Name == "UniGetUI" && x.FileName.Equals("app-wingetui.ico", StringComparison.OrdinalIgnoreCase))
                    && shortcutFound.Any(x => x.Shortcut?.Name == "Word" && x.Rank == 1 && x.FileName.Equals("app-msword.ico", StringComparison.OrdinalIgnoreCase))
                    && shortcutFound.All(x => x.Shortcut?.Name != "MIXO");

                // Two files with the same base name are placed in separate ico and png subfolders.
                string icoRoot = Path.Combine(root, "CrossFormat", "ico");
                string pngRoot = Path.Combine(root, "CrossFormat", "png");
                Directory.CreateDirectory(icoRoot);
                Directory.CreateDirectory(pngRoot);
                File.WriteAllBytes(Path.Combine(icoRoot, "Documents-Cross.ico"), [0]);
                File.WriteAllBytes(Path.Combine(pngRoot, "Documents-Cross.png"), [0]);
                // With the first flag set to true, the .png twin must not be suggested.
                var filteredCross = IconSuggestionService.Find(root, true, false, [], [("System", "System", targets)]);
                allKinds = allKinds && filteredCross.All(x => !x.FileName.Equals("Documents-Cross.png", StringComparison.OrdinalIgnoreCase));

                // A mapping file in the root assigns Manifest-Special.ico to system:documents.
                // That entry must then come first, be selected and score exactly 120. The file is
                // left in place for the remaining checks in this run.
                File.WriteAllText(Path.Combine(root, "icon-mapping.json"), """{"mappings":{"system:documents":"Manifest-Special.ico"}}""");
                var catalog = IconSuggestionService.Find(root, false, false, [], [("System", "System", targets)]);
                allKinds = allKinds && catalog.Any(x => x.Target?.Id == "system:documents" && x.Rank == 1 && x.IsSelected
                    && x.FileName.Equals("Manifest-Special.ico", StringComparison.OrdinalIgnoreCase) && x.Score == 120);

                // Records Documents-Blue.ico as used under another key. When the set from
                // UsedHashes is passed to Find, that file must disappear from every suggestion.
                SuggestionUsageStore.Record("occupied:test", Path.Combine(root, "Documents-Blue.ico"));
                var reused = IconSuggestionService.Find(root, false, false, [], [("System", "System", targets)], [nexus], [start11], SuggestionUsageStore.UsedHashes());
                allKinds = allKinds && reused.All(x => !x.FileName.Equals("Documents-Blue.ico", StringComparison.OrdinalIgnoreCase));

                // Once Documents has a stored assignment, ExcludeManagedSuggestionTargets must
                // remove it from the single group in the scope.
                AssignmentStore.Record(targets[0], Path.Combine(root, "Documents-Blue.ico"));
                var scope = IconChanger2026.MainWindow.ExcludeManagedSuggestionTargets(new IconSuggestionScope("System", [], [("System", "System", targets)], [], []));
                allKinds = allKinds && scope.Groups.Single().Targets.All(x => x.Id != targets[0].Id);
                // On failure, writes one tab-separated line per suggestion (target id or shortcut
                // name, file name, score) into the test root for diagnosis.
                if(!allKinds)
                    File.WriteAllLines(Path.Combine(root, "suggestions-self-test.txt"), found.Select(x => $"{x.Target?.Id}\t{x.FileName}\t{x.Score}")
                        .Concat(shortcutFound.Select(x => $"shortcut:{x.Shortcut?.Name}\t{x.FileName}\t{x.Score}")));
                // expectedApps and limits are already part of allKinds, so this condition equals
                // allKinds alone.
                Shutdown(expectedApps && limits && allKinds ? 0 : 1);
            }
            catch(Exception exception)
            {
                // The inner catch discards errors from writing the error file, so that Shutdown(1)
                // is always reached.
                try { File.WriteAllText(Path.Combine(e.Args[1], "suggestions-self-test-error.txt"), exception.ToString()); } catch { }
                Shutdown(1);
            }
            return;
        }
        // Windows are constructed but not shown. Because the shutdown mode is explicit, closing
        // them does not end the process before Shutdown sets the result.
        if(e.Args.Length == 1 && e.Args[0] == "--ui-smoke-test") {
            try {
                var window = new MainWindow();
                var importWindow = new ProfileImportWindow("Test", string.Empty, [], false);
                // Passes when the import grid's row background and foreground are solid brushes of
                // different colours, and the application resources hold entries keyed by the
                // DataGrid row, cell and column header types.
                bool darkUi = importWindow.ImportGrid.RowBackground is System.Windows.Media.SolidColorBrush background
                    && importWindow.ImportGrid.Foreground is System.Windows.Media.SolidColorBrush foreground
                    && background.Color != foreground.Color
                    && Application.Current.Resources.Contains(typeof(System.Windows.Controls.DataGridRow))
                    && Application.Current.Resources.Contains(typeof(System.Windows.Controls.DataGridCell))
                    && Application.Current.Resources.Contains(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
                var suggestionWindow = new IconSuggestionWindow([], false);
                suggestionWindow.Close(); importWindow.Close(); window.Close(); Shutdown(darkUi ? 0 : 1);
            }
            catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 1 && e.Args[0] == "--suggestion-scope-self-test") {
            // Each primary tab owns exactly its visible icon system.
            try {
                var window = new MainWindow();
                // Selects a tab and then evaluates the scope the window reports for it. The ==
                // checks below compare references, so the scope must return the window's own
                // collections, not copies.
                bool Check(System.Windows.Controls.TabItem tab, Func<IconSuggestionScope, bool> predicate) { window.MainTabs.SelectedItem = tab; return predicate(window.GetIconSuggestionScope()); }
                // The Shortcuts, Nexus and Start11 tabs must carry only their own items. Every
                // other tab must yield exactly one group, and the IconPackager group is recognised
                // by its Category.
                bool ok = Check(window.ShortcutsTab, x => x.Shortcuts == window.Shortcuts && !x.Groups.Any() && !x.NexusTargets.Any() && !x.Start11Targets.Any())
                    && Check(window.FoldersTab, x => !x.Shortcuts.Any() && x.Groups.Count() == 1 && x.Groups.Single().Targets == window.FolderTargets)
                    && Check(window.NexusTab, x => x.NexusTargets == window.NexusTargets && !x.Groups.Any())
                    && Check(window.Start11Tab, x => x.Start11Targets == window.Start11Targets && !x.Groups.Any())
                    && Check(window.IconPackagerTab, x => x.Groups.Count() == 1 && x.Groups.Single().Category == "IconPackager")
                    && Check(window.SystemTab, x => x.Groups.Count() == 1 && x.Groups.Single().Targets == window.SystemTargets)
                    && Check(window.AppsTab, x => x.Groups.Count() == 1 && x.Groups.Single().Targets == window.AppTargets)
                    && Check(window.FileTypesTab, x => x.Groups.Count() == 1 && x.Groups.Single().Targets == window.FileTypeTargets);
                window.Close();
                Shutdown(ok ? 0 : 1);
            } catch { Shutdown(1); } return;
        }
        if(e.Args.Length == 1 && e.Args[0] == "--suggestion-selection-self-test") {
            try {
                // Two suggestions for the same TargetKey, with only the first selected.
                var first = Item(1, true); var second = Item(2, false);
                var window = new IconSuggestionWindow([first, second], false);
                // Selecting the second item after the window is built must clear the first one,
                // leaving one selection per target.
                second.IsSelected = true;
                bool ok = second.IsSelected && !first.IsSelected;
                window.Close(); Shutdown(ok ? 0 : 1);
            } catch { Shutdown(1); }
            return;
            // A static local function declared after the return is still callable from the try
            // block above it.
            static IconSuggestionItem Item(int rank, bool selected) => new() {
                Kind = IconSuggestionKind.WindowsTarget, Group = "System", TargetName = "Documents", IconPath = $"candidate-{rank}.ico",
                Confidence = "Test", Reason = "Test", Score = 100 - rank, Rank = rank, TargetKey = "system:documents", SourceHash = $"HASH-{rank}", IsSelected = selected
            };
        }
        if(e.Args.Length == 1 && e.Args[0] == "--admin-unlocked-self-test") {
            try {
                var window = new MainWindow();
                // A freshly constructed window must have every secondary tab and the profile and
                // suggestion buttons enabled.
                bool ok = window.FoldersTab.IsEnabled && window.NexusTab.IsEnabled && window.Start11Tab.IsEnabled && window.IconPackagerTab.IsEnabled && window.SystemTab.IsEnabled
                    && window.AppsTab.IsEnabled && window.FileTypesTab.IsEnabled
                    && window.ExportProfileButton.IsEnabled && window.ImportProfileButton.IsEnabled && window.SuggestIconsButton.IsEnabled;
                window.Close(); Shutdown(ok ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 1 && e.Args[0] == "--targets-smoke-test") {
            try {
                // Passes only when at least 20 system targets are loaded.
                Shutdown(TargetService.LoadSystemTargets().Count >= 20 ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 2 && e.Args[0] == "--folder-browser-self-test") {
            try {
                string root = e.Args[1]; Directory.CreateDirectory(root);
                // Visible gets a child folder of its own. Hidden and System get only the Hidden
                // and System attributes respectively.
                string visible = Directory.CreateDirectory(Path.Combine(root, "Visible")).FullName;
                Directory.CreateDirectory(Path.Combine(visible, "SecondLevel"));
                var hidden = Directory.CreateDirectory(Path.Combine(root, "Hidden"));
                var system = Directory.CreateDirectory(Path.Combine(root, "System"));
                hidden.Attributes |= FileAttributes.Hidden;
                system.Attributes |= FileAttributes.System;
                // The ids of both the System and the Hidden folder are passed as known targets.
                var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    { FolderBrowserService.TargetId(system.FullName), FolderBrowserService.TargetId(hidden.FullName) };
                var found = FolderBrowserService.EnumerateVisibleChildren(root, targets).Select(Path.GetFileName).ToArray();
                // The result must be exactly System then Visible, in that order and ignoring case.
                // The Hidden folder must be left out even though its id is in the set.
                Shutdown(found.SequenceEqual(["System", "Visible"], StringComparer.OrdinalIgnoreCase) ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        // The first argument is a subkey under HKEY_CURRENT_USER, and the whole key is deleted on
        // every exit path of this test.
        if(e.Args.Length == 3 && e.Args[0] == "--nexus-self-test") {
            string key = e.Args[1];
            try {
                string work = e.Args[2];
                Directory.CreateDirectory(work);
                // Keep test backups under the temporary test root; never touch the user's app data.
                NexusService.UseTestDataRoot(Path.Combine(work, "data"));
                string original = Path.Combine(work, "original.ico"), replacement = Path.Combine(work, "replacement.ico");
                File.WriteAllBytes(original, [0]); File.WriteAllBytes(replacement, [0]);
                // Creates one dock item whose IconPath holds the original icon file. LoadItems
                // must find exactly this entry, labelled "Test entry".
                using(var item = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key + @"\WorkShelf\Docks\Dock1\Item1", true)!) {
                    item.SetValue("Label", "Test entry");
                    item.SetValue("IconPath", original, Microsoft.Win32.RegistryValueKind.String);
                }
                var items = NexusService.LoadItems(key);
                if(items.Count != 1 || items[0].Name != "Test entry") { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false); Shutdown(1); return; }
                // Backup restores the exact icon that existed before the replace/restore cycle.
                string? backup = NexusService.CreateFullBackup(key);
                // Without a backup the later restore step cannot be checked, so a missing backup
                // goes to the catch and the test fails.
                if(backup == null) throw new InvalidOperationException("Full backup was not created.");
                // Reads IconPath again from the registry key of the loaded item, so every check
                // sees the live value.
                string? Value() { using var item = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(items[0].RegistrySubKey); return item?.GetValue("IconPath") as string; }
                // First cycle: apply the replacement, then restore the full backup, which must
                // bring the original back.
                NexusService.Apply(items[0], replacement);
                bool applied = Value() == replacement;
                NexusService.RestoreFullBackup(backup);
                bool backupRestored = Value() == original;
                // Second cycle: apply the replacement again, then the per-item Restore must also
                // return the original path.
                NexusService.Apply(items[0], replacement);
                bool restored = NexusService.Restore(items[0]) && Value() == original;
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
                Shutdown(applied && backupRestored && restored ? 0 : 1);
            }
            catch(Exception exception)
            {
                // Recreates the work folder before writing the error file, then removes the test
                // key. Any failure in this cleanup is ignored so the process still exits with 1.
                try { Directory.CreateDirectory(e.Args[2]); File.WriteAllText(Path.Combine(e.Args[2], "nexus-self-test-error.txt"), exception.ToString()); Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false); }
                catch { }
                Shutdown(1);
            }
            return;
        }
        if(e.Args.Length == 1 && e.Args[0] == "--filetypes-self-test") {
            try {
                // Strips the "filetype:" prefix from each id, so "filetype:.docx" becomes ".docx".
                var found = TargetService.LoadFileTypeTargets().Select(x => x.Id["filetype:".Length..]).ToHashSet(StringComparer.OrdinalIgnoreCase);
                string[] expected = [".txt", ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".pptx", ".pptm", ".ppsx", ".potx"];
                // All listed text and Office extensions must be present, and .exe must be absent.
                Shutdown(expected.All(found.Contains) && !found.Contains(".exe") ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 2 && e.Args[0] == "--start11-backup-self-test") {
            // The backup file must yield at least one item, and each item must have a non-blank
            // group name and tile key.
            try { var items = Start11Service.LoadBackup(e.Args[1]); Shutdown(items.Count > 0 && items.All(x => !string.IsNullOrWhiteSpace(x.GroupName) && !string.IsNullOrWhiteSpace(x.TileKey)) ? 0 : 1); }
            catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 2 && e.Args[0] == "--start11-dump") {
            // Writes one line per Start11 item: group, name, tile key and icon path, separated by
            // tabs.
            try { File.WriteAllLines(e.Args[1], Start11Service.LoadItems().Select(x => $"{x.GroupName}\t{x.Name}\t{x.TileKey}\t{x.IconPath}")); Shutdown(0); }
            catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 3 && e.Args[0] == "--start11-self-test") {
            // Both names are declared outside the try so the local Value function can capture
            // tileKey. The catch cleans up through e.Args[1] directly.
            string? root = null, tileKey = null;
            try {
                root = e.Args[1];
                string work = e.Args[2];
                Directory.CreateDirectory(work);
                // Points the service at the test registry root and at a data folder under the work
                // folder.
                Start11Service.UseTestContext(root, Path.Combine(work, "data"));
                string original = Path.Combine(work, "original.png"), replacement = Path.Combine(work, "replacement.png");
                File.WriteAllBytes(original, [0]); File.WriteAllBytes(replacement, [0]);
                string? Value(string child)
                {
                    using var item = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(root + child);
                    return item?.GetValue(tileKey) as string;
                }
                // One group, GRP1, named "Testgruppe", which has one entry pointing at a shortcut
                // path under %APPDATA%.
                using(var groups = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(root + @"\Groups11", true)!)
                    groups.SetValue("0", "GRP1|Testgruppe|0", Microsoft.Win32.RegistryValueKind.String);
                using(var contents = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(root + @"\GroupContents11\GRP1", true)!)
                    contents.SetValue("0", @"%APPDATA%\Test\Demo.lnk|-1|0|0", Microsoft.Win32.RegistryValueKind.String);
                // The tile key is the entry's path with each backslash replaced by an underscore:
                // "%APPDATA%\Test\Demo.lnk" becomes "%APPDATA%_Test_Demo.lnk". The custom tile
                // value under that key holds the original icon.
                tileKey = @"%APPDATA%_Test_Demo.lnk";
                using(var start8 = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(root + @"\Start8\CustomTiles", true)!)
                    start8.SetValue(tileKey, original, Microsoft.Win32.RegistryValueKind.String);
                var items = Start11Service.LoadItems();
                // Exactly one item must load, and it must carry the group name taken from the
                // Groups11 value. Otherwise the registry tree is removed and the test exits with
                // 1.
                if(items.Count != 1 || items[0].GroupName != "Testgruppe") { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(root, false); Shutdown(1); return; }
                string? backup = Start11Service.CreateFullBackup();
                Start11Service.Apply(items[0], replacement);
                bool applied = Value(@"\Start8\CustomTiles") == replacement;
                // Restore must report success and put the original path back under the same tile
                // key. The backup only has to exist for a pass.
                bool restored = Start11Service.Restore(items[0]) && Value(@"\Start8\CustomTiles") == original;
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(root, false);
                Shutdown(backup != null && applied && restored ? 0 : 1);
            }
            catch { try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(e.Args[1], false); } catch { } Shutdown(1); }
            return;
        }
        if(e.Args.Length == 2 && e.Args[0] == "--filetypes-dump") {
            try { File.WriteAllLines(e.Args[1], TargetService.LoadFileTypeTargets().Select(x => x.Id["filetype:".Length..])); Shutdown(0); }
            catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 3 && e.Args[0] == "--profile-self-test") {
            try {
                var targets = TargetService.LoadSystemTargets();
                // Records the first system target with the icon path from the first argument, then
                // exports a profile to the second argument and inspects it against the same
                // targets.
                ProfileCatalog.Record(targets[0], e.Args[1]);
                ProfileService.Export(e.Args[2], "Self test", "Roundtrip");
                var (_, preview) = ProfileService.Inspect(e.Args[2], targets, [], [], [], false);
                // Passes only when the inspection preview has exactly one row and that row is
                // selected.
                Shutdown(preview.Count == 1 && preview[0].IsSelected ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 1 && e.Args[0] == "--control-panel-targets-self-test") {
            try {
                var targets = TargetService.LoadControlPanelTargets();
                var machine = TargetService.LoadSystemTargets().Where(x => x.Id.StartsWith("machine-shell:livefolder-", StringComparison.OrdinalIgnoreCase)).ToList();
                // Control panel ids must be non-empty and unique, ignoring case. Every
                // ShellRegistry entry must live under the per-user Explorer CLSID key. Exactly
                // three machine-shell live folder targets must exist, each with a distinct
                // registry value name.
                bool ok = targets.Count > 0 && targets.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == targets.Count
                    && targets.Where(x => x.Kind == IconTargetKind.ShellRegistry)
                        .All(x => x.RegistrySubKey.StartsWith(@"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\", StringComparison.OrdinalIgnoreCase))
                    && machine.Count == 3 && machine.Select(x => x.RegistryValueName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 3;
                Shutdown(ok ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 3 && e.Args[0] == "--builder-editions-self-test") {
            int result = 1;
            try {
                Directory.CreateDirectory(e.Args[2]);
                // Clears builder records before and after the run, so that the exported counts
                // depend only on the three records made here.
                ProfileCatalog.ClearBuilder();
                ProfileCatalog.RecordBuilderShortcut(Path.Combine(e.Args[2], "Demo.lnk"), "Demo", e.Args[1]);
                var catalog = TargetService.LoadSystemTargets();
                var thisPc = catalog.First(x => x.Id == "system:thispc");
                // Picks the first catalog target other than This PC, Network, the user-files
                // folder and the two recycle bin states.
                var generic = catalog.First(x => x.Id != "system:thispc" && x.Id != "system:network" && x.Id != "system:userfiles"
                    && x.Id != "system:recycle-empty" && x.Id != "system:recycle-full");
                ProfileCatalog.RecordBuilder(thisPc, e.Args[1]);
                ProfileCatalog.RecordBuilder(generic, e.Args[1]);
                // One expected edition, which must export all three records (the shortcut, This PC
                // and the generic target) and skip none.
                var expected = new[]
                {
                    ("IconChanger2026", 3, 0)
                };
                bool ok = true;
                foreach(var (edition, exported, skipped) in expected)
                {
                    string output = Path.Combine(e.Args[2], edition + ".icpackage.zip");
                    var exportResult = ProfileService.Export(output, "Builder self test", "", true, edition);
                    ok &= File.Exists(output) && exportResult.Edition == edition && exportResult.ExportedCount == exported && exportResult.SkippedCount == skipped;
                }
                result = ok ? 0 : 1;
            } catch { result = 1; }
            finally { try { ProfileCatalog.ClearBuilder(); } catch { } Shutdown(result); }
            return;
        }
        if(e.Args.Length == 3 && e.Args[0] == "--folder-icon-self-test") {
            try {
                // After setting the icon, CurrentIconPath for a Folder target with that path must
                // name an existing file. After RemoveFolderIcon it must return null.
                TargetService.SetFolderIcon(e.Args[1], e.Args[2]);
                var target = new IconTarget { Id = "self-test", Kind = IconTargetKind.Folder, GermanName = "Test", EnglishName = "Test", Path = e.Args[1] };
                string? current = TargetService.CurrentIconPath(target);
                bool ok = !string.IsNullOrWhiteSpace(current) && File.Exists(current);
                TargetService.RemoveFolderIcon(e.Args[1]);
                Shutdown(ok && TargetService.CurrentIconPath(target) == null ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        if(e.Args.Length == 2 && e.Args[0] == "--assignment-self-test") {
            try {
                var target = new IconTarget { Id = "self-test", Kind = IconTargetKind.Folder, GermanName = "Test", EnglishName = "Test", Path = "test" };
                AssignmentStore.Record(target, e.Args[1]);
                // The stored icon path must match the argument exactly, including case, and the
                // target must be gone after Remove.
                bool ok = string.Equals(AssignmentStore.GetIconPath(target), e.Args[1], StringComparison.Ordinal);
                AssignmentStore.Remove(target);
                Shutdown(ok && !AssignmentStore.Contains(target) ? 0 : 1);
            } catch { Shutdown(1); }
            return;
        }
        // Only the normal start returns to ending the process when the last window closes, since
        // no switch matched.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        // Assigning MainWindow is what makes the Window property, and with it every forwarded
        // event above, resolve to a real window.
        MainWindow = new MainWindow(); MainWindow.Show();
        // Used only by the suggestions self-test to build Shell registry targets.
        // SetLanguage(false) is called on each target before it is returned.
        static IconTarget Target(string id, string germanName, string englishName) {
            var target = new IconTarget { Id = id, Kind = IconTargetKind.ShellRegistry, GermanName = germanName, EnglishName = englishName };
            target.SetLanguage(false);
            return target;
        }
    }
}
