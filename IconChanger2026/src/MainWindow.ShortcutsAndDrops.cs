/*
 * Wires drag-and-drop and button handlers to icon changes for four kinds of item: Start11 entries,
 * portable dock entries, shortcut files and icon targets. Every drop handler follows the same
 * path: it resets the highlight, resolves a single dropped file, checks it with ValidImage, and
 * reads the item from the Border's DataContext. In builder mode it then stages a draft and stops;
 * otherwise it records the current state, applies the icon, updates ProfileCatalog and registers
 * an undo action through SetUndo. The folder and taskbar loaders fill the bound collections,
 * toggle empty-state visibility and refresh the status line.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinForms = System.Windows.Forms;
using Win32 = Microsoft.Win32;

namespace IconChanger2026;

public partial class MainWindow : Window
{
internal void Start11_DragOver(object sender, DragEventArgs e)
{
    // Runs on every mouse move during a drag, so the cursor shows Copy only while the payload is
    // one existing image file. PngDroppedFile prefers a same-named .png next to a dropped .ico.
    e.Effects = ValidImage(PngDroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
}

internal async void Start11_Drop(object sender, DragEventArgs e)
{
    // The highlight is cleared before any early return, so a rejected drop does not leave the card
    // highlighted.
    ResetBorder(sender);
    string? source = PngDroppedFile(e);
    if (!ValidImage(source) || sender is not Border { DataContext: Start11Item target })
        return;
    if (_builderMode)
    {
        // In builder mode the drop only stages a package draft; the installed Start11
        // configuration is not touched.
        await StageBuilderStart11(target, source!);
        return;
    }

    if (!Start11Service.IsInstalled)
    {
        MessageBox.Show(T("Auf diesem Rechner wurde keine aktuelle Start11-Konfiguration gefunden.", "No current Start11 configuration was found on this computer."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return;
    }

    try
    {
        // The usage record and icon location are captured before anything changes, so the undo
        // closure below can put back exactly this state.
        SuggestionUsage previousUsage = SuggestionUsageStore.Get(target.Id);
        string previousPath = UndoSupport.PreserveIconLocation(target.IconPath);
        // The PNG copy runs off the UI thread. Apply and the catalog updates continue on the UI
        // thread after the await.
        string icon = await Task.Run(() => Start11Service.SaveManagedPng(source!, target));
        Start11Service.Apply(target, icon);
        ProfileCatalog.Record(target, icon);
        SuggestionUsageStore.Record(target.Id, source!);
        SetUndo(async () =>
        {
            // An empty preserved path means the item had no icon location before this drop. Undo
            // therefore restores the saved original and drops the catalog entry instead of
            // applying an empty path.
            if (string.IsNullOrWhiteSpace(previousPath))
            {
                Start11Service.Restore(target);
                ProfileCatalog.Remove(target.Id);
            }
            else
            {
                string restorePath = UndoSupport.IconPath(previousPath);
                Start11Service.Apply(target, restorePath);
                ProfileCatalog.Record(target, restorePath);
            }
            SuggestionUsageStore.Restore(target.Id, previousUsage);
            await Task.CompletedTask;
        }, target.Name);
        // A successful apply means a backup can now be restored, so the restore button is enabled
        // here and not before.
        RestoreStart11BackupButton.IsEnabled = true;
        StatusText.Text = T($"Start11-PNG für „{target.Name}“ gespeichert.", $"Start11 PNG for “{target.Name}” saved.");
    }
    catch (Exception ex)
    {
        ShowError(T("Das Start11-Icon konnte nicht geändert werden.", "The Start11 icon could not be changed."), ex);
    }
}

internal void Start11_Reset_Click(object sender, RoutedEventArgs e)
{
    if (sender is not Button { DataContext: Start11Item target })
        return;
    if (_builderMode)
    {
        RemoveBuilderStart11(target);
        return;
    }

    try
    {
        // State is captured before HasOriginal is checked. If no original exists, the method
        // returns before anything is changed or any undo is registered.
        SuggestionUsage previousUsage = SuggestionUsageStore.Get(target.Id);
        string previousPath = UndoSupport.PreserveIconLocation(target.IconPath);
        if (!Start11Service.HasOriginal(target))
        {
            MessageBox.Show(T("Für diesen Start11-Eintrag ist kein von IconChanger gesicherter Originalwert vorhanden.", "IconChanger has no saved original value for this Start11 item."), Title);
            return;
        }
        Start11Service.Restore(target);
        ProfileCatalog.Remove(target.Id);
        SuggestionUsageStore.Remove(target.Id);
        StatusText.Text = T($"Start11-Original für „{target.Name}“ wiederhergestellt.", $"Start11 original for “{target.Name}” restored.");
        SetUndo(async () =>
        {
            // Undo reapplies the icon that was active before the reset. The catalog and the usage
            // record are restored with it so that all three stay consistent.
            string restorePath = UndoSupport.IconPath(previousPath);
            Start11Service.Apply(target, restorePath);
            ProfileCatalog.Record(target, restorePath);
            SuggestionUsageStore.Restore(target.Id, previousUsage);
            await Task.CompletedTask;
        }, target.Name);
    }
    catch (Exception ex)
    {
        ShowError(T("Das Start11-Original konnte nicht wiederhergestellt werden.", "The Start11 original could not be restored."), ex);
    }
}

private void SetPortableDockTargets(IEnumerable<PortableDockItem> targets)
{
    // Clears the collection and refills it in place, so bindings on PortableDockTargets stay
    // attached. Each item receives the current language before it is shown.
    PortableDockTargets.Clear();
    foreach (PortableDockItem target in targets)
    {
        target.SetLanguage(_english);
        PortableDockTargets.Add(target);
    }
    // The empty-state panel is shown only when the loader returned no items.
    EmptyPortableDocksState.Visibility = PortableDockTargets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    UpdateStatus();
}

private async void RefreshPortableDocks_Click(object sender, RoutedEventArgs e)
{
    // Loads on a background thread with null instead of a chosen file. Read errors are reported,
    // and the current list is left as it was, because SetPortableDockTargets is never reached.
    try { SetPortableDockTargets(await Task.Run(() => PortableDockService.LoadItems(null))); }
    catch (Exception ex) { ShowError(T("Die Dock-Konfiguration konnte nicht gelesen werden.", "The dock configuration could not be read."), ex); }
}

private async void OpenPortableDockConfig_Click(object sender, RoutedEventArgs e)
{
    // The first filter entry lists specific dock INI file names; the second accepts any .ini file.
    Win32.OpenFileDialog dialog = new()
    {
        Filter = "Dock-Konfiguration|QuickStart-Dock.ini;FlickDock-Free.ini;FlickDock-Pro.ini;FlickDock.ini|INI|*.ini",
        CheckFileExists = true
    };
    // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null) ends the
    // method here.
    if (dialog.ShowDialog(this) != true)
        return;
    try { SetPortableDockTargets(await Task.Run(() => PortableDockService.LoadItems(dialog.FileName))); }
    catch (Exception ex) { ShowError(T("Die gewählte Dock-Konfiguration konnte nicht gelesen werden.", "The selected dock configuration could not be read."), ex); }
}

internal void PortableDock_DragEnter(object sender, DragEventArgs e)
{
    e.Effects = ValidImage(PngDroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
    // Highlight is on only when the drop would be accepted, so the user sees a rejected file
    // before releasing it.
    Highlight(sender, e.Effects == DragDropEffects.Copy);
    e.Handled = true;
}

internal void PortableDock_DragLeave(object sender, DragEventArgs e) => ResetBorder(sender);

internal void PortableDock_DragOver(object sender, DragEventArgs e)
{
    e.Effects = ValidImage(PngDroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
}

internal async void PortableDock_Drop(object sender, DragEventArgs e)
{
    ResetBorder(sender);
    string? source = PngDroppedFile(e);
    if (!ValidImage(source) || sender is not Border { DataContext: PortableDockItem target })
        return;

    if (_builderMode)
    {
        // Dock assignments are not staged in builder mode. The drop only explains this in the
        // status bar and changes nothing.
        StatusText.Text = T("Dock-Zuordnungen im Builder-Modus werden mit dem Standalone-Package-Builder erstellt.", "Dock assignments in builder mode are created with the standalone package builder.");
        return;
    }

    try
    {
        // The location is preserved before the new PNG is applied, because the undo branch below
        // may need to reapply it.
        string previous = UndoSupport.PreserveIconLocation(target.IconPath);
        string icon = await Task.Run(() => PortableDockService.SaveManagedPng(source!, target));
        PortableDockService.Apply(target, icon);
        ProfileCatalog.Record(target, icon);
        SetUndo(async () =>
        {
            // Undo prefers the service's saved original. It falls back to the preserved previous
            // path only when no original exists, and does nothing if both are missing.
            if (PortableDockService.HasOriginal(target))
            {
                PortableDockService.Restore(target);
                ProfileCatalog.Remove(target.Id);
            }
            else if (!string.IsNullOrWhiteSpace(previous))
            {
                PortableDockService.Apply(target, UndoSupport.IconPath(previous));
                ProfileCatalog.Record(target, UndoSupport.IconPath(previous));
            }
            await Task.CompletedTask;
        }, target.Name);
        // The status text asks for a dock restart because the new icon is written to the dock
        // configuration rather than shown live.
        StatusText.Text = T("Dock-PNG gespeichert. Dock bitte neu starten.", "Dock PNG saved. Please restart the dock.");
    }
    catch (Exception ex) { ShowError(T("Das Dock-Icon konnte nicht geändert werden.", "The dock icon could not be changed."), ex); }
}

internal void PortableDock_Reset_Click(object sender, RoutedEventArgs e)
{
    if (sender is not Button { DataContext: PortableDockItem target })
        return;
    // In builder mode a reset only removes the draft entry. The dock itself is not touched.
    if (_builderMode)
    {
        ProfileCatalog.RemoveBuilder(target.Id);
        StatusText.Text = T($"„{target.Name}“ wurde aus dem Paketentwurf entfernt.", $"“{target.Name}” was removed from the package draft.");
        return;
    }
    try
    {
        // Restore returns false when no original was saved. In that case the catalog entry is kept
        // and only a message is shown.
        if (!PortableDockService.Restore(target))
        {
            MessageBox.Show(T("Kein gesicherter Originalwert vorhanden.", "No saved original value is available."), Title);
            return;
        }
        ProfileCatalog.Remove(target.Id);
        StatusText.Text = T("Original wiederhergestellt. Dock bitte neu starten.", "Original restored. Please restart the dock.");
    }
    catch (Exception ex) { ShowError(T("Das Dock-Original konnte nicht wiederhergestellt werden.", "The original dock icon could not be restored."), ex); }
}

/// <summary>
/// Runs a change while Nexus is stopped, and returns false only when the user declines the prompt.
/// The prompt appears only if Nexus is running and createBackup is true. If Nexus is not running,
/// the change runs directly with no prompt.
/// </summary>
private bool RunNexusChange(Action change, bool createBackup = true)
{
    bool wasRunning = NexusService.IsRunning;
    string? executable = null;
    if (wasRunning && createBackup && MessageBox.Show(T("Nexus muss für diese Änderung kurz beendet und anschließend neu gestartet werden. Fortfahren?", "Nexus must be stopped briefly for this change and will then be restarted. Continue?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        return false;
    try
    {
        // StopForUpdate returns the executable path, and the finally block uses it to relaunch the
        // same program.
        if (wasRunning)
            executable = NexusService.StopForUpdate();
        change();
        return true;
    }
    finally
    {
        // The restart sits in finally, so Nexus is started again even when the change throws. The
        // exception still reaches the caller after the restart.
        if (wasRunning)
            NexusService.Start(executable);
    }
}

private void ChooseFolder_Click(object sender, RoutedEventArgs e)
{
    using WinForms.FolderBrowserDialog dialog = new()
    {
        Description = T("Ordner mit Verknüpfungen auswählen", "Choose a folder containing shortcuts"),
        UseDescriptionForTitle = true,
        InitialDirectory = Directory.Exists(_currentFolder) ? _currentFolder : string.Empty,
        ShowNewFolderButton = false
    };

    if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        LoadFolder(dialog.SelectedPath);
}

private void Refresh_Click(object sender, RoutedEventArgs e)
{
    LoadFolder(_currentFolder);
}

private void IncludeSubfolders_Changed(object sender, RoutedEventArgs e)
{
    // IsLoaded blocks reloads caused while the window is still being built. The Exists check skips
    // the reload when no folder has been chosen yet.
    if (IsLoaded && Directory.Exists(_currentFolder))
        LoadFolder(_currentFolder);
}

private void PublicDesktop_Click(object sender, RoutedEventArgs e)
{
    // Uses the shared all-users desktop, not the current user's desktop.
    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
    if (Directory.Exists(desktop))
        LoadFolder(desktop);
    else
        StatusText.Text = T("Der öffentliche Desktop wurde nicht gefunden.", "The public desktop was not found.");
}

private void LoadTaskbarShortcuts()
{
    // The list is cleared first, so a read error leaves the tab empty rather than showing stale
    // entries.
    TaskbarShortcuts.Clear();
    string folder = TaskbarShortcutService.FolderPath;
    TaskbarPathText.Text = folder;
    try
    {
        if (Directory.Exists(folder))
        {
            // Only the top level of the pinned-taskbar folder is read. .lnk and .url files are
            // matched case-insensitively and sorted by name without extension in the current
            // culture.
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
                         .Where(path => path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase))
            {
                ShortcutItem item = new()
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    Path = file,
                    IsTaskbar = true,
                    TargetPath = TaskbarShortcutService.GetTargetPath(file),
                    AppUserModelId = TaskbarShortcutService.GetAppUserModelId(file),
                    Icon = ShortcutService.GetAssignedIcon(file) ?? ShortcutService.GetShellIcon(file),
                    DropHint = T("Icon hier ablegen", "Drop icon here")
                };
                // Builder drafts for taskbar items are keyed "taskbar:" plus the full file path. A
                // staged icon wins only if its file still exists, and a failed load keeps the
                // current icon.
                CatalogEntry? builderEntry = _builderMode ? ProfileCatalog.GetBuilder("taskbar:" + file) : null;
                if (builderEntry != null && File.Exists(builderEntry.IconPath))
                    item.Icon = ShortcutService.LoadIconFile(builderEntry.IconPath) ?? item.Icon;
                else if (EmptyBuilderView)
                    item.Icon = NeutralIcon();
                TaskbarShortcuts.Add(item);
                // Each loaded item is checked for an icon that already lives under the app's data
                // folder, so the catalog learns about assignments made earlier.
                RecordExistingManagedTaskbar(item);
            }
        }
        TaskbarEmptyState.Visibility = TaskbarShortcuts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TaskbarList.Visibility = TaskbarShortcuts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateStatus();
    }
    catch (Exception ex) { ShowError(T("Die Taskleisten-Verknüpfungen konnten nicht gelesen werden.", "The taskbar shortcuts could not be read."), ex); }
}

private static void RecordExistingManagedTaskbar(ShortcutItem item)
{
    try
    {
        // Best effort: every failure is swallowed, so one unreadable shortcut cannot stop the
        // taskbar list from loading. It just goes unrecorded.
        string location = ShortcutService.GetIconLocation(item.Path);
        if (string.IsNullOrWhiteSpace(location))
            return;
        // The icon location has the form "path,index". For example, in "C:\Data\a.ico,0" the last
        // comma is at 14, so the path is "C:\Data\a.ico". A comma at index 0 or 1 is kept as part
        // of the path.
        int comma = location.LastIndexOf(',');
        string path = (comma > 1 ? location[..comma] : location).Trim().Trim('"');
        path = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        // The trailing separator makes the prefix test match whole folders. A root of C:\Data
        // matches C:\Data\a.ico but not C:\DataOld\a.ico.
        string managedRoot = Path.GetFullPath(AppPaths.DataRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (path.StartsWith(managedRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
            ProfileCatalog.RecordTaskbarShortcut(item, path);
    }
    catch
    {
    }
}

private void RefreshTaskbar_Click(object sender, RoutedEventArgs e)
{
    LoadTaskbarShortcuts();
}

private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    // SelectionChanged bubbles up from child selectors such as lists. Checking e.Source makes only
    // real tab changes reload, and _initializing suppresses reloads during startup.
    if (!_initializing && e.Source == MainTabs && TaskbarTab.IsSelected)
    {
        LoadTaskbarShortcuts();
    }
}

private void Taskbar_Click(object sender, RoutedEventArgs e)
{
    // If this changes the selected tab, SelectionChanged also triggers a load. The list may then
    // load twice, but each load clears the list first, so the result is the same.
    MainTabs.SelectedItem = TaskbarTab;
    LoadTaskbarShortcuts();
}

private static string TaskbarShortcutFolder()
{
    // Builds the per-user pinned-taskbar shortcut folder under the roaming AppData directory.
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
}

private void LoadFolder(string? folder)
{
    // Directory.Exists returns false for null, so a null or missing folder leaves the current list
    // and _currentFolder untouched.
    if (!Directory.Exists(folder))
        return;

    _currentFolder = folder;
    FolderPathText.Text = folder;
    Shortcuts.Clear();

    try
    {
        bool includeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
        foreach (string file in EnumerateShortcutFilesSafe(folder, includeSubfolders)
                     .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase))
        {
            ShortcutItem item = new()
            {
                Name = includeSubfolders ? Path.ChangeExtension(Path.GetRelativePath(folder, file), null)! : Path.GetFileNameWithoutExtension(file),
                Path = file,
                Icon = ShortcutService.GetAssignedIcon(file) ?? ShortcutService.GetShellIcon(file),
                DropHint = T("Icon hier ablegen", "Drop icon here")
            };
            // Ordinary shortcuts use the "shortcut:" key prefix, matching the key that Card_Drop
            // records.
            CatalogEntry? builderEntry = _builderMode ? ProfileCatalog.GetBuilder("shortcut:" + file) : null;
            if (builderEntry is not null && File.Exists(builderEntry.IconPath))
                item.Icon = ShortcutService.LoadIconFile(builderEntry.IconPath) ?? item.Icon;
            else if (EmptyBuilderView)
                item.Icon = NeutralIcon();
            Shortcuts.Add(item);
        }

        EmptyState.Visibility = Shortcuts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShortcutList.Visibility = Shortcuts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateStatus();
    }
    catch (Exception ex)
    {
        ShowError(T("Der Ordner konnte nicht gelesen werden.", "The folder could not be read."), ex);
    }

    // Settings are saved even after a read error, because _currentFolder was already updated
    // above.
    SaveSettings();
}

private static IEnumerable<string> EnumerateShortcutFilesSafe(string root, bool recursive)
{
    // An explicit stack replaces recursion, so deep folder trees cannot overflow the call stack.
    // The walk is depth-first, but callers sort the results anyway.
    Stack<string> pending = new();
    pending.Push(root);
    while (pending.Count > 0)
    {
        string current = pending.Pop();
        string[] files;
        // Files or subfolders that cannot be listed are treated as empty, so access-denied folders
        // are skipped instead of ending the whole enumeration.
        try { files = Directory.GetFiles(current); }
        catch { files = Array.Empty<string>(); }
        foreach (string file in files)
        {
            if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                yield return file;
        }

        if (!recursive)
            continue;
        string[] directories;
        try { directories = Directory.GetDirectories(current); }
        catch { directories = Array.Empty<string>(); }
        foreach (string directory in directories)
            pending.Push(directory);
    }
}

private static string? DroppedFile(DragEventArgs e)
{
    // Only a drop of exactly one path is accepted; zero or several files return null.
    if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
        e.Data.GetData(DataFormats.FileDrop) is not string[] files ||
        files.Length != 1)
        return null;

    string source = files[0];
    // When a .png is dropped and a same-named .ico sits beside it, the .ico is used instead. For
    // example, a.png with a.ico present yields a.ico. Any other path, including a folder, is
    // returned unchanged.
    string? companionIco = Path.GetExtension(source).Equals(".png", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(source, ".ico") : null;
    return companionIco != null && File.Exists(companionIco) ? companionIco : source;
}

private static string? PngDroppedFile(DragEventArgs e)
{
    if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
        e.Data.GetData(DataFormats.FileDrop) is not string[] files ||
        files.Length != 1)
        return null;

    string source = files[0];
    // This is the mirror image of DroppedFile: a dropped .ico is swapped for a same-named .png,
    // for targets that store PNGs.
    string? companionPng = Path.GetExtension(source).Equals(".ico", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(source, ".png") : null;
    return companionPng != null && File.Exists(companionPng) ? companionPng : source;
}

/// <summary>
/// The extension must be listed in ImageExtensions. Existence is checked again here, because the
/// companion-file swap may return a path the user never dragged.
/// </summary>
private static bool ValidImage(string? path) =>
    path is not null && File.Exists(path) && ImageExtensions.Contains(Path.GetExtension(path));

private void Card_DragEnter(object sender, DragEventArgs e)
{
    // Shortcut cards use DroppedFile, so they prefer .ico companions, while Start11 and dock cards
    // prefer .png.
    e.Effects = ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
    Highlight(sender, e.Effects == DragDropEffects.Copy);
    e.Handled = true;
}

private void Card_DragLeave(object sender, DragEventArgs e)
{
    ResetBorder(sender);
}

private void Card_DragOver(object sender, DragEventArgs e)
{
    e.Effects = ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
}

private void Card_Drop(object sender, DragEventArgs e)
{
    ResetBorder(sender);
    string? source = DroppedFile(e);
    if (!ValidImage(source) || sender is not Border { DataContext: ShortcutItem item })
        return;

    if (_builderMode)
    {
        StageBuilderShortcut(item, source!);
        return;
    }

    try
    {
        // The usage key always uses the "shortcut:" prefix, even for taskbar items. The catalog
        // key in the undo below depends on IsTaskbar.
        string usageKey = "shortcut:" + item.Path;
        SuggestionUsage previousUsage = SuggestionUsageStore.Get(usageKey);
        string previousLocation = UndoSupport.PreserveIconLocation(ShortcutService.GetIconLocation(item.Path));
        string shortcutIcons = Path.Combine(AppPaths.DataRoot, "ShortcutIcons");
        Directory.CreateDirectory(shortcutIcons);
        // The managed icon path is derived from the shortcut path and the source file, inside
        // DataRoot\ShortcutIcons. Any image is converted to .ico before it is assigned.
        string icon = ManagedIconPath.For(shortcutIcons, item.Path, source!, ".ico");
        // The conversion runs synchronously on the UI thread, because this handler is not async.
        IcoConverter.CreateIcon(source!, icon);
        SetShortcutWithElevation(item.Path, icon);
        if (item.IsTaskbar)
            ProfileCatalog.RecordTaskbarShortcut(item, icon);
        else
            ProfileCatalog.RecordShortcut(item.Path, item.Name, icon);
        // Asks the shell to refresh, so Explorer shows the new icon. The card uses the converted
        // file and falls back to the shell icon if that file cannot be loaded.
        ShortcutService.RefreshShellIcons(item.Path);
        item.Icon = ShortcutService.LoadIconFile(icon) ?? ShortcutService.GetShellIcon(item.Path);
        SuggestionUsageStore.Record(usageKey, source!);
        SetUndo(async () =>
        {
            SetShortcutLocationWithElevation(item.Path, previousLocation);
            ShortcutService.RefreshShellIcons(item.Path);
            item.Icon = ShortcutService.GetAssignedIcon(item.Path) ?? ShortcutService.GetShellIcon(item.Path);
            // If the shortcut had no icon location before, undo removes the catalog entry under
            // the key matching its kind. Otherwise it records the previous icon again as a taskbar
            // or an ordinary entry.
            if (string.IsNullOrWhiteSpace(previousLocation))
                ProfileCatalog.Remove((item.IsTaskbar ? "taskbar:" : "shortcut:") + item.Path);
            else if (item.IsTaskbar)
                ProfileCatalog.RecordTaskbarShortcut(item, UndoSupport.IconPath(previousLocation));
            else
                ProfileCatalog.RecordShortcut(item.Path, item.Name, UndoSupport.IconPath(previousLocation));
            if (!string.IsNullOrWhiteSpace(previousLocation) && EmptyBuilderView)
                item.Icon = NeutralIcon();
            SuggestionUsageStore.Restore(usageKey, previousUsage);
            await Task.CompletedTask;
        }, item.Name);
        StatusText.Text = T($"Icon von „{item.Name}“ wurde ersetzt.", $"The icon for “{item.Name}” was replaced.");
    }
    catch (Exception ex)
    {
        ShowError(T("Das Shortcut-Icon konnte nicht ersetzt werden.", "The shortcut icon could not be replaced."), ex);
    }
}

private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
{
    // A double-click opens the shortcut through the shell. Launch failures are ignored, so a
    // broken target produces no error dialog.
    if (e.ClickCount == 2 && sender is Border { DataContext: ShortcutItem item })
    {
        try { Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true }); }
        catch { }
    }
}

private void Window_DragOver(object sender, DragEventArgs e)
{
    string? folder = DroppedFile(e);
    // The window accepts only a single dropped folder. Dropping one switches to the shortcuts tab
    // and loads it.
    e.Effects = folder is not null && Directory.Exists(folder) ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
}

private void Window_Drop(object sender, DragEventArgs e)
{
    string? folder = DroppedFile(e);
    if (folder is not null && Directory.Exists(folder))
    {
        MainTabs.SelectedItem = ShortcutsTab;
        LoadFolder(folder);
    }
}

internal void Target_DragEnter(object sender, DragEventArgs e)
{
    e.Effects = ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
    Highlight(sender, e.Effects == DragDropEffects.Copy);
    e.Handled = true;
}

internal void Target_DragLeave(object sender, DragEventArgs e) => ResetBorder(sender);

internal void Target_DragOver(object sender, DragEventArgs e)
{
    e.Effects = ValidImage(DroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
}

internal async void Target_Drop(object sender, DragEventArgs e)
{
    ResetBorder(sender);
    string? source = DroppedFile(e);
    if (!ValidImage(source) || sender is not Border { DataContext: IconTarget target })
        return;

    if (_builderMode)
    {
        await StageBuilderTarget(target, source!);
        return;
    }

    try
    {
        SuggestionUsage previousUsage = SuggestionUsageStore.Get(target.Id);
        // Four pieces of state are captured before the change: the current location, whether a
        // custom assignment exists, whether the store tracks the target, and the displayed image.
        // Undo restores each of them separately.
        string previousLocation = UndoSupport.PreserveIconLocation(TargetService.CurrentIconPath(target));
        bool previousCustom = TargetService.HasCustomAssignment(target);
        bool previousManaged = AssignmentStore.Contains(target);
        var previousImage = target.Icon;
        string managedFolder = Path.Combine(AppPaths.DataRoot, "Icons");
        Directory.CreateDirectory(managedFolder);
        string icon = ManagedIconPath.For(managedFolder, target.Id, source!, ".ico");
        // The conversion runs on a background thread. ApplyWithElevation and the store updates
        // continue on the UI thread after the await.
        await Task.Run(() => IcoConverter.CreateIcon(source!, icon));
        ApplyWithElevation(target, icon, false);
        AssignmentStore.Record(target, icon);
        ProfileCatalog.Record(target, icon);
        // The appended ",0" selects the first icon in the file, using the "path,index" location
        // form.
        target.Icon = ShellService.GetIconFromLocation(icon + ",0");
        SuggestionUsageStore.Record(target.Id, source!);
        StatusText.Text = T($"Icon für „{target.Name}“ gespeichert.", $"Icon for “{target.Name}” saved.");
        SetUndo(async () =>
        {
            // If the target had a custom icon before, undo reapplies it. Otherwise it calls
            // ApplyWithElevation with null and true to go back to the default.
            if (previousCustom)
                ApplyWithElevation(target, UndoSupport.IconPath(previousLocation), false);
            else
                ApplyWithElevation(target, null, true);
            // The assignment store and the catalog are restored according to whether the target
            // was managed before, independently of the custom-icon branch above.
            if (previousManaged)
            {
                AssignmentStore.Record(target, UndoSupport.IconPath(previousLocation));
                ProfileCatalog.Record(target, UndoSupport.IconPath(previousLocation));
            }
            else
            {
                AssignmentStore.Remove(target);
                ProfileCatalog.Remove(target.Id);
            }
            target.Icon = previousImage;
            SuggestionUsageStore.Restore(target.Id, previousUsage);
            await Task.CompletedTask;
        }, target.Name);
    }
    catch (Exception ex)
    {
        ShowError(T("Das Icon konnte nicht geändert werden.", "The icon could not be changed."), ex);
    }
}
}
