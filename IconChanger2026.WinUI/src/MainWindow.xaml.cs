/*
 * Lists icon targets per category and lets the user assign, reset and undo icons, either live on
 * Windows or into a package draft (Builder mode); it also loads, saves, applies and natively
 * exports packages. Button and navigation handlers call CoreClient on a background thread with
 * Task.Run. Reload then fetches rows for the current _group and CurrentRoot, and
 * ApplyFilterAndRestoreFocus rebuilds the bound Rows collection and reselects the last touched
 * target. UI values such as _english, the root and checkbox states are copied into locals before
 * each background call. SetBusy keeps a nesting count, so overlapping operations keep the overlay
 * up until the last one ends. File and folder pickers go through the shell's COM file dialog.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using IconChanger2026.UiPreview;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Graphics;

namespace IconChanger2026.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reads AssemblyInformationalVersion and keeps the part before the first '+', e.g.
    /// "1.4.0+abc123" gives "1.4.0"; when the attribute is absent the literal fallback is used. The
    /// value is recomputed on each access.
    /// </summary>
    private static string ReleaseVersion => System.Reflection.Assembly.GetExecutingAssembly()
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
        .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "0.97.2 BETA";

    /// <summary>
    /// Builder mode is read straight from the toggle each time, so background lambdas must capture
    /// it into a local first, as the handlers below do.
    /// </summary>
    private bool BuilderMode => BuilderModeToggle.IsOn;

    /// <summary>
    /// Root for the current group: the folder or INI path stored in _roots, else the user profile
    /// for "folders" and the Desktop for any other group, e.g. "system" with no entry resolves to
    /// the Desktop.
    /// </summary>
    private string CurrentRoot => _roots.GetValueOrDefault(_group, _group == "folders"
        ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

    /// <summary>
    /// Tag of the selected navigation item; Reload, LocalizeSection, CurrentRoot and the focus
    /// memory all key on it.
    /// </summary>
    private string _group = "shortcuts";
    /// <summary>
    /// Language flag where false means German; only LanguageOptions_SelectionChanged sets it.
    /// </summary>
    private bool _english;
    /// <summary>
    /// Per-group roots, compared case-insensitively; quickstart and flickdock hold an INI file
    /// path, the other groups a folder.
    /// </summary>
    private readonly Dictionary<string, string> _roots = new(StringComparer.OrdinalIgnoreCase);
    private readonly WindowChromeTheme _windowChrome;
    /// <summary>
    /// Entries for the last change only; each new change replaces the list and Undo_Click clears
    /// it.
    /// </summary>
    private List<UndoEntry> _lastUndo = [];
    /// <summary>
    /// Unfiltered rows from the last Reload; Rows is rebuilt from it by ApplyFilterAndRestoreFocus,
    /// and both hold the same row objects.
    /// </summary>
    private List<WinUiTargetRow> _allRows = [];
    /// <summary>
    /// Last target id touched per group, used to reselect that target after a reload.
    /// </summary>
    private readonly Dictionary<string, string> _lastFocusedTargets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Collection bound to TargetList; it is changed only by ApplyFilterAndRestoreFocus and the
    /// appearance branch of Reload.
    /// </summary>
    public ObservableCollection<WinUiTargetRow> Rows { get; } = [];

    public MainWindow(bool testRun = false)
    {
        // EditorHost and the other named elements exist only after InitializeComponent, so the
        // editor is created afterwards.
        InitializeComponent();
        _editor = new PackageEditor(this);
        EditorHost.Content = _editor;
        // After the editor saves, its file becomes the loaded package and the name and description
        // boxes take the editor's values, so ApplyPackage_Click and the native export can use it.
        _editor.PackageSaved += path =>
        {
            _loadedPackage = path;
            ApplyPackageButton.IsEnabled = true;
            PackageNameBox.Text = _editor.PackageName;
            PackageDescriptionBox.Text = _editor.PackageDescription;
        };
        _windowChrome = new(this, RootGrid);
        // Default roots are set up front so CurrentRoot and Undo_Click find entries for these two
        // groups.
        _roots["shortcuts"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        _roots["folders"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With DarthMode enabled an extra IconPackager navigation item, the native export button
        // and the watermark image are shown; inserting at index 12 needs at least twelve existing
        // menu items.
        if (DarthMode.IsEnabled)
        {
            Navigation.MenuItems.Insert(12, new NavigationViewItem { Content = "IconPackager", Tag = "iconpackager" });
            NativeIconPackagerButton.Visibility = Visibility.Visible;
            ToolTipService.SetToolTip(NativeIconPackagerButton, "Exportiert native .ip / .iptheme-Dateien ohne Änderungen an Windows.");
            DarthWatermark.Visibility = Visibility.Visible;
            DarthImage.Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "darth2.png")));
        }
        // Gets the AppWindow from the window handle and sets the initial size to 1280 × 820
        // pixels.
        AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this))).Resize(new SizeInt32(1280, 820));
        // Runs on every activation, not once: test runs and the package workspace skip it;
        // otherwise it makes sure a category is selected and shows the elevation warning at most
        // once, guarded by _elevationWarningShown.
        Activated += (_, _) =>
        {
            if (testRun)
            {
                return;
            }
            if (WorkspaceOptions.SelectedIndex == 0)
            {
                return;
            }
            if (Navigation.SelectedItem == null)
            {
                Navigation.SelectedItem = Navigation.MenuItems[0];
            }
            if (!_elevationWarningShown && IsAdministrator())
            {
                _elevationWarningShown = true;
                Show(_english
                    ? "Windows blocks drag and drop from Explorer into elevated applications. Start IconChanger normally; protected changes will request administrator approval only when needed."
                    : "Windows blockiert Drag & Drop vom Explorer in erhöhte Anwendungen. Starte IconChanger normal; geschützte Änderungen fragen Administratorrechte nur bei Bedarf an.", InfoBarSeverity.Warning);
            }
        };
    }

    /// <summary>
    /// Switches between the package editor (index 0) and the system view (any other index), showing
    /// one and collapsing the other. The flag skips selection events raised while
    /// LanguageOptions_SelectionChanged rewrites the items, and the null checks cover calls made
    /// before the named elements are assigned.
    /// </summary>
    private void Workspace_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_localizingWorkspace)
        {
            return;
        }
        if (EditorHost is null || Navigation is null || SystemActions is null)
        {
            return;
        }
        bool packageMode = WorkspaceOptions.SelectedIndex == 0;
        EditorHost.Visibility = packageMode ? Visibility.Visible : Visibility.Collapsed;
        Navigation.Visibility = SystemTools.Visibility = SystemActions.Visibility = SystemMetadata.Visibility = packageMode ? Visibility.Collapsed : Visibility.Visible;
        // Entering the system view selects the first category if none is selected, and Reload then
        // fetches rows; in package mode nothing is loaded.
        if (!packageMode && Navigation.SelectedItem == null)
        {
            Navigation.SelectedItem = Navigation.MenuItems[0];
        }
        if (!packageMode)
        {
            Reload();
        }
    }

    /// <summary>
    /// Disables the workspace, language and theme selectors while busy is true and re-enables them
    /// when it is false.
    /// </summary>
    public void EditorBusyChanged(bool busy)
    {
        WorkspaceOptions.IsEnabled = LanguageOptions.IsEnabled = ThemeOptions.IsEnabled = !busy;
    }

    /// <summary>
    /// Writes a JSON report of TestPackage's result plus the workspace index and which panes are
    /// visible; on any exception the report holds only the exception text. The window closes in
    /// every case.
    /// </summary>
    public async Task RunEditorSmokeTest(string package, string report)
    {
        try
        {
            var result = await _editor.TestPackage(package);
            File.WriteAllText(report, JsonSerializer.Serialize(new
            {
                result,
                workspace = WorkspaceOptions.SelectedIndex,
                editorVisible = EditorHost.Visibility == Visibility.Visible,
                navigationVisible = Navigation.Visibility == Visibility.Visible
            }));
        }
        catch (Exception exception)
        {
            File.WriteAllText(report, JsonSerializer.Serialize(new
            {
                error = exception.ToString()
            }));
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// Asks for confirmation, then applies the package file at path for CurrentRoot on a background
    /// thread; returns null on cancel. On success the file becomes the loaded package and the boxes
    /// take the given name and description. Exceptions from the apply are not caught here and reach
    /// the caller, after the busy overlay is released.
    /// </summary>
    public async Task<WinUiApplyResult?> ApplyEditorDraft(string path, string name, string description)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = _english ? "Apply package to Windows?" : "Paket auf Windows anwenden?",
            Content = _english ? "Only this explicitly confirmed action changes Windows. Unavailable targets are ignored." : "Erst diese ausdrücklich bestätigte Aktion ändert Windows. Nicht vorhandene Ziele werden ignoriert.",
            PrimaryButtonText = _english ? "Apply" : "Anwenden",
            CloseButtonText = _english ? "Cancel" : "Abbrechen"
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }
        SetBusy(true, _english ? "Applying package …" : "Paket wird angewendet …");
        try
        {
            var root = CurrentRoot;
            var english = _english;
            // Root and language are copied to locals before Task.Run so the background call sees
            // the values from when the apply started.
            var result = await Task.Run(() => CoreClient.ApplyPackage(path, root, english, false));
            _loadedPackage = path;
            PackageNameBox.Text = name;
            PackageDescriptionBox.Text = description;
            ApplyPackageButton.IsEnabled = true;
            return result;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only items whose Tag is a string change the group; section texts are relabeled before the
    /// rows are reloaded.
    /// </summary>
    private void Navigation_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItemContainer?.Tag is string group)
        {
            _group = group;
            LocalizeSection();
            Reload();
        }
    }

    /// <summary>
    /// Fetches rows for the current group and root in the background and rebuilds the list; does
    /// nothing in the package workspace. As an async void method it returns to its caller at the
    /// first await, so callers continue before rows arrive, and errors are shown in the InfoBar
    /// instead of being thrown.
    /// </summary>
    private async void Reload()
    {
        if (WorkspaceOptions?.SelectedIndex == 0)
        {
            return;
        }
        // The appearance group has no target list: rows are cleared, any open message is closed
        // and the hint points to the wallpaper and cursor buttons.
        if (_group == "appearance")
        {
            _allRows = [];
            Rows.Clear();
            Info.IsOpen = false;
            SectionHint.Text = _group == "appearance"
                ? (_english ? "Use the wallpaper and cursor buttons above." : "Wallpaper und Cursor werden über die Schaltflächen oben ausgewählt.")
                : (_english ? "Load, review, apply or save packages using the buttons above." : "Pakete werden über die Schaltflächen oben geladen, geprüft, angewendet oder gespeichert.");
            return;
        }
        SetBusy(true, _english ? "Loading icons …" : "Icons werden geladen …");
        try
        {
            var group = _group;
            var root = CurrentRoot;
            // The checkbox is read here on the UI thread and passed into the background call as a
            // plain value.
            var recursive = RecursiveBox.IsChecked == true;
            var english = _english;
            var rows = await Task.Run(() => CoreClient.Load(group, root, recursive, english));
            // _allRows is a new list holding the same row objects, so the Start-from-zero edits
            // below show up in it too.
            _allRows = [.. rows];
            // With Builder mode and "Start from zero" both on, rows not assigned in the draft lose
            // their current icon and preview, so only draft assignments appear filled.
            foreach (var row in rows)
            {
                if (BuilderMode && StartZeroBox.IsChecked == true && !row.IsBuilderAssigned)
                {
                    row.CurrentIconPath = null;
                    row.PreviewPath = null;
                }
            }
            ApplyFilterAndRestoreFocus();
            // Rows can also be empty because the unassigned filter hid every row, and this message
            // is shown then as well.
            if (Rows.Count == 0)
            {
                Show(_english ? "No editable targets were found in this category." : "In dieser Kategorie wurden keine bearbeitbaren Ziele gefunden.",
                    InfoBarSeverity.Informational);
            }
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();
    /// <summary>
    /// When DarthMode is on it polls up to 40 times at 100 ms (about four seconds) until the
    /// watermark bitmap reports a pixel width, then writes a JSON report of the mode-dependent UI
    /// state and closes the window. With the mode off the loop never runs and the report is written
    /// at once.
    /// </summary>
    public async Task RunModeSmokeTest(string report)
    {
        for (int wait = 0; DarthMode.IsEnabled && wait < 40; wait++)
        {
            if (((DarthImage.Source as BitmapImage)?.PixelWidth ?? 0) > 0)
            {
                break;
            }
            await Task.Delay(100);
        }
        // Creates the report's folder first so WriteAllText does not fail on a missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(report))!);
        File.WriteAllText(report, JsonSerializer.Serialize(new
        {
            DarthMode.IsEnabled,
            NativeVisible = NativeIconPackagerButton.Visibility == Visibility.Visible,
            HasNavigationItem = Navigation.MenuItems.OfType<NavigationViewItem>().Any(x => (string?)x.Tag == "iconpackager"),
            WatermarkVisible = DarthWatermark.Visibility == Visibility.Visible,
            ImageWidth = (DarthImage.Source as BitmapImage)?.PixelWidth ?? 0
        }));
        Close();
    }
    /// <summary>
    /// The toggle can fire before Rows or TargetList exist; otherwise only the filter is reapplied
    /// to _allRows, without reloading.
    /// </summary>
    private void UnassignedOnly_Toggled(object sender, RoutedEventArgs e)
    {
        if (Rows is null || TargetList is null)
        {
            return;
        }
        ApplyFilterAndRestoreFocus();
    }

    /// <summary>
    /// Rebuilds Rows from _allRows and reselects the last touched target of this group. With the
    /// unassigned filter on, Builder mode keeps rows not assigned in the draft and live mode keeps
    /// rows not customized.
    /// </summary>
    private void ApplyFilterAndRestoreFocus()
    {
        var focusId = _lastFocusedTargets.GetValueOrDefault(_group);
        // Index of the remembered target in the unfiltered list, or -1; it lets a neighbour be
        // found when the filter hides the target.
        var focusedIndex = focusId == null ? -1 : _allRows.FindIndex(x => x.Id.Equals(focusId, StringComparison.OrdinalIgnoreCase));
        IEnumerable<WinUiTargetRow> rows = UnassignedOnlyToggle?.IsOn == true
            ? _allRows.Where(x => BuilderMode ? !x.IsBuilderAssigned : !x.IsCustomized)
            : _allRows;
        Rows.Clear();
        foreach (var row in rows)
        {
            Rows.Add(row);
        }
        if (Rows.Count == 0)
        {
            return;
        }
        var target = focusId == null ? null : Rows.FirstOrDefault(x => x.Id.Equals(focusId, StringComparison.OrdinalIgnoreCase));
        // When the remembered target is filtered out, the nearest visible row after it is taken,
        // else the nearest before it. Example: _allRows A, B, C, D with B remembered and only A
        // and D visible: C is skipped and D is chosen; if only A were visible, the backward search
        // from B yields A.
        if (target == null && focusedIndex >= 0)
        {
            var visibleIds = Rows.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            target = _allRows.Skip(focusedIndex + 1).FirstOrDefault(x => visibleIds.Contains(x.Id))
                ?? _allRows.Take(focusedIndex).Reverse().FirstOrDefault(x => visibleIds.Contains(x.Id));
        }
        if (target is null)
        {
            return;
        }
        TargetList.SelectedItem = target;
        // Scrolling is queued on the dispatcher and focusing is queued again from inside it, so
        // focus is attempted after the scroll request; if ContainerFromItem returns null, no focus
        // is set.
        DispatcherQueue.TryEnqueue(() =>
        {
            TargetList.ScrollIntoView(target, ScrollIntoViewAlignment.Leading);
            DispatcherQueue.TryEnqueue(() => (TargetList.ContainerFromItem(target) as ListViewItem)?.Focus(FocusState.Programmatic));
        });
    }

    /// <summary>
    /// For quickstart and flickdock the root is an INI file picked by the user; other groups pick a
    /// folder, starting at the current root. A cancelled picker leaves _roots unchanged and skips
    /// the reload.
    /// </summary>
    private async void ChooseRoot_Click(object sender, RoutedEventArgs e)
    {
        if (_group is "quickstart" or "flickdock")
        {
            var file = await PickOpenFileAsync([".ini"], _english ? "Select dock configuration" : "Dock-Konfiguration auswählen");
            if (file != null)
            {
                _roots[_group] = file;
                Reload();
            }
            return;
        }
        var path = await PickFolderAsync(CurrentRoot, _english ? "Choose folder" : "Ordner auswählen");
        if (path != null)
        {
            _roots[_group] = path;
            Reload();
        }
    }

    /// <summary>
    /// Opens a package zip as a draft without applying it, records it as the loaded package,
    /// switches to Builder mode and the packages category, and reports how many of its assignments
    /// apply here as Applicable/Assignments.
    /// </summary>
    private async void LoadPackage_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickOpenFileAsync([".zip"], _english ? "Load IconChanger package" : "IconChanger-Paket laden");
        if (file is null)
        {
            return;
        }
        SetBusy(true, _english ? "Loading and checking package …" : "Paket wird geladen und geprüft …");
        try
        {
            var english = _english;
            var package = await Task.Run(() => CoreClient.OpenDraft(file, english));
            _loadedPackage = file;
            ApplyPackageButton.IsEnabled = true;
            PackageNameBox.Text = package.Name;
            PackageDescriptionBox.Text = package.Description;
            // With Builder mode on, later icon changes go to the draft instead of Windows.
            BuilderModeToggle.IsOn = true;
            Navigation.SelectedItem = Navigation.MenuItems.OfType<NavigationViewItem>().First(x => (string?)x.Tag == "packages");
            // _group is also set directly, so the Reload below uses "packages" even when no
            // selection event updates it.
            _group = "packages";
            Reload();
            Show(_english
                ? $"Loaded without applying: {package.Name} · {package.Applicable}/{package.Assignments} assignments."
                : $"Ohne Anwendung geladen: {package.Name} · {package.Applicable}/{package.Assignments} Zuordnungen.", InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// A loaded package only enables this action; the path itself is not read here. What gets
    /// applied is a fresh export of the current draft under the name and description from the text
    /// boxes.
    /// </summary>
    private async void ApplyPackage_Click(object sender, RoutedEventArgs e)
    {
        if (_loadedPackage is null)
        {
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = _english ? "Apply package to Windows?" : "Paket auf Windows anwenden?",
            Content = _english ? "This explicitly applies the edited draft. Unavailable targets are ignored." : "Der bearbeitete Entwurf wird jetzt ausdrücklich angewendet. Nicht vorhandene Ziele werden ignoriert.",
            PrimaryButtonText = _english ? "Apply" : "Anwenden",
            CloseButtonText = _english ? "Cancel" : "Abbrechen"
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        SetBusy(true, _english ? "Applying package …" : "Paket wird angewendet …");
        try
        {
            var root = CurrentRoot;
            var english = _english;
            var name = PackageNameBox.Text;
            var description = PackageDescriptionBox.Text;
            var result = await Task.Run(() =>
            {
                // The temporary zip gets a unique name from a GUID in "N" format (32 hex digits);
                // the finally deletes it whether the apply succeeds or throws, as long as it was
                // created.
                var temporary = Path.Combine(Path.GetTempPath(), "IconChanger2026-Apply-" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    CoreClient.ExportPackage(temporary, name, description, true);
                    return CoreClient.ApplyPackage(temporary, root, english, false);
                }
                finally
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
            });
            // Rows are reloaded to show the applied icons; any failed target turns the success
            // message into a warning.
            Reload();
            Show(_english
                ? $"Package applied: {result.Applied}; failed: {result.Failed}."
                : $"Paket angewendet: {result.Applied}; fehlgeschlagen: {result.Failed}.",
                result.Failed == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Saves the current configuration as a package named after the chosen file. The suggested file
    /// name drops " BETA", e.g. "0.97.2 BETA" suggests "IconChanger-Package-v0.97.2". The last
    /// ExportPackage argument is false here, whereas SaveDraft_Click passes true.
    /// </summary>
    private async void SavePackage_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickSaveFileAsync("IconChanger-Package-v" + ReleaseVersion.Replace(" BETA", ""), ".zip", _english ? "Save IconChanger package" : "IconChanger-Paket speichern");
        if (file is null)
        {
            return;
        }
        SetBusy(true, _english ? "Saving package …" : "Paket wird gespeichert …");
        try
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var builderMode = false;
            await Task.Run(() => CoreClient.ExportPackage(file, name, "IconChanger 2026 · " + ReleaseVersion, builderMode));
            Show(_english ? "Package saved." : "Paket gespeichert.", InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Exports the complete draft under the name box text, or the file name when the box is blank,
    /// and makes the saved file the loaded package so it can be applied or exported natively.
    /// </summary>
    private async void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickSaveFileAsync("IconChanger-Package-v" + ReleaseVersion.Replace(" BETA", ""), ".zip", _english ? "Save package draft" : "Paketentwurf speichern");
        if (file is null)
        {
            return;
        }
        // Name and description are read before Task.Run, keeping control access on the UI thread.
        var name = string.IsNullOrWhiteSpace(PackageNameBox.Text) ? Path.GetFileNameWithoutExtension(file) : PackageNameBox.Text;
        var description = PackageDescriptionBox.Text;
        SetBusy(true, _english ? "Saving complete draft …" : "Vollständiger Entwurf wird gespeichert …");
        try
        {
            await Task.Run(() => CoreClient.ExportPackage(file, name, description, true));
            _loadedPackage = file;
            ApplyPackageButton.IsEnabled = true;
            Show(_english ? "Draft saved without changing Windows." : "Entwurf gespeichert, ohne Windows zu verändern.", InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Counts temporary icon references under the current root, shows the count in a dialog, and
    /// repairs only after confirmation.
    /// </summary>
    private async void RepairTemporary_Click(object sender, RoutedEventArgs e)
    {
        var root = CurrentRoot;
        var english = _english;
        SetBusy(true, english ? "Checking temporary icon references …" : "Temporäre Icon-Verweise werden geprüft …");
        try
        {
            var count = await Task.Run(() => CoreClient.TemporaryIconCount(root, english));
            // The overlay is released while the dialog is open; on cancel the finally calls
            // SetBusy(false) a second time, and the clamp in SetBusy keeps the count from going
            // below zero.
            SetBusy(false);
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = english ? "Repair old temporary references" : "Alte temporäre Verweise reparieren",
                Content = english
                    ? $"Found: {count}. A backup of the existing references will be saved before applying permanent paths. Missing source files cannot be repaired."
                    : $"Gefunden: {count}. Vor der Änderung wird eine Sicherung der bisherigen Verweise gespeichert. Fehlende Quelldateien können nicht repariert werden.",
                PrimaryButtonText = count > 0 ? (english ? "Repair" : "Reparieren") : "",
                CloseButtonText = english ? "Cancel" : "Abbrechen"
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
            SetBusy(true, english ? "Repairing references …" : "Verweise werden repariert …");
            var result = await Task.Run(() => CoreClient.RepairTemporaryIcons(root, english));
            Show(english
                ? $"Repaired: {result.Applied}; failed: {result.Failed}."
                : $"Repariert: {result.Applied}; fehlgeschlagen: {result.Failed}.",
                result.Failed == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Runs only with DarthMode enabled. A first dialog picks the source package (the loaded one or
    /// a chosen file) and the output format. A second dialog edits name and description and selects
    /// assignments from a snapshot of that package. The chosen rows are serialized to JSON and
    /// exported as .iptheme or .ip.
    /// </summary>
    private async void NativeIconPackager_Click(object sender, RoutedEventArgs e)
    {
        if (!DarthMode.IsEnabled)
        {
            return;
        }
        // busy tracks whether this method currently holds a SetBusy count, so the finally releases
        // it only when a step threw or returned while busy.
        bool busy = false;
        try
        {
            var english = _english;
            var options = new List<(CheckBox Check, JsonElement Row)>();

            var source = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var label in english
                         ? new[] { "Loaded IconChanger / Builder package", "Choose an IconChanger / Builder package file" }
                         : new[] { "Geladenes IconChanger-/Builder-Paket", "IconChanger-/Builder-Paketdatei auswählen" })
            {
                source.Items.Add(new ComboBoxItem { Content = label });
            }
            ((ComboBoxItem)source.Items[0]).IsEnabled = _loadedPackage != null;
            source.SelectedIndex = _loadedPackage == null ? 1 : 0;

            var format = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            format.Items.Add(".iptheme — " + (english ? "theme and ICO files (recommended)" : "Theme und ICO-Dateien (empfohlen)"));
            format.Items.Add(".ip — " + (english ? "complete archive" : "vollständiges Archiv"));
            format.SelectedIndex = 0;

            var content = new StackPanel { Spacing = 12 };
            content.Children.Add(new TextBlock { Text = english ? "Source" : "Quelle" });
            content.Children.Add(source);
            content.Children.Add(new TextBlock { Text = english ? "Output format" : "Ausgabeformat" });
            content.Children.Add(format);
            content.Children.Add(new TextBlock
            {
                Text = english
                    ? "Only the icons and assignments stored in this IconChanger / Builder package are exported. No active Windows or IconPackager design is read. Windows remains unchanged. Unsupported targets are recorded in the report."
                    : "Exportiert werden ausschließlich die im IconChanger-/Builder-Paket gespeicherten Icons und Zuordnungen. Das aktive Windows- oder IconPackager-Design wird nicht ausgelesen. Windows bleibt unverändert. Nicht unterstützte Ziele stehen im Bericht.",
                TextWrapping = TextWrapping.Wrap
            });

            var sourceDialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = RootGrid.ActualTheme,
                Title = english ? "Native IconPackager export" : "Nativer IconPackager-Export",
                Content = content,
                PrimaryButtonText = english ? "Continue" : "Weiter",
                CloseButtonText = english ? "Cancel" : "Abbrechen"
            };
            if (await sourceDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
            // Index 1, or no loaded package, leads to a file picker; cancelling it ends the
            // export.
            var packagePath = source.SelectedIndex == 0 ? _loadedPackage : null;
            if (packagePath == null)
            {
                packagePath = await PickOpenFileAsync([".zip"], english ? "Choose an IconChanger package to export" : "IconChanger-Paket zum Exportieren auswählen");
                if (packagePath == null)
                {
                    return;
                }
            }

            SetBusy(true, english ? "Preparing native export …" : "Nativer Export wird vorbereitet …");
            busy = true;
            var snapshot = await Task.Run(() => CoreClient.NativeIconPackagerSnapshot("package", packagePath, english));
            SetBusy(false);
            busy = false;

            // A null Name falls back to "IconSet"; a snapshot lacking the property makes
            // GetProperty throw, which the catch shows as an error.
            var nameBox = new TextBox { Header = english ? "Package name" : "Paketname", Text = snapshot.GetProperty("Name").GetString() ?? "IconSet" };
            var descriptionBox = new TextBox { Header = english ? "Description" : "Beschreibung", Text = snapshot.GetProperty("Description").GetString() ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };

            var assignments = new StackPanel { Spacing = 6 };
            foreach (var row in snapshot.GetProperty("Rows").EnumerateArray())
            {
                var check = new CheckBox { Content = row.GetProperty("Section").GetString() + " · " + row.GetProperty("TargetName").GetString(), IsChecked = true };
                ToolTipService.SetToolTip(check, row.GetProperty("Id").GetString());
                // Clone gives each kept row a JsonElement that no longer depends on the snapshot's
                // document, so it stays readable after the dialogs.
                options.Add((check, row.Clone()));
                assignments.Children.Add(check);
            }
            var all = new Button { Content = english ? "Select all" : "Alle auswählen" };
            // Select all and select none set every checkbox through the options list.
            all.Click += (_, _) => options.ForEach(x => x.Check.IsChecked = true);
            var none = new Button { Content = english ? "Select none" : "Keine auswählen" };
            none.Click += (_, _) => options.ForEach(x => x.Check.IsChecked = false);
            var selection = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            selection.Children.Add(all);
            selection.Children.Add(none);

            var exportContent = new StackPanel { Spacing = 10 };
            exportContent.Children.Add(nameBox);
            exportContent.Children.Add(descriptionBox);
            exportContent.Children.Add(selection);
            exportContent.Children.Add(new ScrollViewer { Content = assignments, MaxHeight = 300 });

            var exportDialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = RootGrid.ActualTheme,
                Title = english ? "Select export assignments" : "Export-Zuordnungen auswählen",
                Content = exportContent,
                PrimaryButtonText = english ? "Export" : "Exportieren",
                CloseButtonText = english ? "Cancel" : "Abbrechen"
            };
            if (await exportDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }
            // Checked rows are kept in snapshot order; with none checked an exception is thrown
            // and the catch shows its text.
            var selected = options.Where(x => x.Check.IsChecked == true).Select(x => x.Row).ToArray();
            if (selected.Length == 0)
            {
                throw new InvalidOperationException(english ? "Select at least one assignment." : "Bitte mindestens eine Zuordnung auswählen.");
            }
            // Format index 0 gives .iptheme, any other .ip; the name box text becomes the
            // suggested file name.
            var extension = format.SelectedIndex == 0 ? ".iptheme" : ".ip";
            var path = await PickSaveFileAsync(nameBox.Text, extension, english ? "Save IconPackager export" : "IconPackager-Export speichern");
            if (path is null)
            {
                return;
            }
            var name = nameBox.Text;
            var description = descriptionBox.Text;
            var selectedJson = JsonSerializer.Serialize(selected);
            SetBusy(true, english ? "Exporting IconPackager files …" : "IconPackager-Dateien werden exportiert …");
            busy = true;
            var result = await Task.Run(() => CoreClient.NativeIconPackagerExport(path, name, description, selectedJson));
            // Exported and skipped counts come from the result JSON; any skipped assignment turns
            // the message into a warning.
            var exported = result.GetProperty("ExportedCount").GetInt32();
            var skipped = result.GetProperty("SkippedCount").GetInt32();
            Show(english
                ? $"Native export saved: {exported} assignments, {skipped} skipped. Report: inside the .ip archive or beside the .iptheme file."
                : $"Nativer Export gespeichert: {exported} Zuordnungen, {skipped} übersprungen. Bericht: im .ip-Archiv oder neben der .iptheme-Datei.",
                skipped == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            if (busy)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Picks a jpg, jpeg, png or bmp image and applies it through CoreClient in the background;
    /// BuilderMode is not consulted.
    /// </summary>
    private async void Wallpaper_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickOpenFileAsync([".jpg", ".jpeg", ".png", ".bmp"], _english ? "Choose wallpaper" : "Wallpaper auswählen");
        if (file is null)
        {
            return;
        }
        SetBusy(true, _english ? "Applying wallpaper …" : "Wallpaper wird angewendet …");
        try
        {
            await Task.Run(() => CoreClient.ApplyWallpaper(file));
            Show(_english ? "Wallpaper applied." : "Wallpaper angewendet.", InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Picks a cursor INF and applies it; the name returned by CoreClient.ApplyCursor appears in
    /// the success message.
    /// </summary>
    private async void Cursor_Click(object sender, RoutedEventArgs e)
    {
        var file = await PickOpenFileAsync([".inf"], _english ? "Choose cursor INF" : "Cursor-INF auswählen");
        if (file is null)
        {
            return;
        }
        SetBusy(true, _english ? "Applying cursor scheme …" : "Cursorschema wird angewendet …");
        try
        {
            var name = await Task.Run(() => CoreClient.ApplyCursor(file));
            Show((_english ? "Cursor scheme applied: " : "Cursorschema angewendet: ") + name, InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The row comes from the button's DataContext; the picker offers .ico, plus .png when the row
    /// accepts it, and Apply runs only when a file was chosen.
    /// </summary>
    private async void ChooseIcon_Click(object sender, RoutedEventArgs e)
    {
        var row = (sender as FrameworkElement)?.DataContext as WinUiTargetRow;
        if (row is null)
        {
            return;
        }
        var extensions = row.AcceptsPng ? new[] { ".ico", ".png" } : new[] { ".ico" };
        var file = await PickOpenFileAsync(extensions, _english ? "Choose icon" : "Icon auswählen");
        if (file != null)
        {
            Apply(row, file);
        }
    }

    /// <summary>
    /// Restores one row's default icon, in the draft when Builder mode is on and on Windows
    /// otherwise.
    /// </summary>
    private async void ResetTarget_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not WinUiTargetRow row)
        {
            return;
        }
        SetBusy(true, _english ? "Restoring the selected icon …" : "Ausgewähltes Icon wird zurückgesetzt …");
        try
        {
            // The undo entry is taken before the reset runs and kept only once it succeeded, so a
            // failed reset leaves the earlier undo in place.
            var undo = new UndoEntry(row.Group, row.Id, row.CurrentIconPath, row.IsCustomized, BuilderMode);
            var root = CurrentRoot;
            var recursive = RecursiveBox.IsChecked == true;
            var english = _english;
            var builderMode = BuilderMode;
            // Elevation is requested only in live mode, for rows that need administrator rights,
            // when the process is not already elevated.
            var elevate = !builderMode && row.RequiresAdministrator && !IsAdministrator();
            await Task.Run(() => CoreClient.Reset(row, root, recursive, english, builderMode, elevate));
            // Success replaces any earlier undo with this single entry and remembers the row so
            // Reload reselects it.
            _lastUndo = [undo];
            UndoButton.IsEnabled = true;
            _lastFocusedTargets[_group] = row.Id;
            Reload();
            Show(_english ? "Windows default restored." : "Windows-Standard wiederhergestellt.", InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Every drag over a target is offered as a copy; the file type is checked only after the drop,
    /// in Apply.
    /// </summary>
    private void Target_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    /// <summary>
    /// Only drops carrying storage items count, and only the first item is used; a folder as first
    /// item is not a StorageFile and is ignored.
    /// </summary>
    private async void Target_Drop(object sender, DragEventArgs e)
    {
        var row = (sender as FrameworkElement)?.DataContext as WinUiTargetRow;
        if (row is null || !e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            return;
        }
        var files = await e.DataView.GetStorageItemsAsync();
        if (files.FirstOrDefault() is StorageFile file)
        {
            Apply(row, file.Path);
        }
    }

    /// <summary>
    /// Assigns the icon at path to the row; being async void, it reports errors through the InfoBar
    /// and not to callers.
    /// </summary>
    private async void Apply(WinUiTargetRow row, string path)
    {
        var extension = Path.GetExtension(path);
        // Accepts .ico always and .png only when row.AcceptsPng, ignoring case: "logo.PNG" passes
        // for a PNG-capable row, while "logo.svg", or a PNG on an ICO-only row, shows the warning.
        // Dropped files and the "All files" picker filter reach this point unfiltered.
        if (!extension.Equals(".ico", StringComparison.OrdinalIgnoreCase) && (!row.AcceptsPng || !extension.Equals(".png", StringComparison.OrdinalIgnoreCase)))
        {
            Show(_english ? "This target requires an ICO file." : "Dieses Ziel benötigt eine ICO-Datei.", InfoBarSeverity.Warning);
            return;
        }
        SetBusy(true, BuilderMode
            ? (_english ? "Adding icon to package draft …" : "Icon wird dem Paketentwurf hinzugefügt …")
            : (_english ? "Applying icon …" : "Icon wird angewendet …"));
        try
        {
            // This captures the icon in place before the change, so undo can restore it; it is kept
            // only once the change succeeded.
            var undo = new UndoEntry(row.Group, row.Id, row.CurrentIconPath, row.IsCustomized, BuilderMode);
            var root = CurrentRoot;
            var recursive = RecursiveBox.IsChecked == true;
            var english = _english;
            var builderMode = BuilderMode;
            // Same elevation rule as ResetTarget_Click: live mode only, rows needing administrator
            // rights, process not elevated.
            bool elevate = !builderMode && row.RequiresAdministrator && !IsAdministrator();
            await Task.Run(() => CoreClient.Apply(row, root, recursive, english, path, builderMode, elevate));
            _lastUndo = [undo];
            UndoButton.IsEnabled = true;
            _lastFocusedTargets[_group] = row.Id;
            // Reload reselects this row through the _lastFocusedTargets entry set just above.
            Reload();
            Show(BuilderMode
                ? (_english ? "Icon added to the package draft; Windows was not changed." : "Icon zum Paketentwurf hinzugefügt; Windows wurde nicht verändert.")
                : (_english ? "Icon assigned." : "Icon zugeordnet."), InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Index 1 is light, 2 dark, any other follows the system default. The theme is also set on
    /// navigation, header and footer, and the window chrome is refreshed to match; the null checks
    /// cover calls made before these elements exist.
    /// </summary>
    private void ThemeOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ThemeOptions is null || Navigation is null || HeaderPanel is null || FooterPanel is null)
        {
            return;
        }
        if (Content is FrameworkElement root)
        {
            ElementTheme theme = ThemeOptions.SelectedIndex == 1 ? ElementTheme.Light
                : ThemeOptions.SelectedIndex == 2 ? ElementTheme.Dark : ElementTheme.Default;
            root.RequestedTheme = theme;
            Navigation.RequestedTheme = HeaderPanel.RequestedTheme = FooterPanel.RequestedTheme = theme;
            _windowChrome?.Refresh();
        }
    }

    /// <summary>
    /// Index 1 selects English, any other German. The editor, workspace selector, button labels and
    /// section texts are retranslated, and rows are reloaded with the new language flag.
    /// </summary>
    private void LanguageOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageOptions is null || SubtitleText is null || RecursiveBox is null)
        {
            return;
        }
        _english = LanguageOptions.SelectedIndex == 1;
        _editor?.SetLanguage(_english);
        if (WorkspaceOptions is not null)
        {
            // Replacing the workspace items can change the selection and raise Workspace_Changed;
            // the flag makes that handler return, and the saved index is put back afterwards.
            _localizingWorkspace = true;
            var selected = WorkspaceOptions.SelectedIndex;
            WorkspaceOptions.Header = _english ? "Workspace" : "Arbeitsbereich";
            WorkspaceOptions.Items[0] = _english ? "Create packages – no system changes" : "Pakete erstellen – keine Systemänderungen";
            WorkspaceOptions.Items[1] = _english ? "Change system" : "System ändern";
            WorkspaceOptions.SelectedIndex = selected;
            _localizingWorkspace = false;
        }
        SubtitleText.Text = (_english ? "Manage icons, appearance and packages · " : "Icons, Erscheinungsbild und Pakete verwalten · ") + ReleaseVersion;
        RecursiveBox.Content = _english ? "Subfolders" : "Unterordner";
        ChooseRootButton.Content = _english ? "Choose folder …" : "Ordner wählen …";
        RefreshButton.Content = _english ? "Refresh" : "Aktualisieren";
        LoadPackageButton.Content = _english ? "Load package …" : "Paket laden …";
        ApplyPackageButton.Content = _english ? "Apply loaded package" : "Geladenes Paket anwenden";
        SavePackageButton.Content = _english ? "Save current configuration …" : "Aktuelle Konfiguration speichern …";
        SaveDraftButton.Content = _english ? "Save package draft …" : "Paketentwurf speichern …";
        RepairTemporaryButton.Content = _english ? "Repair old temp references …" : "Alte Temp-Verweise reparieren …";
        NativeIconPackagerButton.Content = _english ? "Export IconPackager …" : "IconPackager exportieren …";
        WallpaperButton.Content = _english ? "Apply wallpaper …" : "Wallpaper anwenden …";
        CursorButton.Content = _english ? "Apply cursor INF …" : "Cursor-INF anwenden …";
        FolderViewButton.Content = _english ? "Explorer folder view …" : "Explorer-Ordneransicht …";
        DonateButton.Content = _english ? "Donate" : "Spenden";
        SuggestIconsButton.Content = _english ? "Suggest icons …" : "Icons vorschlagen …";
        UndoButton.Content = _english ? "Undo" : "Rückgängig";
        ResetAllButton.Content = _english ? "Reset all" : "Alles zurücksetzen";
        StartZeroBox.Content = _english ? "Start from zero" : "Start bei Null";
        UnassignedOnlyToggle.Header = _english ? "Unassigned" : "Nicht belegt";
        UnassignedOnlyToggle.OffContent = _english ? "Off" : "Aus";
        UnassignedOnlyToggle.OnContent = _english ? "On" : "Ein";
        BuilderModeToggle.Header = _english ? "Builder mode" : "Builder-Modus";
        BuilderModeToggle.OffContent = _english ? "Apply live" : "Live anwenden";
        BuilderModeToggle.OnContent = _english ? "Edit package only" : "Nur Paket bearbeiten";
        LocalizeSection();
        Reload();
    }

    /// <summary>
    /// Relabels every navigation item whose tag is in the name table and sets the section title,
    /// the hint and the visibility of the per-group controls. An unknown group gets the title
    /// "IconChanger".
    /// </summary>
    private void LocalizeSection()
    {
        Dictionary<string, (string German, string English)> names = new()
        {
            ["shortcuts"] = ("Verknüpfungen", "Shortcuts"), ["taskbar"] = ("Taskleiste", "Taskbar"), ["folders"] = ("Ordner", "Folders"),
            ["system"] = ("Systemicons", "System icons"), ["control"] = ("Systemsteuerung und Verwaltung", "Control Panel and administration"),
            ["apps"] = ("Installierte Apps", "Installed apps"), ["filetypes"] = ("Dateityp-Icons", "File type icons"), ["nexus"] = ("Nexus / Winstep", "Nexus / Winstep"),
            ["start11"] = ("Start11", "Start11"), ["quickstart"] = ("QuickStart Dock", "QuickStart Dock"), ["flickdock"] = ("FlickDock", "FlickDock"),
            ["appearance"] = ("Wallpaper und Cursor", "Wallpaper and cursors"), ["iconpackager"] = ("IconPackager (intern)", "IconPackager (internal)"), ["packages"] = ("Pakete", "Packages")
        };
        (string German, string English) current = names.GetValueOrDefault(_group, ("IconChanger", "IconChanger"));
        foreach (var item in Navigation.MenuItems)
        {
            if (item is NavigationViewItem entry && entry.Tag is string tag && names.TryGetValue(tag, out var pair))
            {
                entry.Content = _english ? pair.English : pair.German;
            }
        }
        SectionTitle.Text = _english ? current.English : current.German;
        SectionHint.Text = _english ? "Drop an icon or select it using the button." : "Icon ablegen oder über die Schaltfläche auswählen.";
        // Taskbar gets its own hint, and only taskbar shows the launcher button.
        if (_group == "taskbar")
        {
            SectionHint.Text = _english
                ? "Includes running apps without classic pins. Start the target app, then refresh. Packaged apps may retain their pinned package icon."
                : "Auch laufende Apps ohne klassische Pins. Ziel-App starten, dann aktualisieren. Paket-Apps können ihr angeheftetes Paketsymbol behalten.";
        }
        TaskbarLaunchersButton.Visibility = _group == "taskbar" ? Visibility.Visible : Visibility.Collapsed;
        TaskbarLaunchersButton.Content = _english ? "Open launchers …" : "Starter öffnen …";
        // Only shortcuts, folders, quickstart and flickdock have a choosable root; quickstart and
        // flickdock choose an INI instead of a folder, and the subfolder option appears only for
        // shortcuts.
        bool choosesRoot = _group is "shortcuts" or "folders" or "quickstart" or "flickdock";
        UnassignedOnlyToggle.Visibility = _group is "appearance" or "packages" ? Visibility.Collapsed : Visibility.Visible;
        ChooseRootButton.Visibility = choosesRoot ? Visibility.Visible : Visibility.Collapsed;
        RecursiveBox.Visibility = _group == "shortcuts" ? Visibility.Visible : Visibility.Collapsed;
        ChooseRootButton.Content = _group is "quickstart" or "flickdock" ? (_english ? "Choose INI …" : "INI auswählen …") : (_english ? "Choose folder …" : "Ordner wählen …");
    }

    /// <summary>
    /// One InfoBar is shared, so each message replaces the previous one.
    /// </summary>
    private void Show(string message, InfoBarSeverity severity)
    {
        Info.Message = message;
        Info.Severity = severity;
        Info.IsOpen = true;
    }

    /// <summary>
    /// Announces the active mode, enables "Start from zero" only in Builder mode and clears it when
    /// leaving, then reloads because the filter and Start-from-zero depend on the mode. The Info
    /// check covers toggle events that fire before the InfoBar exists.
    /// </summary>
    private void BuilderMode_Toggled(object sender, RoutedEventArgs e)
    {
        if (Info is null)
        {
            return;
        }
        Show(BuilderMode
            ? (_english ? "Builder mode is active. Icon assignments are saved to the package draft only." : "Builder-Modus aktiv. Icon-Zuordnungen werden nur im Paketentwurf gespeichert.")
            : (_english ? "Live mode is active. Changes are applied to Windows immediately." : "Live-Modus aktiv. Änderungen werden sofort in Windows angewendet."), InfoBarSeverity.Informational);
        StartZeroBox.IsEnabled = BuilderMode;
        if (!BuilderMode)
        {
            StartZeroBox.IsChecked = false;
        }
        Reload();
    }

    private void StartZero_Changed(object sender, RoutedEventArgs e)
    {
        if (StartZeroBox is not null)
        {
            Reload();
        }
    }

    /// <summary>
    /// Asks for an icon folder and fetches suggestions for the current category. The user picks one
    /// suggestion per target, and the chosen icons are applied in one background loop. All
    /// successes become a single undo step.
    /// </summary>
    private async void SuggestIcons_Click(object sender, RoutedEventArgs e)
    {
        if (Rows.Count == 0)
        {
            Show(_english ? "This category currently contains no targets." : "Die aktuelle Kategorie enthält keine Ziele.", InfoBarSeverity.Warning);
            return;
        }
        var path = await PickFolderAsync(CurrentRoot, _english ? "Choose icon folder" : "Iconordner auswählen");
        if (path is null)
        {
            return;
        }
        // busy mirrors whether this method holds a SetBusy count; the early return for no
        // suggestions still releases it in finally.
        bool busy = true;
        SetBusy(true, _english ? "Searching for matching icons …" : "Passende Icons werden gesucht …");
        try
        {
            var group = _group;
            var root = CurrentRoot;
            var iconFolder = path;
            var recursive = RecursiveBox.IsChecked == true;
            var english = _english;
            var suggestions = await Task.Run(() => CoreClient.Suggest(group, root, recursive, iconFolder, english));
            if (suggestions.Count == 0)
            {
                Show(_english ? "No sufficiently reliable matches were found for this category." : "Für diese Kategorie wurden keine ausreichend sicheren Treffer gefunden.", InfoBarSeverity.Informational);
                return;
            }
            // The overlay is released while the suggestion dialog is open and taken again for the
            // apply loop.
            SetBusy(false);
            busy = false;
            var accepted = await ShowSuggestionDialog(suggestions);
            if (!accepted)
            {
                return;
            }
            // Each selected suggestion is paired with its row in the visible Rows by id; a target
            // filtered out or gone since the search gets a null row and counts as failed.
            var selected = suggestions
                .Where(x => x.IsSelected)
                .Select(x => (Suggestion: x, Row: Rows.FirstOrDefault(row => row.Id.Equals(x.Id, StringComparison.OrdinalIgnoreCase))))
                .ToList();
            var applyRoot = CurrentRoot;
            var applyRecursive = RecursiveBox.IsChecked == true;
            var applyEnglish = _english;
            var applyBuilderMode = BuilderMode;
            // Elevation is checked once; in live mode, rows needing administrator rights are
            // skipped instead of prompting, since Apply is called with elevate false.
            var elevated = IsAdministrator();
            SetBusy(true, applyBuilderMode ? (_english ? "Adding suggestions to package draft …" : "Vorschläge werden dem Paketentwurf hinzugefügt …") : (_english ? "Applying selected icon suggestions …" : "Ausgewählte Icon-Vorschläge werden angewendet …"));
            busy = true;
            var outcome = await Task.Run(() =>
            {
                var undo = new List<UndoEntry>();
                int applied = 0, failed = 0, skipped = 0;
                foreach (var entry in selected)
                {
                    if (entry.Row == null)
                    {
                        failed++;
                        continue;
                    }
                    if (!applyBuilderMode && entry.Row.RequiresAdministrator && !elevated)
                    {
                        skipped++;
                        continue;
                    }
                    try
                    {
                        CoreClient.Apply(entry.Row, applyRoot, applyRecursive, applyEnglish, entry.Suggestion.IconPath, applyBuilderMode, false);
                        // An undo entry is added only after a successful apply, so a failed target
                        // leaves nothing to undo.
                        undo.Add(new UndoEntry(entry.Row.Group, entry.Row.Id, entry.Row.CurrentIconPath, entry.Row.IsCustomized, applyBuilderMode));
                        applied++;
                    }
                    catch
                    {
                        failed++;
                    }
                }
                return (undo, applied, failed, skipped);
            });
            SetBusy(false);
            busy = false;
            var (applied, failed, skipped) = (outcome.applied, outcome.failed, outcome.skipped);
            // The new undo list replaces the old one even when it is empty, which disables Undo;
            // focus goes to the last successfully changed target.
            _lastUndo = outcome.undo;
            UndoButton.IsEnabled = _lastUndo.Count > 0;
            if (_lastUndo.Count > 0)
            {
                _lastFocusedTargets[_group] = _lastUndo[^1].Id;
            }
            Reload();
            var message = _english ? $"Applied: {applied}; failed: {failed}; administrator rights required: {skipped}." : $"Übernommen: {applied}; fehlgeschlagen: {failed}; Administratorrechte erforderlich: {skipped}.";
            Show(message, failed == 0 && skipped == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception exception)
        {
            // An exception with a blank message falls back to a generic text.
            Show(string.IsNullOrWhiteSpace(exception.Message) ? (_english ? "The icon search failed unexpectedly." : "Die Icon-Suche ist unerwartet fehlgeschlagen.") : exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            if (busy)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Shows the dialog and reports whether the user confirmed; the radio buttons have already
    /// updated each suggestion's IsSelected in place.
    /// </summary>
    private async Task<bool> ShowSuggestionDialog(IReadOnlyList<WinUiSuggestion> suggestions)
    {
        var dialog = CreateSuggestionDialog(suggestions, out _);
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Builds one radio button per suggestion, showing a preview image, file name, reason and
    /// score, under a bold heading per target; images returns the previews for the UI test. A
    /// heading starts whenever the id differs from the previous suggestion's, so one target's
    /// suggestions must be adjacent: A, A, B gives two headings, A, B, A gives three.
    /// </summary>
    private ContentDialog CreateSuggestionDialog(IReadOnlyList<WinUiSuggestion> suggestions, out List<Image> images)
    {
        images = [];
        var content = new StackPanel { Spacing = 6 };
        string? currentTarget = null;
        foreach (var suggestion in suggestions)
        {
            if (!string.Equals(currentTarget, suggestion.Id, StringComparison.OrdinalIgnoreCase))
            {
                content.Children.Add(new TextBlock { Text = suggestion.TargetName, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
                currentTarget = suggestion.Id;
            }
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var image = new Image { Width = 48, Height = 48, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
            images.Add(image);
            // AsyncIconPreview loads the preview from PreviewPath asynchronously.
            AsyncIconPreview.SetPath(image, suggestion.PreviewPath);
            grid.Children.Add(image);
            var text = new StackPanel();
            Grid.SetColumn(text, 1);
            text.Children.Add(new TextBlock { Text = Path.GetFileName(suggestion.IconPath), TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = $"{suggestion.Reason} · {suggestion.Score}", Opacity = 0.65, FontSize = 12 });
            grid.Children.Add(text);
            // Radio buttons for the same target id share a group name, so only one suggestion per
            // target can be checked; the initial check follows IsSelected.
            var choice = new RadioButton
            {
                GroupName = "suggestion-" + Math.Abs(suggestion.Id.GetHashCode()),
                Content = grid,
                IsChecked = suggestion.IsSelected,
                Tag = suggestion
            };
            // Checking a choice sets IsSelected to true on it and to false on every other
            // suggestion for the same target, which is what SuggestIcons_Click reads.
            choice.Checked += (_, _) =>
            {
                foreach (var item in suggestions.Where(x => x.Id.Equals(suggestion.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    item.IsSelected = ReferenceEquals(item, suggestion);
                }
            };
            content.Children.Add(choice);
        }
        var scroller = new ScrollViewer { Content = content, MaxHeight = 540, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = _english ? "Icon suggestions" : "Icon-Vorschläge",
            Content = scroller,
            PrimaryButtonText = _english ? "Apply selection" : "Auswahl übernehmen",
            CloseButtonText = _english ? "Cancel" : "Abbrechen",
            DefaultButton = ContentDialogButton.Primary
        };
    }

    /// <summary>
    /// Loads suggestions from the "Result" property of a JSON file and shows the real suggestion
    /// dialog in light and then dark theme. It checks that every preview image loaded at full
    /// resolution. It writes PASS, or FAIL with the exception, to responsePath plus ".ui-test.txt",
    /// then exits the application in every case.
    /// </summary>
    internal async Task RunSuggestionPreviewTest(string responsePath)
    {
        string report = responsePath + ".ui-test.txt";
        try
        {
            // Waits up to 30 × 100 ms for the window's XamlRoot, which the dialog is attached to.
            for (int attempt = 0; RootGrid.XamlRoot == null && attempt < 30; attempt++)
            {
                await Task.Delay(100);
            }
            using var json = JsonDocument.Parse(File.ReadAllText(responsePath));
            var rows = json.RootElement.GetProperty("Result").Deserialize<List<WinUiSuggestion>>()!;
            var themes = new[] { ElementTheme.Light, ElementTheme.Dark };
            for (int theme = 0; theme < themes.Length; theme++)
            {
                RootGrid.RequestedTheme = themes[theme];
                var dialog = CreateSuggestionDialog(rows, out var images);
                var showing = dialog.ShowAsync().AsTask();
                // The dialog gets 1.6 seconds to render and load previews before the checks run.
                await Task.Delay(1600);
                try
                {
                    foreach (var image in images)
                    {
                        var source = image.Source as BitmapImage;
                        // Each image must be loaded with a bitmap at least 48 pixels wide, its
                        // display size; otherwise the failure names the theme and the image's path
                        // and preview state.
                        if (!image.IsLoaded || source is null || source.PixelWidth < 48)
                        {
                            throw new Exception($"Missing {themes[theme]} suggestion image: Loaded={image.IsLoaded}; Path={AsyncIconPreview.GetPath(image)}; Source={image.Source}; {AsyncIconPreview.Describe(image)}");
                        }
                        var bytes = File.ReadAllBytes(AsyncIconPreview.GetPath(image));
                        // When the file is at least 24 bytes long and starts with these two byte
                        // values, the big-endian 32-bit value at offset 16 is taken as the native
                        // width, capped at PreviewBitmapCache.MaximumWidth. The decoded bitmap
                        // must be exactly that wide; a stored 256 with a cap of at least 256
                        // expects PixelWidth 256.
                        if (bytes.Length >= 24 && bytes[0] == 137 && bytes[1] == 80)
                        {
                            var nativeWidth = Math.Min(PreviewBitmapCache.MaximumWidth, (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)));
                            if (source.PixelWidth != nativeWidth)
                            {
                                throw new Exception($"Preview downsampled: {source.PixelWidth}, expected {nativeWidth}");
                            }
                        }
                    }
                }
                finally
                {
                    // The dialog is hidden and its ShowAsync awaited even after a failed check, so
                    // the next theme or the exit never starts with a dialog open.
                    dialog.Hide();
                    await showing;
                }
            }
            File.WriteAllText(report, "PASS: actual suggestion dialog has high-resolution images in light and dark mode.");
        }
        catch (Exception exception)
        {
            File.WriteAllText(report, "FAIL " + exception);
        }
        finally
        {
            Application.Current.Exit();
        }
    }

    /// <summary>
    /// Reverts the last change's entries in reverse order. Each target is reloaded fresh from
    /// CoreClient, and each entry is undone in the mode it was made in (draft or live), without
    /// elevation. The list is cleared afterwards whatever the outcome, so a change can be undone
    /// once.
    /// </summary>
    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_lastUndo.Count == 0)
        {
            return;
        }
        SetBusy(true, _english ? "Undoing last change …" : "Letzte Änderung wird rückgängig gemacht …");
        int failures = 0;
        try
        {
            foreach (var entry in _lastUndo.AsEnumerable().Reverse())
            {
                try
                {
                    // The entry's own group root is used, falling back to the current root,
                    // because the user may have switched category since the change.
                    var root = _roots.GetValueOrDefault(entry.Group, CurrentRoot);
                    var row = CoreClient.Load(entry.Group, root, RecursiveBox.IsChecked == true, _english).FirstOrDefault(x => x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase));
                    if (row is null)
                    {
                        failures++;
                        continue;
                    }
                    // PreviousIcon may be an icon location with quotes and a trailing index; only
                    // the part before the first comma, without quotes, is used, e.g.
                    // "C:\Icons\app.ico",0 becomes C:\Icons\app.ico. If that file exists it is
                    // applied again, otherwise the target is reset to its default.
                    if (!string.IsNullOrWhiteSpace(entry.PreviousIcon) && File.Exists(entry.PreviousIcon.Split(',')[0].Trim('"')))
                    {
                        CoreClient.Apply(row, root, RecursiveBox.IsChecked == true, _english, entry.PreviousIcon.Split(',')[0].Trim('"'), entry.BuilderMode, false);
                    }
                    else
                    {
                        CoreClient.Reset(row, root, RecursiveBox.IsChecked == true, _english, entry.BuilderMode, false);
                    }
                }
                catch
                {
                    failures++;
                }
            }
            // Focus goes to the most recently changed target, the one undone first.
            if (_lastUndo.Count > 0)
            {
                _lastFocusedTargets[_group] = _lastUndo[^1].Id;
            }
            _lastUndo.Clear();
            UndoButton.IsEnabled = false;
            Reload();
            Show(failures == 0 ? (_english ? "Last change undone." : "Letzte Änderung rückgängig gemacht.") : (_english ? $"Undo failed for {failures} targets." : $"Rückgängig bei {failures} Zielen fehlgeschlagen."), failures == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// In Builder mode it clears the whole draft, otherwise it restores the detected original and
    /// default icons. Cancel is the default button, so pressing Enter does not reset.
    /// </summary>
    private async void ResetAll_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = _english ? "Reset all" : "Alles zurücksetzen", Content = BuilderMode ? (_english ? "Clear the complete package draft?" : "Den gesamten Paketentwurf leeren?") : (_english ? "Restore all detected original and Windows default icons? A backup is created first." : "Alle erkannten Original- und Windows-Standardicons wiederherstellen? Vorher wird eine Sicherung erstellt."), PrimaryButtonText = _english ? "Reset" : "Zurücksetzen", CloseButtonText = _english ? "Cancel" : "Abbrechen", DefaultButton = ContentDialogButton.Close };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        SetBusy(true, _english ? "Resetting icons …" : "Icons werden zurückgesetzt …");
        try
        {
            var root = CurrentRoot;
            var builderMode = BuilderMode;
            var result = await Task.Run(() => CoreClient.ResetAll(root, builderMode));
            Reload();
            Show(_english ? $"Restored: {result.Restored}; failed: {result.Failed}." : $"Wiederhergestellt: {result.Restored}; fehlgeschlagen: {result.Failed}.", result.Failed == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The launcher folder path is computed in the background and opened through the shell.
    /// </summary>
    private async void TaskbarLaunchers_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = await Task.Run(CoreClient.TaskbarLauncherFolder);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Works only in live mode. Primary passes true (icons instead of thumbnails) and Secondary
    /// passes false (restore the previous setting); closing the dialog changes nothing.
    /// </summary>
    private async void FolderView_Click(object sender, RoutedEventArgs e)
    {
        if (BuilderMode)
        {
            Show(_english ? "Switch off Builder mode to change Explorer settings." : "Builder-Modus ausschalten, um Explorer-Einstellungen zu ändern.", InfoBarSeverity.Informational);
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = _english ? "Folder icons in all sizes" : "Ordnersymbole in allen Größen",
            Content = _english
                ? "Explorer's content thumbnails can cover custom folder icons in medium, large and extra-large views. Use icons instead of thumbnails to show assigned icons consistently. This affects file thumbnails too, for this Windows account. The previous setting is saved and can be restored here."
                : "Inhaltsvorschaubilder können eigene Ordnersymbole in mittleren, großen und extra großen Ansichten überdecken. Mit Symbolen statt Vorschaubildern werden zugewiesene Icons einheitlich angezeigt. Diese Explorer-Einstellung betrifft auch Dateivorschaubilder dieses Windows-Kontos. Die vorherige Einstellung wird gesichert und lässt sich hier wiederherstellen.",
            PrimaryButtonText = _english ? "Use icons" : "Symbole verwenden",
            SecondaryButtonText = _english ? "Restore previous setting" : "Vorherige Einstellung",
            CloseButtonText = _english ? "Cancel" : "Abbrechen"
        };
        var choice = await dialog.ShowAsync();
        if (choice == ContentDialogResult.None)
        {
            return;
        }
        SetBusy(true, _english ? "Updating Explorer view …" : "Explorer-Ansicht wird aktualisiert …");
        try
        {
            await Task.Run(() => CoreClient.SetFolderSymbolView(choice == ContentDialogResult.Primary));
            Show(_english ? "Explorer setting saved. Reopen Explorer windows if needed." : "Explorer-Einstellung gespeichert. Geöffnete Explorer-Fenster bei Bedarf neu öffnen.", InfoBarSeverity.Success);
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Opens the donation link through the shell's default handler; a failure to start it is shown
    /// as an error.
    /// </summary>
    private void Donate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.paypal.com/cgi-bin/webscr?cmd=_donations&business=donations%40maker.example&currency_code=EUR") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
    }

    /// <summary>
    /// Number of operations currently holding the busy overlay.
    /// </summary>
    private int _busyCount;
    /// <summary>
    /// Limits the elevation warning to one showing per window.
    /// </summary>
    private bool _elevationWarningShown;
    /// <summary>
    /// Package last loaded, saved or applied; null until then. It gates ApplyPackage_Click and the
    /// "loaded package" source of the native export.
    /// </summary>
    private string? _loadedPackage;
    /// <summary>
    /// Assigned in the constructor; null! only silences the nullable warning on the field.
    /// </summary>
    private PackageEditor _editor = null!;
    /// <summary>
    /// True while the workspace labels are rewritten, so Workspace_Changed ignores the resulting
    /// selection events.
    /// </summary>
    private bool _localizingWorkspace;

    /// <summary>
    /// Counts nested busy calls: true increments, false decrements but never below zero, and the
    /// overlay stays visible while the count is positive. Example: Apply sets 1, its Reload sets 2
    /// before awaiting, Apply's finally leaves 1, and the overlay closes only when Reload's finally
    /// reaches 0. A null or blank message keeps the previous text.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _busyCount = busy ? _busyCount + 1 : Math.Max(0, _busyCount - 1);
        if (!string.IsNullOrWhiteSpace(message))
        {
            BusyText.Text = message;
        }
        BusyOverlay.Visibility = _busyCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// True when the current Windows identity is in the built-in Administrators role; any exception
    /// counts as not elevated.
    /// </summary>
    private static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Class ids given to Type.GetTypeFromCLSID to create the shell open and save dialog objects.
    /// </summary>
    private static readonly Guid ClsidFileOpenDialog = new("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
    private static readonly Guid ClsidFileSaveDialog = new("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B");
    /// <summary>
    /// Option flags combined in PickModernShellPath and passed to IFileDialog.SetOptions.
    /// </summary>
    private const uint FosNoChangeDir = 0x00000008;
    private const uint FosPickFolders = 0x00000020;
    private const uint FosForceFileSystem = 0x00000040;
    private const uint FosPathMustExist = 0x00000800;
    private const uint FosFileMustExist = 0x00001000;
    private const uint FosOverwritePrompt = 0x00000002;

    /// <summary>
    /// Two wide-string pointers in sequence, the per-filter layout SetFileTypes takes: a display
    /// name and a pattern list such as "*.ico;*.png".
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private readonly struct FileDialogFilterSpec(string name, string specification)
    {
        [MarshalAs(UnmanagedType.LPWStr)] public readonly string Name = name;
        [MarshalAs(UnmanagedType.LPWStr)] public readonly string Specification = specification;
    }

    /// <summary>
    /// Method order must stay as declared: with InterfaceIsIUnknown the runtime calls methods by
    /// vtable slot, so reordering or removing one would call a different native method.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr bindContext, ref Guid handlerId, ref Guid interfaceId, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint displayNameType, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    /// <summary>
    /// The same slot-order rule applies. Show comes first and uses PreserveSig so its HRESULT is
    /// returned instead of thrown, which lets PickModernShellPath tell the cancel code from other
    /// failures.
    /// </summary>
    [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] FileDialogFilterSpec[] filters);
        void SetFileTypeIndex(uint index); void GetFileTypeIndex(out uint index); void Advise(IntPtr events, out uint cookie); void Unadvise(uint cookie);
        void SetOptions(uint options); void GetOptions(out uint options); void SetDefaultFolder(IShellItem shellItem); void SetFolder(IShellItem shellItem);
        void GetFolder(out IShellItem shellItem); void GetCurrentSelection(out IShellItem shellItem);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name); void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title); void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label); void GetResult(out IShellItem shellItem);
        void AddPlace(IShellItem shellItem, uint alignment); void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result); void SetClientGuid(ref Guid guid); void ClearClientData(); void SetFilter(IntPtr filter);
    }

    /// <summary>
    /// With PreserveSig false, a failing HRESULT is thrown as an exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr bindContext, ref Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IShellItem shellItem);
    /// <summary>
    /// The pickers run synchronously and block until the dialog closes, so the returned Task is
    /// already completed; null means nothing was chosen.
    /// </summary>
    private Task<string?> PickFolderAsync(string initialFolder, string title)
        => Task.FromResult(PickModernShellPath(folder: true, save: false, title, [], null, null, initialFolder));

    private Task<string?> PickOpenFileAsync(IReadOnlyList<string> extensions, string title)
        => Task.FromResult(PickModernShellPath(folder: false, save: false, title, extensions, null, null, null));

    /// <summary>
    /// The default extension is the given one without its dot, e.g. ".zip" becomes "zip", and that
    /// extension is the only filter.
    /// </summary>
    private Task<string?> PickSaveFileAsync(string suggestedName, string extension, string title)
        => Task.FromResult(PickModernShellPath(folder: false, save: true, title, [extension], extension.TrimStart('.'), suggestedName, null));

    /// <summary>
    /// Creates the shell open or save dialog and sets its options, filters, file name and start
    /// folder. It shows the dialog modally over this window and returns the chosen path, or null
    /// for the cancel result code; other failure codes throw. All COM objects are released in
    /// finally.
    /// </summary>
    private string? PickModernShellPath(bool folder, bool save, string title, IReadOnlyList<string> extensions, string? defaultExtension, string? suggestedName, string? initialFolder)
    {
        object dialog = Activator.CreateInstance(Type.GetTypeFromCLSID(save ? ClsidFileSaveDialog : ClsidFileOpenDialog, true)!)!;
        var shellDialog = (IFileDialog)dialog;
        IShellItem? selected = null, initial = null;
        try
        {
            // Every mode keeps the working directory, restricts choices to file-system items and
            // requires an existing path. Folders add PickFolders, save adds the overwrite prompt,
            // and open requires an existing file.
            uint options = FosNoChangeDir | FosForceFileSystem | FosPathMustExist;
            if (folder) options |= FosPickFolders;
            else if (save) options |= FosOverwritePrompt; else options |= FosFileMustExist;
            shellDialog.SetOptions(options);
            shellDialog.SetTitle(title);
            if (!folder && extensions.Count > 0)
            {
                // Extensions become one pattern list named after the dialog title, e.g. [".ico",
                // ".png"] gives "*.ico;*.png". Open dialogs add an "All files" entry, and
                // SetFileTypeIndex(1) selects the first filter because the index is one-based.
                var patterns = string.Join(';', extensions.Select(extension => "*" + extension));
                var filters = save
                    ? new[] { new FileDialogFilterSpec(title, patterns) }
                    : new[] { new FileDialogFilterSpec(title, patterns), new FileDialogFilterSpec(_english ? "All files" : "Alle Dateien", "*.*") };
                shellDialog.SetFileTypes((uint)filters.Length, filters);
                shellDialog.SetFileTypeIndex(1);
            }
            if (!string.IsNullOrWhiteSpace(defaultExtension)) shellDialog.SetDefaultExtension(defaultExtension);
            if (!string.IsNullOrWhiteSpace(suggestedName)) shellDialog.SetFileName(suggestedName);
            // The start folder is set only when it exists, because creating a shell item for a
            // missing path fails.
            if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
            {
                var shellItemGuid = typeof(IShellItem).GUID;
                SHCreateItemFromParsingName(initialFolder, IntPtr.Zero, ref shellItemGuid, out initial);
                shellDialog.SetDefaultFolder(initial);
                shellDialog.SetFolder(initial);
            }
            int hr = shellDialog.Show(WinRT.Interop.WindowNative.GetWindowHandle(this));
            // This result code returns null, which every caller treats as no selection;
            // ThrowExceptionForHR turns any other failing code into an exception.
            if (hr == unchecked((int)0x800704C7))
            {
                return null;
            }
            Marshal.ThrowExceptionForHR(hr);
            shellDialog.GetResult(out selected);
            // The display name arrives as a CoTaskMem string, which is copied into a managed
            // string and freed in the inner finally; callers use it as a file-system path.
            selected.GetDisplayName(0x80058000, out var display);
            try { return Marshal.PtrToStringUni(display); }
            finally { Marshal.FreeCoTaskMem(display); }
        }
        finally
        {
            // Each COM object is released fully so that no dialog or shell item outlives the call.
            if (selected != null && Marshal.IsComObject(selected)) Marshal.FinalReleaseComObject(selected);
            if (initial != null && Marshal.IsComObject(initial)) Marshal.FinalReleaseComObject(initial);
            if (Marshal.IsComObject(dialog)) Marshal.FinalReleaseComObject(dialog);
        }
    }
    /// <summary>
    /// State of a row before a change: group and id to find it again, the previous icon location,
    /// whether it was customized, and whether the change went to the draft.
    /// </summary>
    private sealed record UndoEntry(string Group, string Id, string? PreviousIcon, bool WasCustomized, bool BuilderMode);

    /// <summary>
    /// Opens a mail link through the shell's default handler; a failure shows in the InfoBar.
    /// </summary>
    private void Email_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("mailto:contact@maker.example") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            Show(exception.Message, InfoBarSeverity.Error);
        }
    }
}
