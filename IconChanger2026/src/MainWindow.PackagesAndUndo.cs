/*
 * Imports icon packages, either applying them to the system at once or staging them as a builder
 * draft that ApplyDraft_Click applies later. It also keeps a single-step undo action, and retries
 * icon writes that fail with access denied through an elevated copy of the running executable.
 * ImportProfile_Click inspects the package against the current target lists and shows a preview.
 * It then fills the _pending fields for staging, or applies the selected items directly.
 * ApplyDraft_Click reads those fields, uses the same per-item dispatch and counting, and resets
 * them afterwards. The preview handlers show either a temporary package exported from the draft or
 * the icons currently visible.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IconChanger2026;

public partial class MainWindow : Window
{
    /// <summary>
    /// Asks for a package file, runs ProfileService.Inspect against every known target list and
    /// shows ProfileImportWindow. Cancelling the file dialog or the preview returns with nothing
    /// changed. After confirmation it clears the undo slot, replaces the wallpaper list and then
    /// either stages or applies. An exception outside the per-item loop, for example from Inspect
    /// or ExtractAppearance, ends in ShowError, which puts the message in the status bar.
    /// </summary>
    private void ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "IconChanger-Paket (*.icpackage.zip)|*.icpackage.zip|ZIP (*.zip)|*.zip" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Only these five lists are merged into one; the Start11, Nexus and portable dock
            // lists are passed to Inspect as separate arguments.
            var targets = FolderTargets
                .Concat(SystemTargets)
                .Concat(ControlPanelTargets)
                .Concat(AppTargets)
                .Concat(FileTypeTargets)
                .ToList();
            var inspection = ProfileService.Inspect(
                dialog.FileName,
                targets,
                Start11Targets,
                NexusTargets,
                PortableDockTargets,
                _english);
            // The appearance is extracted once, and the preview, the wallpaper list and the later
            // cursor steps all use this single result.
            var appearance = ProfileService.ExtractAppearance(dialog.FileName, inspection.Manifest);
            var preview = new ProfileImportWindow(
                inspection.Manifest.Name,
                inspection.Manifest.Description,
                inspection.Items,
                _english,
                appearance)
            {
                Owner = this
            };
            if (preview.ShowDialog() != true) return;
            // Once an import is confirmed, the previous single-change undo is no longer offered,
            // because the import may overwrite what it would restore.
            ClearUndo();
            // The wallpaper list is replaced with the package's wallpapers. The preselected
            // wallpaper is the one chosen in the preview, otherwise the package default, otherwise
            // the first entry. With an empty package the selection is null. The appearance before
            // the import is kept for the backup.
            var previousAppearance = (Wallpapers: Wallpapers.ToList(), WallpaperId: SelectedWallpaper?.Id, Cursor: _cursorScheme);
            Wallpapers.Clear();
            foreach (var wallpaper in appearance.Wallpapers)
                Wallpapers.Add(new WallpaperSource { Id = wallpaper.Id, Name = wallpaper.Name, Path = wallpaper.Path });
            // For example, if the preview chose no wallpaper and DefaultWallpaperId matches no
            // entry, the first wallpaper of the package is selected.
            SelectedWallpaper = Wallpapers.FirstOrDefault(x => x.Id == (preview.SelectedWallpaper?.Id ?? appearance.DefaultWallpaperId))
                                ?? Wallpapers.FirstOrDefault();
            WallpaperList.SelectedItem = SelectedWallpaper;
            // Staging happens when builder mode is already on or the preview asked for stage only.
            // In that branch no icon is written to the system, and the choices wait in the
            // _pending fields for ApplyDraft_Click.
            if (_builderMode || preview.StageOnly)
            {
                // ToList fixes which items belong to the draft, so ApplyDraft_Click later iterates
                // this snapshot rather than the preview's collection.
                _pendingImportItems = preview.Items.Where(x => x.IsSelected).ToList();
                _pendingImportAppearance = appearance;
                _pendingWallpaper = preview.SelectedWallpaper;
                _pendingApplyCursor = preview.ApplyCursorScheme;
                _pendingCreateBackup = preview.CreateBackup;
                // A later draft backup exports this appearance, captured before the wallpaper list
                // was replaced, not the package's.
                _pendingBackupAppearance = previousAppearance;
                // The checkbox is set only when builder mode was off, so a stage-only import also
                // leaves the window in builder mode.
                if (!_builderMode)
                    BuilderModeCheckBox.IsChecked = true;
                // Here the cursor scheme is only imported for display; CursorSchemeService.Apply
                // is not called until the draft is applied.
                _cursorScheme = appearance.CursorScheme == null ? null : CursorSchemeService.Import(appearance.CursorScheme.InfPath);
                CursorInfText.Text = _cursorScheme == null ? "" : $"{_cursorScheme.Name} · {Path.GetFileName(_cursorScheme.InfPath)} · {_cursorScheme.Files.Count} CUR/ANI";
                var staged = 0;
                // Each selected item is recorded in the builder catalogue under the first non-null
                // kind, checked in the order Target, Start11Target, NexusTarget,
                // PortableDockTarget, ShortcutPath. An item with none of them is skipped and not
                // counted in staged.
                foreach (var item in preview.Items.Where(x => x.IsSelected))
                {
                    if (item.Target != null)
                        ProfileCatalog.RecordBuilder(item.Target, item.IconPath);
                    else if (item.Start11Target != null)
                        ProfileCatalog.RecordBuilder(item.Start11Target, item.IconPath);
                    else if (item.NexusTarget != null)
                        ProfileCatalog.RecordBuilder(item.NexusTarget, item.IconPath);
                    else if (item.PortableDockTarget != null)
                        ProfileCatalog.RecordBuilder(item.PortableDockTarget, item.IconPath);
                    else if (item.ShortcutPath != null)
                    {
                        // Taskbar shortcuts also keep the entry's target path and AppUserModelId,
                        // while plain shortcuts keep only path, name and icon.
                        if (item.Entry.Kind == "TaskbarShortcut")
                            ProfileCatalog.RecordBuilderTaskbarShortcut(
                                item.ShortcutPath,
                                item.Name,
                                item.IconPath,
                                item.Entry.TargetPath,
                                item.Entry.AppUserModelId);
                        else
                            ProfileCatalog.RecordBuilderShortcut(item.ShortcutPath, item.Name, item.IconPath);
                    }
                    else
                        continue;
                    staged++;
                }
                // Reloading the current folder, if it still exists, and calling
                // ApplyBuilderPreviews let the staged assignments show in the lists.
                if (Directory.Exists(_currentFolder))
                    LoadFolder(_currentFolder);
                ApplyBuilderPreviews();
                StatusText.Text = T(
                    $"Paket in den Entwurf geladen: {staged}.",
                    $"Package loaded into the draft: {staged}.");
                UpdateLicenseUi();
                return;
            }
            // A backup is written only when the preview asked for one and the catalogue already
            // holds at least one entry. It exports the appearance from before the import, under a
            // yyyyMMdd-HHmmss local timestamp.
            if (preview.CreateBackup && ProfileCatalog.All().Count > 0)
            {
                var backupFolder = Path.Combine(AppPaths.DataRoot, "Backups");
                Directory.CreateDirectory(backupFolder);
                ProfileService.Export(
                    Path.Combine(backupFolder,
                        $"Before-import-{DateTime.Now:yyyyMMdd-HHmmss}.icpackage.zip"),
                    "Automatische Sicherung", "Vor Profilimport",
                    false, "IconChanger2026", previousAppearance.Wallpapers, previousAppearance.WallpaperId,
                    previousAppearance.Cursor);
            }
            var applied = 0;
            var failed = 0;
            // Each item has its own try block, so a failure raises failed and the loop goes on.
            // Every path ends in exactly one of applied++ or failed++, so the two counts add up to
            // the number of selected items.
            foreach (var item in preview.Items.Where(x => x.IsSelected))
                try
                {
                    if (item.Target != null)
                    {
                        // The system change comes first. The three stores are updated only if it
                        // returned without throwing, so an item that fails here is not recorded.
                        ApplyWithElevation(item.Target, item.IconPath);
                        AssignmentStore.Record(item.Target, item.IconPath);
                        ProfileCatalog.Record(item.Target, item.IconPath);
                        // Appending ",0" loads the first icon in the file to refresh the target's
                        // displayed image.
                        item.Target.Icon = ShellService.GetIconFromLocation(item.IconPath + ",0");
                        SuggestionUsageStore.Record(item.Target.Id, item.IconPath);
                    }
                    else if (item.Start11Target != null)
                    {
                        // A managed PNG copy is published first. That returned path is applied and
                        // stored in the catalogue, while usage statistics keep the source icon
                        // path.
                        var publishedIcon = Start11Service.SaveManagedPng(item.IconPath, item.Start11Target);
                        Start11Service.Apply(item.Start11Target, publishedIcon);
                        ProfileCatalog.Record(item.Start11Target, publishedIcon);
                        SuggestionUsageStore.Record(item.Start11Target.Id, item.IconPath);
                    }
                    else if (item.NexusTarget != null)
                    {
                        // A false result from RunNexusChange counts as a failure and skips the
                        // catalogue and usage updates for this item.
                        if (!RunNexusChange(() => NexusService.Apply(item.NexusTarget, item.IconPath), true))
                        {
                            failed++;
                            continue;
                        }
                        ProfileCatalog.Record(item.NexusTarget, item.IconPath);
                        SuggestionUsageStore.Record(item.NexusTarget.Id, item.IconPath);
                    }
                    else if (item.PortableDockTarget != null)
                    {
                        // Like Start11 items, dock items are applied with the published PNG path,
                        // but unlike them they are not recorded in SuggestionUsageStore.
                        var publishedIcon = PortableDockService.SaveManagedPng(item.IconPath, item.PortableDockTarget);
                        PortableDockService.Apply(item.PortableDockTarget, publishedIcon);
                        ProfileCatalog.Record(item.PortableDockTarget, publishedIcon);
                    }
                    else if (item.ShortcutPath != null)
                    {
                        // Usage keys are prefixed with "taskbar:" or "shortcut:", the same ids
                        // that ShowCurrentIconsPreview builds for shortcut rows.
                        SetShortcutWithElevation(item.ShortcutPath, item.IconPath);
                        if (item.Entry.Kind == "TaskbarShortcut")
                        {
                            ProfileCatalog.RecordTaskbarShortcut(
                                item.ShortcutPath,
                                item.Name,
                                item.IconPath,
                                item.Entry.TargetPath,
                                item.Entry.AppUserModelId);
                            SuggestionUsageStore.Record("taskbar:" + item.ShortcutPath, item.IconPath);
                        }
                        else
                        {
                            ProfileCatalog.RecordShortcut(item.ShortcutPath, item.Name, item.IconPath);
                            SuggestionUsageStore.Record("shortcut:" + item.ShortcutPath, item.IconPath);
                        }
                    }
                    else
                    {
                        // An item without any target or shortcut path counts as failed here,
                        // whereas the staging branch skips it without counting.
                        failed++;
                        continue;
                    }
                    applied++;
                }
                catch
                {
                    failed++;
                }
            // Wallpaper and cursor are applied after all items, whatever the failure count. The
            // wallpaper is the one chosen in the preview, not the package default.
            if (preview.SelectedWallpaper != null)
                WallpaperService.Apply(preview.SelectedWallpaper.Path);
            if (preview.ApplyCursorScheme && appearance.CursorScheme != null)
            {
                _cursorScheme = CursorSchemeService.Import(appearance.CursorScheme.InfPath);
                CursorSchemeService.Apply(_cursorScheme);
                CursorInfText.Text = $"{_cursorScheme.Name} · {Path.GetFileName(_cursorScheme.InfPath)} · {_cursorScheme.Files.Count} CUR/ANI";
            }
            // A single shell refresh after the whole batch updates the icons Explorer shows.
            ShellService.RefreshIcons();
            StatusText.Text = T($"Profil angewendet: {applied}, fehlgeschlagen: {failed}.",
                $"Profile applied: {applied}, failed: {failed}.");
        }
        catch (Exception ex)
        {
            ShowError(T("Das Profil konnte nicht importiert werden.", "The profile could not be imported."), ex);
        }
    }

    /// <summary>
    /// Applies the draft staged by ImportProfile_Click with the same per-item dispatch and counting
    /// as the direct import. An empty draft returns at once. If an exception escapes the loop, for
    /// instance from the backup export, the clearing steps below are not reached and the pending
    /// fields keep their values.
    /// </summary>
    private void ApplyDraft_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingImportItems.Count == 0) return;
        try
        {
            // The backup uses the appearance captured when the draft was staged, not the
            // wallpapers shown now.
            if (_pendingCreateBackup && ProfileCatalog.All().Count > 0)
            {
                var backupFolder = Path.Combine(AppPaths.DataRoot, "Backups");
                Directory.CreateDirectory(backupFolder);
                ProfileService.Export(
                    Path.Combine(backupFolder, $"Before-draft-{DateTime.Now:yyyyMMdd-HHmmss}.icpackage.zip"),
                    "Automatische Sicherung", "Vor dem Anwenden eines Paketentwurfs",
                    false, "IconChanger2026", _pendingBackupAppearance.Wallpapers, _pendingBackupAppearance.WallpaperId,
                    _pendingBackupAppearance.Cursor);
            }
            // Builder mode is switched off before any item is applied.
            BuilderModeCheckBox.IsChecked = false;
            var applied = 0;
            var failed = 0;
            foreach (var item in _pendingImportItems)
                try
                {
                    if (item.Target != null)
                    {
                        ApplyWithElevation(item.Target, item.IconPath);
                        AssignmentStore.Record(item.Target, item.IconPath);
                        ProfileCatalog.Record(item.Target, item.IconPath);
                        item.Target.Icon = ShellService.GetIconFromLocation(item.IconPath + ",0");
                        SuggestionUsageStore.Record(item.Target.Id, item.IconPath);
                    }
                    else if (item.Start11Target != null)
                    {
                        var publishedIcon = Start11Service.SaveManagedPng(item.IconPath, item.Start11Target);
                        Start11Service.Apply(item.Start11Target, publishedIcon);
                        ProfileCatalog.Record(item.Start11Target, publishedIcon);
                        SuggestionUsageStore.Record(item.Start11Target.Id, item.IconPath);
                    }
                    else if (item.NexusTarget != null)
                    {
                        if (!RunNexusChange(() => NexusService.Apply(item.NexusTarget, item.IconPath), true))
                        {
                            failed++;
                            continue;
                        }
                        ProfileCatalog.Record(item.NexusTarget, item.IconPath);
                        SuggestionUsageStore.Record(item.NexusTarget.Id, item.IconPath);
                    }
                    else if (item.PortableDockTarget != null)
                    {
                        var publishedIcon = PortableDockService.SaveManagedPng(item.IconPath, item.PortableDockTarget);
                        PortableDockService.Apply(item.PortableDockTarget, publishedIcon);
                        ProfileCatalog.Record(item.PortableDockTarget, publishedIcon);
                    }
                    else if (item.ShortcutPath != null)
                    {
                        SetShortcutWithElevation(item.ShortcutPath, item.IconPath);
                        if (item.Entry.Kind == "TaskbarShortcut")
                        {
                            ProfileCatalog.RecordTaskbarShortcut(
                                item.ShortcutPath,
                                item.Name,
                                item.IconPath,
                                item.Entry.TargetPath,
                                item.Entry.AppUserModelId);
                            SuggestionUsageStore.Record("taskbar:" + item.ShortcutPath, item.IconPath);
                        }
                        else
                        {
                            ProfileCatalog.RecordShortcut(item.ShortcutPath, item.Name, item.IconPath);
                            SuggestionUsageStore.Record("shortcut:" + item.ShortcutPath, item.IconPath);
                        }
                    }
                    else
                    {
                        failed++;
                        continue;
                    }
                    applied++;
                }
                catch
                {
                    failed++;
                }
            if (_pendingWallpaper != null)
                WallpaperService.Apply(_pendingWallpaper.Path);
            // The null-conditional check covers a draft whose appearance is null, so the cursor
            // step is simply skipped then.
            if (_pendingApplyCursor && _pendingImportAppearance?.CursorScheme != null)
            {
                _cursorScheme = CursorSchemeService.Import(_pendingImportAppearance.CursorScheme.InfPath);
                CursorSchemeService.Apply(_cursorScheme);
                CursorInfText.Text = $"{_cursorScheme.Name} · {Path.GetFileName(_cursorScheme.InfPath)} · {_cursorScheme.Files.Count} CUR/ANI";
            }
            // Every pending field is reset, and the tuple is set to default, so a second click
            // finds an empty list and returns.
            _pendingImportItems.Clear();
            _pendingImportAppearance = null;
            _pendingWallpaper = null;
            _pendingApplyCursor = false;
            _pendingCreateBackup = false;
            _pendingBackupAppearance = default;
            ShellService.RefreshIcons();
            UpdateLicenseUi();
            StatusText.Text = T($"Entwurf angewendet: {applied}, fehlgeschlagen: {failed}.",
                $"Draft applied: {applied}, failed: {failed}.");
        }
        catch (Exception ex)
        {
            ShowError(T("Der Paketentwurf konnte nicht angewendet werden.", "The package draft could not be applied."), ex);
        }
    }

    /// <summary>
    /// When enabled is true and the sender is a Border, draws a 2-pixel border in a fixed RGB
    /// colour. With false nothing changes, so an existing highlight stays until ResetBorder is
    /// called.
    /// </summary>
    private static void Highlight(object sender, bool enabled)
    {
        if (!enabled) return;
        if (sender is Border b)
        {
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x36));
            b.BorderThickness = new Thickness(2);
        }
    }

    /// <summary>
    /// Restores a 1-pixel border and takes the Line and Card brushes from application resources. A
    /// missing or non-Brush resource becomes null through the as cast.
    /// </summary>
    private static void ResetBorder(object sender)
    {
        if (sender is Border b)
        {
            b.BorderBrush = System.Windows.Application.Current.Resources["Line"] as Brush;
            b.BorderThickness = new Thickness(1);
            b.Background = System.Windows.Application.Current.Resources["Card"] as Brush;
        }
    }

    /// <summary>
    /// Treats as access denied an UnauthorizedAccessException, a SecurityException, a
    /// Win32Exception with native code 5, or a COMException with HRESULT 0x80070005, the HRESULT
    /// form of Win32 error 5. Inner exceptions are checked recursively, so a wrapped denial matches
    /// as well.
    /// </summary>
    private static bool AccessDenied(Exception ex) => ex is UnauthorizedAccessException or System.Security.SecurityException || ex is System.ComponentModel.Win32Exception w && w.NativeErrorCode == 5 || ex is COMException c && c.ErrorCode == unchecked((int)0x80070005) || ex.InnerException != null && AccessDenied(ex.InnerException);
    /// <summary>
    /// Only one undo action is kept: a new call replaces the previous action, and the name is used
    /// in the status message after undoing.
    /// </summary>
    private void SetUndo(Func<Task> undo, string name)
    {
        _undoLast = undo;
        _undoName = name;
        UndoButton.IsEnabled = true;
    }
    private void ClearUndo()
    {
        _undoLast = null;
        _undoName = string.Empty;
        UndoButton.IsEnabled = false;
    }
    /// <summary>
    /// The action is taken out of _undoLast before the await, so a second click during the undo
    /// finds nothing. If the undo throws, the action is put back and the button re-enabled so the
    /// user can try again.
    /// </summary>
    private async void UndoLast_Click(object sender, RoutedEventArgs e)
    {
        var undo = _undoLast;
        if (undo == null) return;
        UndoButton.IsEnabled = false;
        _undoLast = null;
        try
        {
            await undo();
            StatusText.Text = T("Letzte Icon-Änderung für „" + _undoName + "“ wurde rückgängig gemacht.", "The last icon change for “" + _undoName + "” was undone.");
        }
        catch (Exception ex)
        {
            _undoLast = undo;
            UndoButton.IsEnabled = true;
            ShowError(T("Die letzte Icon-Änderung konnte nicht rückgängig gemacht werden.", "The last icon change could not be undone."), ex);
        }
    }
    /// <summary>
    /// Sets the shortcut icon in process, and repeats it through RunElevated only when that fails
    /// with access denied; other exceptions reach the caller.
    /// </summary>
    private static void SetShortcutWithElevation(string shortcut, string icon) { try { ShortcutService.SetIcon(shortcut, icon); } catch (Exception ex) when (AccessDenied(ex)) { RunElevated("--set-icon", shortcut, icon); } }
    /// <summary>
    /// Same pattern as SetShortcutWithElevation, but it writes a full icon location through the
    /// --restore-icon-location command.
    /// </summary>
    private static void SetShortcutLocationWithElevation(string shortcut, string location) { try { ShortcutService.SetIconLocation(shortcut, location); } catch (Exception ex) when (AccessDenied(ex)) { RunElevated("--restore-icon-location", shortcut, location); } }
    /// <summary>
    /// Applies an icon to one target, or resets it when reset is true, and retries through
    /// RunElevated on access denied. The elevated arguments differ between set and reset. A machine
    /// shell icon set passes the registry value name and the icon, while its reset passes the
    /// target id and the value name.
    /// </summary>
    private static void ApplyWithElevation(IconTarget target, string icon, bool reset = false)
    {
        if (target.Kind is IconTargetKind.MachineShellIcon)
        {
            // The current value is captured before any write is attempted, so it is stored even
            // when the in-process write fails and elevation takes over.
            if (!reset) OriginalValueStore.Capture(target.Id, TargetService.ReadMachineShellIcon(target.RegistryValueName));
            try { if (reset) TargetService.Reset(target); else TargetService.Apply(target, icon); }
            catch (Exception ex) when (AccessDenied(ex)) { RunElevated(reset ? "--reset-machine-shell-icon" : "--set-machine-shell-icon", reset ? target.Id : target.RegistryValueName, reset ? target.RegistryValueName : icon); }
        }
        else if (target.Kind is IconTargetKind.Drive)
        {
            // Drive ids begin with "drive:", and Substring drops those six characters, so
            // "drive:X" yields "X".
            var drive = target.Id.Substring("drive:".Length);
            if (!reset) OriginalValueStore.Capture(target.Id, TargetService.ReadDriveIcon(drive));
            try { if (reset) TargetService.Reset(target); else TargetService.Apply(target, icon); }
            catch (Exception ex) when (AccessDenied(ex)) { RunElevated(reset ? "--reset-drive-icon" : "--set-drive-icon", reset ? target.Id : drive, reset ? drive : icon); }
        }
        else if (target.Kind is IconTargetKind.Folder)
        {
            // The shell refresh runs only after an in-process success. The elevated folder command
            // always gets the icon argument, even for a reset.
            try { if (reset) TargetService.RemoveFolderIcon(target.Path); else TargetService.SetFolderIcon(target.Path, icon); ShellService.RefreshIcons(); }
            catch (Exception ex) when (AccessDenied(ex)) { RunElevated(reset ? "--reset-folder-icon" : "--set-folder-icon", target.Path, icon); }
        }
        else
        {
            // For all other kinds, only Shortcut targets are retried elevated; an access-denied
            // error on any other kind propagates.
            try { if (reset) TargetService.Reset(target); else TargetService.Apply(target, icon); }
            catch (Exception ex) when (target.Kind is IconTargetKind.Shortcut && AccessDenied(ex)) { RunElevated(reset ? "--reset-shortcut" : "--set-shortcut-icon", target.Path, icon); }
        }
    }
    /// <summary>
    /// Starts the running executable again, hidden, with the runas verb, which asks Windows for
    /// elevation, and blocks until that process exits. A nonzero exit code becomes
    /// UnauthorizedAccessException. If the elevation prompt is declined, Process.Start throws a
    /// Win32Exception that reaches the caller.
    /// </summary>
    private static void RunElevated(string command, string path, string? icon)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Application path is unavailable.");
        var info = new ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        // When the process runs under dotnet.exe, the entry assembly path is passed first so the
        // host starts this application again.
        if (Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) info.ArgumentList.Add(Assembly.GetEntryAssembly()?.Location ?? throw new InvalidOperationException("Application path is unavailable."));
        // A null icon leaves out the third argument, giving the helper only a command and a path.
        info.ArgumentList.Add(command); info.ArgumentList.Add(path); if (icon != null) info.ArgumentList.Add(icon);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Elevation helper could not start.");
        process.WaitForExit();
        if (process.ExitCode != 0) throw new UnauthorizedAccessException("Windows denied the change.");
    }

    /// <summary>
    /// Writes the target paths one per line to a GUID-named file under the data root. The file is
    /// handed to one elevated process, so resetting many shortcuts takes a single elevation prompt.
    /// </summary>
    private static void ResetShortcutsElevated(List<IconTarget> targets)
    {
        Directory.CreateDirectory(AppPaths.DataRoot);
        var pathFile = Path.Combine(AppPaths.DataRoot, "reset-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(pathFile, targets.Select(x => x.Path));
        RunElevated("--reset-shortcuts-file", pathFile, null);
    }

    /// <summary>
    /// Lets the user preview either the icons currently visible or the draft. The draft is exported
    /// to a GUID-named package in the temp folder and shown. The file is deleted in finally, and a
    /// failed delete is ignored.
    /// </summary>
    private void PackagePreview_Click(object sender, RoutedEventArgs e)
    {
        var source = IconChanger2026.Previewing.PackagePreviewUi.ChooseSource(this, _builderMode, _english);
        if (source == IconChanger2026.Previewing.PreviewSourceChoice.None)
            return;
        if (source == IconChanger2026.Previewing.PreviewSourceChoice.Current)
        {
            ShowCurrentIconsPreview();
            return;
        }
        var temp = Path.Combine(Path.GetTempPath(), $"IconChanger-Admin-Preview-{Guid.NewGuid():N}.icpackage.zip");
        try
        {
            // The name is built from the builder's target edition, using the English display form
            // when the second argument is true.
            var name = T("Aktueller " + EditionDisplayName(_builderTargetEdition) + "-Entwurf",
                "Current " + EditionDisplayName(_builderTargetEdition, true) + " draft");
            ProfileService.Export(
                temp,
                name,
                string.Empty,
                true,
                _builderTargetEdition);
            IconChanger2026.Previewing.PackagePreviewUi.Show(this, temp, 5, _english);
        }
        catch (Exception ex)
        {
            ShowError(T("Die Entwurfsvorschau konnte nicht erstellt werden.",
                "The draft preview could not be created."), ex);
        }
        finally
        {
            try { File.Delete(temp); }
            catch { }
        }
    }

    /// <summary>
    /// Writes a UTF-8 text snapshot under Backups/FullReset. It has a header, then one
    /// tab-separated line per target with its current icon path, then one per shortcut with its
    /// icon location.
    /// </summary>
    private static void CreateResetBackup(IEnumerable<IconTarget> targets, IEnumerable<string> shortcuts)
    {
        var folder = Path.Combine(AppPaths.DataRoot, "Backups", "FullReset");
        Directory.CreateDirectory(folder);
        var lines = new List<string> { "IconChanger 2026 ADMIN full-reset backup", DateTime.Now.ToString("O"), "", "Targets:" };
        lines.AddRange(targets.Select(x => x.Id + "\t" + TargetService.CurrentIconPath(x)));
        lines.Add("");
        lines.Add("Shortcuts:");
        lines.AddRange(shortcuts.Select(x => x + "\t" + ShortcutService.GetIconLocation(x)));
        File.WriteAllLines(Path.Combine(folder, "IconChanger-ADMIN-before-full-reset-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"), lines, Encoding.UTF8);
    }

    private void ShowCurrentIconsPreview()
    {
        // Catalogue ids are compared case-insensitively, so a shortcut path with different casing
        // still marks its row as packaged.
        var packaged = ProfileCatalog.All().Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var items = new List<IconChanger2026.Previewing.CurrentIconPreviewItem>();
        foreach (var shortcut in Shortcuts.Concat(TaskbarShortcuts))
        {
            // The id uses the same "taskbar:" or "shortcut:" prefix as the import loops, so it can
            // match catalogue entries recorded there.
            var id = (shortcut.IsTaskbar ? "taskbar:" : "shortcut:") + shortcut.Path;
            // The icon assigned to the shortcut is shown if there is one, otherwise the icon the
            // shell displays for it.
            items.Add(new(id, shortcut.IsTaskbar ? "TaskbarShortcut" : "Shortcut", shortcut.Name,
                ShortcutService.GetAssignedIcon(shortcut.Path) ?? ShortcutService.GetShellIcon(shortcut.Path), packaged.Contains(id)));
        }
        foreach (var target in FolderTargets.Concat(SystemTargets).Concat(ControlPanelTargets).Concat(AppTargets).Concat(FileTypeTargets))
        {
            var location = TargetService.CurrentIconPath(target);
            // An empty location, or one that fails to load, falls back to the target's own icon. A
            // location without a comma gets ",0", so C:\icons\a.ico becomes C:\icons\a.ico,0,
            // while shell32.dll,4 is used unchanged.
            var image = string.IsNullOrWhiteSpace(location)
                ? target.Icon
                : ShellService.GetIconFromLocation(location + (location.Contains(',') ? "" : ",0")) ?? target.Icon;
            items.Add(new(target.Id, target.Kind.ToString(), target.Name, image, packaged.Contains(target.Id)));
        }
        foreach (var item in NexusTargets)
            items.Add(new(item.Id, "Nexus", item.Name, LoadCurrentImage(item.IconPath, item.Icon), packaged.Contains(item.Id)));
        foreach (var item in Start11Targets)
            items.Add(new(item.Id, "Start11", item.Name, LoadCurrentImage(item.IconPath, item.Icon), packaged.Contains(item.Id)));
        foreach (var item in PortableDockTargets)
            items.Add(new(item.Id, item.Product, item.Name, LoadCurrentImage(item.IconPath, item.Icon), packaged.Contains(item.Id)));
        IconChanger2026.Previewing.PackagePreviewUi.ShowCurrent(
            this,
            "IconChanger2026",
            DisplayVersion(),
            items,
            _english);
    }

    /// <summary>
    /// Same rule as for the targets above, shared by the Nexus, Start11 and portable dock rows: a
    /// blank path or a failed load returns the fallback image.
    /// </summary>
    private static ImageSource? LoadCurrentImage(string path, ImageSource? fallback)
    {
        if (string.IsNullOrWhiteSpace(path)) return fallback;
        return ShellService.GetIconFromLocation(path + (path.Contains(',') ? "" : ",0")) ?? fallback;
    }

    /// <summary>
    /// The status bar shows only the message, while the dialog adds the exception text after a
    /// blank line.
    /// </summary>
    private void ShowError(string message, Exception ex)
    {
        StatusText.Text = message;
        System.Windows.MessageBox.Show(message + "\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
