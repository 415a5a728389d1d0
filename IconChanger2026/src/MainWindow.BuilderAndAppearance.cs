/*
 * Applies an icon suggestion to a shortcut, Nexus dock item, Start11 item or generic target,
 * stages icon assignments into the package draft, manages the wallpaper and cursor-scheme choices,
 * and exports the package. A live suggestion first snapshots the item's prior state, then converts
 * the source image into a managed file under AppPaths.DataRoot. It applies that file, records it
 * in ProfileCatalog and SuggestionUsageStore, and appends an undo closure that restores the
 * snapshot. The staging methods write only builder entries in ProfileCatalog and register their
 * undo through SetUndo. Wallpapers, SelectedWallpaper and _cursorScheme are shared fields that the
 * wallpaper and cursor handlers fill and ExportProfile_Click reads.
 */
using System.IO.Compression;
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace IconChanger2026;

public partial class MainWindow
{
    /// <summary>
    /// Picks the first non-null of Shortcut, NexusTarget and Start11Target, falling back to Target,
    /// and throws if Target is also null. On success it appends exactly one undo closure to the
    /// caller's undoActions list. If the conversion or apply step throws, the exception reaches the
    /// caller and no undo is added for this item.
    /// </summary>
    private async Task ApplySuggestion(IconSuggestionItem item, List<Func<Task>> undoActions)
    {
        if (item.Shortcut is not null)
        {
            var shortcut = item.Shortcut;
            // The prior usage and icon location are read before anything changes, so the undo
            // closure restores the state from before this suggestion and not the state it created.
            var previousUsage = SuggestionUsageStore.Get(item.TargetKey);
            var previousShortcutLocation = UndoSupport.PreserveIconLocation(ShortcutService.GetIconLocation(shortcut.Path));
            var previousShortcutImage = shortcut.Icon;
            var directory = Path.Combine(AppPaths.DataRoot, "ShortcutIcons");
            Directory.CreateDirectory(directory);
            var icon = ManagedIconPath.For(directory, shortcut.Path, item.IconPath, ".ico");
            // The image conversion runs off the UI thread. If it throws, the shortcut has not been
            // touched yet, because SetShortcutWithElevation only runs afterwards.
            await Task.Run(() => IcoConverter.CreateIcon(item.IconPath, icon));
            SetShortcutWithElevation(shortcut.Path, icon);
            ProfileCatalog.RecordShortcut(shortcut.Path, shortcut.Name, icon);
            ShortcutService.RefreshShellIcons(shortcut.Path);
            // Prefers the freshly written .ico file and falls back to the shell's own icon for the
            // shortcut when loading it returns null.
            shortcut.Icon = ShortcutService.LoadIconFile(icon) ?? ShortcutService.GetShellIcon(shortcut.Path);
            SuggestionUsageStore.Record(item.TargetKey, item.IconPath);
            // The closure captures the snapshot values taken above. Its body is synchronous;
            // awaiting Task.CompletedTask only satisfies the async delegate type.
            undoActions.Add(async () =>
            {
                SetShortcutLocationWithElevation(shortcut.Path, previousShortcutLocation);
                ShortcutService.RefreshShellIcons(shortcut.Path);
                shortcut.Icon = previousShortcutImage;
                // An empty preserved location means the shortcut had no icon location before, so
                // the catalog entry keyed "shortcut:" plus the path is removed instead of being
                // rewritten.
                if (string.IsNullOrWhiteSpace(previousShortcutLocation))
                {
                    ProfileCatalog.Remove($"shortcut:{shortcut.Path}");
                }
                else
                {
                    ProfileCatalog.RecordShortcut(shortcut.Path, shortcut.Name, UndoSupport.IconPath(previousShortcutLocation));
                }
                SuggestionUsageStore.Restore(item.TargetKey, previousUsage);
                await Task.CompletedTask;
            });
            return;
        }
        if (item.NexusTarget is not null)
        {
            var nexus = item.NexusTarget;
            var previousUsage = SuggestionUsageStore.Get(item.TargetKey);
            var previousNexusPath = UndoSupport.PreserveIconLocation(nexus.IconPath);
            var previousNexusImage = nexus.Icon;
            var directory = Path.Combine(AppPaths.DataRoot, "NexusIcons");
            Directory.CreateDirectory(directory);
            var icon = ManagedIconPath.For(directory, nexus.Id, item.IconPath, ".ico");
            await Task.Run(() => IcoConverter.CreateIcon(item.IconPath, icon));
            // When RunNexusChange returns false, an OperationCanceledException is thrown. The .ico
            // file already exists at that point, but usage is not recorded and no undo is added.
            if (!RunNexusChange(() => NexusService.Apply(nexus, icon)))
            {
                throw new OperationCanceledException("Nexus update was cancelled.");
            }
            SuggestionUsageStore.Record(item.TargetKey, item.IconPath);
            undoActions.Add(async () =>
            {
                // If the undo change is refused, this throws before nexus.Icon and the usage
                // record are restored, so both stay at the applied state.
                if (!RunNexusChange(() => NexusService.Apply(nexus, UndoSupport.IconPath(previousNexusPath)), false))
                {
                    throw new InvalidOperationException("Nexus undo was cancelled.");
                }
                nexus.Icon = previousNexusImage;
                SuggestionUsageStore.Restore(item.TargetKey, previousUsage);
                await Task.CompletedTask;
            });
            // The backup-restore button becomes usable only after a Nexus change has gone through.
            RestoreNexusBackupButton.IsEnabled = true;
            return;
        }
        if (item.Start11Target is not null)
        {
            var start11 = item.Start11Target;
            var previousUsage = SuggestionUsageStore.Get(item.TargetKey);
            var previousStart11Path = UndoSupport.PreserveIconLocation(start11.IconPath);
            var previousStart11Image = start11.Icon;
            // Start11 gets a PNG produced by Start11Service.SaveManagedPng instead of the .ico
            // that the other branches build, and it is applied without any elevation wrapper.
            var png = await Task.Run(() => Start11Service.SaveManagedPng(item.IconPath, start11));
            Start11Service.Apply(start11, png);
            ProfileCatalog.Record(start11, png);
            SuggestionUsageStore.Record(item.TargetKey, item.IconPath);
            undoActions.Add(async () =>
            {
                // With no previous icon path, undo calls Start11Service.Restore and drops the
                // catalog entry; otherwise it reapplies and re-records the preserved path.
                if (string.IsNullOrWhiteSpace(previousStart11Path))
                {
                    Start11Service.Restore(start11);
                    ProfileCatalog.Remove(start11.Id);
                }
                else
                {
                    Start11Service.Apply(start11, UndoSupport.IconPath(previousStart11Path));
                    ProfileCatalog.Record(start11, UndoSupport.IconPath(previousStart11Path));
                }
                start11.Icon = previousStart11Image;
                SuggestionUsageStore.Restore(item.TargetKey, previousUsage);
                await Task.CompletedTask;
            });
            RestoreStart11BackupButton.IsEnabled = true;
            return;
        }
        // Generic targets are handled last; a suggestion with none of the four targets set fails
        // here before any state is read.
        var target = item.Target ?? throw new InvalidOperationException("Suggestion target is unavailable.");
        var previousTargetUsage = SuggestionUsageStore.Get(item.TargetKey);
        var previousLocation = UndoSupport.PreserveIconLocation(TargetService.CurrentIconPath(target));
        // Whether a custom icon was set and whether AssignmentStore held the target are captured
        // separately, because the undo restores the applied icon and the stored records
        // independently.
        var previousCustom = TargetService.HasCustomAssignment(target);
        var previousManaged = AssignmentStore.Contains(target);
        var previousImage = target.Icon;
        var targetIconDirectory = Path.Combine(AppPaths.DataRoot, "Icons");
        Directory.CreateDirectory(targetIconDirectory);
        var targetIcon = ManagedIconPath.For(targetIconDirectory, target.Id, item.IconPath, ".ico");
        await Task.Run(() => IcoConverter.CreateIcon(item.IconPath, targetIcon));
        ApplyWithElevation(target, targetIcon);
        AssignmentStore.Record(target, targetIcon);
        ProfileCatalog.Record(target, targetIcon);
        target.Icon = ShellService.GetIconFromLocation($"{targetIcon},0");
        SuggestionUsageStore.Record(item.TargetKey, item.IconPath);
        undoActions.Add(async () =>
        {
            // A previously custom target gets its old location reapplied; otherwise
            // ApplyWithElevation is called with a null path and true.
            if (previousCustom)
                ApplyWithElevation(target, UndoSupport.IconPath(previousLocation), false);
            else
                ApplyWithElevation(target, null, true);
            // The AssignmentStore and ProfileCatalog records are rewritten to the old location
            // only if the target was in AssignmentStore before; otherwise both entries are
            // removed.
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
            SuggestionUsageStore.Restore(item.TargetKey, previousTargetUsage);
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// Creates the Builder\Icons folder under AppPaths.DataRoot if needed and returns a managed
    /// file path from the id, source and extension. The staging methods pass ".ico", or ".png" for
    /// Start11.
    /// </summary>
    private static string BuilderIconPath(string id, string source, string extension)
    {
        var directory = Path.Combine(AppPaths.DataRoot, "Builder", "Icons");
        Directory.CreateDirectory(directory);
        return ManagedIconPath.For(directory, id, source, extension);
    }

    /// <summary>
    /// Unlike the other staging methods, this converts the icon synchronously on the calling
    /// thread. Failures are shown through ShowError rather than thrown.
    /// </summary>
    private void StageBuilderShortcut(ShortcutItem item, string source)
    {
        try
        {
            // The prefix keeps a taskbar pin and a normal shortcut with the same path apart; for
            // example, a taskbar item at C:\a.lnk gets the key "taskbar:C:\a.lnk".
            var id = (item.IsTaskbar ? "taskbar:" : "shortcut:") + item.Path;
            // Any existing builder entry is read before it is overwritten, so undo can put that
            // entry's icon path back.
            var previous = ProfileCatalog.GetBuilder(id);
            var previousImage = item.Icon;
            var icon = BuilderIconPath(id, source, ".ico");
            IcoConverter.CreateIcon(source, icon);
            if (item.IsTaskbar)
                ProfileCatalog.RecordBuilderTaskbarShortcut(item, icon);
            else
                ProfileCatalog.RecordBuilderShortcut(item.Path, item.Name, icon);
            // If the new icon file cannot be loaded, the item keeps the image it already had.
            item.Icon = ShortcutService.LoadIconFile(icon) ?? item.Icon;
            // The undo is registered under the item's name; it changes only the draft entry and
            // the displayed image.
            SetUndo(async () =>
            {
                if (previous is null)
                    ProfileCatalog.RemoveBuilder(id);
                else if (item.IsTaskbar)
                    ProfileCatalog.RecordBuilderTaskbarShortcut(item, previous.IconPath);
                else
                    ProfileCatalog.RecordBuilderShortcut(item.Path, item.Name, previous.IconPath);
                // The old image is reloaded from the previous entry's file only while that file
                // still exists; otherwise the image captured before staging is shown.
                item.Icon = previous is null || !File.Exists(previous.IconPath)
                    ? previousImage
                    : ShortcutService.LoadIconFile(previous.IconPath) ?? previousImage;
                await Task.CompletedTask;
            }, item.Name);
            StatusText.Text = T($"„{item.Name}“ wurde dem Paketentwurf hinzugefügt.", $"“{item.Name}” was added to the package draft.");
        }
        catch (Exception ex)
        {
            ShowError(T("Die Zuordnung konnte nicht im Paketentwurf gespeichert werden.", "The assignment could not be stored in the package draft."), ex);
        }
    }

    /// <summary>
    /// Same staging pattern as for shortcuts, but the icon conversion runs on a worker thread and
    /// the draft key is the target's Id.
    /// </summary>
    private async Task StageBuilderTarget(IconTarget target, string source)
    {
        try
        {
            var previous = ProfileCatalog.GetBuilder(target.Id);
            var previousImage = target.Icon;
            var icon = BuilderIconPath(target.Id, source, ".ico");
            await Task.Run(() => IcoConverter.CreateIcon(source, icon));
            ProfileCatalog.RecordBuilder(target, icon);
            // The ",0" suffix asks the shell for the first icon in the new .ico file; a null
            // result keeps the current image.
            target.Icon = ShellService.GetIconFromLocation($"{icon},0") ?? target.Icon;
            SetUndo(async () =>
            {
                // No previous entry means the draft had nothing for this target, so undo removes
                // the entry; otherwise the earlier icon path is recorded again.
                if (previous is null) ProfileCatalog.RemoveBuilder(target.Id); else ProfileCatalog.RecordBuilder(target, previous.IconPath);
                target.Icon = previous is null || !File.Exists(previous.IconPath)
                    ? previousImage
                    : ShellService.GetIconFromLocation($"{previous.IconPath},0") ?? previousImage;
                await Task.CompletedTask;
            }, target.Name);
            StatusText.Text = T($"„{target.Name}“ wurde dem Paketentwurf hinzugefügt.", $"“{target.Name}” was added to the package draft.");
        }
        catch (Exception ex)
        {
            ShowError(T("Die Zuordnung konnte nicht im Paketentwurf gespeichert werden.", "The assignment could not be stored in the package draft."), ex);
        }
    }

    /// <summary>
    /// Stages a Nexus dock item exactly like a generic target, keyed by its Id, with its own error
    /// message.
    /// </summary>
    private async Task StageBuilderNexus(NexusDockItem target, string source)
    {
        try
        {
            var previous = ProfileCatalog.GetBuilder(target.Id);
            var previousImage = target.Icon;
            var icon = BuilderIconPath(target.Id, source, ".ico");
            await Task.Run(() => IcoConverter.CreateIcon(source, icon));
            ProfileCatalog.RecordBuilder(target, icon);
            target.Icon = ShellService.GetIconFromLocation($"{icon},0") ?? target.Icon;
            SetUndo(async () =>
            {
                if (previous is null) ProfileCatalog.RemoveBuilder(target.Id); else ProfileCatalog.RecordBuilder(target, previous.IconPath);
                target.Icon = previous is null || !File.Exists(previous.IconPath)
                    ? previousImage
                    : ShellService.GetIconFromLocation($"{previous.IconPath},0") ?? previousImage;
                await Task.CompletedTask;
            }, target.Name);
            StatusText.Text = T($"„{target.Name}“ wurde dem Paketentwurf hinzugefügt.", $"“{target.Name}” was added to the package draft.");
        }
        catch (Exception ex)
        {
            ShowError(T("Die Nexus-Zuordnung konnte nicht im Paketentwurf gespeichert werden.", "The Nexus assignment could not be stored in the package draft."), ex);
        }
    }

    /// <summary>
    /// Start11 draft entries store a PNG instead of an .ico, built on a worker thread.
    /// </summary>
    private async Task StageBuilderStart11(Start11Item target, string source)
    {
        try
        {
            var previous = ProfileCatalog.GetBuilder(target.Id);
            var previousImage = target.Icon;
            var png = BuilderIconPath(target.Id, source, ".png");
            await Task.Run(() =>
            {
                // A source whose extension is ".png" in any case, such as "x.PNG", is copied as
                // is, overwriting an older file. Any other format is decoded with System.Drawing
                // and re-encoded as PNG.
                if (Path.GetExtension(source).Equals(".png", StringComparison.OrdinalIgnoreCase)) File.Copy(source, png, true);
                else using (var bitmap = new System.Drawing.Bitmap(source)) bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            });
            ProfileCatalog.RecordBuilder(target, png);
            // The displayed image is read from the PNG through the shell with index 0; a null
            // result keeps the current image.
            target.Icon = ShellService.GetIconFromLocation($"{png},0") ?? target.Icon;
            SetUndo(async () =>
            {
                if (previous is null) ProfileCatalog.RemoveBuilder(target.Id); else ProfileCatalog.RecordBuilder(target, previous.IconPath);
                target.Icon = previous is null || !File.Exists(previous.IconPath)
                    ? previousImage
                    : ShellService.GetIconFromLocation($"{previous.IconPath},0") ?? previousImage;
                await Task.CompletedTask;
            }, target.Name);
            StatusText.Text = T($"„{target.Name}“ wurde dem Paketentwurf hinzugefügt.", $"“{target.Name}” was added to the package draft.");
        }
        catch (Exception ex)
        {
            ShowError(T("Die Start11-Zuordnung konnte nicht im Paketentwurf gespeichert werden.", "The Start11 assignment could not be stored in the package draft."), ex);
        }
    }

    /// <summary>
    /// Adds the chosen image files as wallpaper variants, skipping paths already in the list by
    /// case-insensitive comparison.
    /// </summary>
    private void AddWallpapers_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Wallpaper (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", Multiselect = true };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        foreach (var path in dialog.FileNames)
        {
            if (Wallpapers.Any(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            Wallpapers.Add(new WallpaperSource { Name = Path.GetFileNameWithoutExtension(path), Path = path });
        }
        // A selection that already exists is kept; only an empty selection moves to the first
        // wallpaper.
        SelectedWallpaper ??= Wallpapers.FirstOrDefault();
        WallpaperList.SelectedItem = SelectedWallpaper;
        UpdateLicenseUi();
        // The count is the number of files chosen in the dialog. Picking 3 files where 1 was
        // already listed reports 3, though only 2 are added.
        StatusText.Text = T($"{dialog.FileNames.Length} Wallpaper-Variante(n) hinzugefügt.", $"Added {dialog.FileNames.Length} wallpaper variant(s).");
    }

    private void RemoveWallpaper_Click(object sender, RoutedEventArgs e)
    {
        if (WallpaperList.SelectedItem is not WallpaperSource item)
        {
            return;
        }
        // After removal the selection moves to the first remaining wallpaper, or to null when the
        // list is now empty.
        Wallpapers.Remove(item);
        SelectedWallpaper = Wallpapers.FirstOrDefault();
        WallpaperList.SelectedItem = SelectedWallpaper;
        UpdateLicenseUi();
    }

    private void WallpaperSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectedWallpaper = WallpaperList.SelectedItem as WallpaperSource;
        // While _initializing is set, the selection is still tracked but the UI refresh is
        // skipped.
        if (!_initializing)
        {
            UpdateLicenseUi();
        }
    }

    private void ApplyWallpaper_Click(object sender, RoutedEventArgs e)
    {
        // In builder mode the button does nothing, so a live wallpaper is applied only outside the
        // package draft.
        if (_builderMode || WallpaperList.SelectedItem is not WallpaperSource item)
        {
            return;
        }
        try
        {
            WallpaperService.Apply(item.Path);
            SelectedWallpaper = item;
            StatusText.Text = T($"Wallpaper angewendet: {item.Name}", $"Wallpaper applied: {item.Name}");
        }
        catch (Exception ex)
        {
            ShowError(T("Das Wallpaper konnte nicht angewendet werden.", "The wallpaper could not be applied."), ex);
        }
    }

    private void ImportCursorInf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Windows cursor setup (*.inf)|*.inf" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // _cursorScheme is replaced only when the import succeeds; a failed import leaves the
            // earlier scheme in place.
            _cursorScheme = CursorSchemeService.Import(dialog.FileName);
            // Shows the scheme name, the INF file name and how many cursor files it lists.
            CursorInfText.Text = $"{_cursorScheme.Name} · {Path.GetFileName(_cursorScheme.InfPath)} · {_cursorScheme.Files.Count} CUR/ANI";
            UpdateLicenseUi();
            StatusText.Text = T("Cursorschema wurde in den Paketentwurf übernommen.", "Cursor scheme was added to the package draft.");
        }
        catch (Exception ex)
        {
            ShowError(T("Die Cursor-INF konnte nicht importiert werden.", "The cursor INF could not be imported."), ex);
        }
    }

    private void ApplyCursor_Click(object sender, RoutedEventArgs e)
    {
        // Applying the cursor scheme needs an imported scheme and is ignored in builder mode.
        if (_builderMode || _cursorScheme is null)
        {
            return;
        }
        try
        {
            CursorSchemeService.Apply(_cursorScheme);
            StatusText.Text = T($"Cursorschema angewendet: {_cursorScheme.Name}", $"Cursor scheme applied: {_cursorScheme.Name}");
        }
        catch (Exception ex)
        {
            ShowError(T("Das Cursorschema konnte nicht angewendet werden.", "The cursor scheme could not be applied."), ex);
        }
    }

    /// <summary>
    /// Drops the target's draft entry and shows its live icon again when the target still reports a
    /// location. No undo is registered for this removal.
    /// </summary>
    private void RemoveBuilderTarget(IconTarget target)
    {
        ProfileCatalog.RemoveBuilder(target.Id);
        var location = TargetService.CurrentIconPath(target);
        if (!string.IsNullOrWhiteSpace(location))
        {
            target.Icon = ShellService.GetIconFromLocation(location) ?? target.Icon;
        }
        StatusText.Text = T($"„{target.Name}“ wurde aus dem Paketentwurf entfernt.", $"“{target.Name}” was removed from the package draft.");
    }

    private void RemoveBuilderNexus(NexusDockItem target)
    {
        ProfileCatalog.RemoveBuilder(target.Id);
        if (!string.IsNullOrWhiteSpace(target.IconPath))
        {
            // Adds ",0" when the path has no icon index, so "C:\a.ico" becomes "C:\a.ico,0", while
            // "C:\b.dll,3" is passed unchanged.
            target.Icon = ShellService.GetIconFromLocation(target.IconPath + (target.IconPath.Contains(',') ? "" : ",0")) ?? target.Icon;
        }
        StatusText.Text = T($"„{target.Name}“ wurde aus dem Paketentwurf entfernt.", $"“{target.Name}” was removed from the package draft.");
    }

    private void RemoveBuilderStart11(Start11Item target)
    {
        ProfileCatalog.RemoveBuilder(target.Id);
        if (!string.IsNullOrWhiteSpace(target.IconPath))
        {
            // Same refresh as for Nexus items: the stored Start11 icon path is shown again once
            // the draft entry is removed.
            target.Icon = ShellService.GetIconFromLocation(target.IconPath + (target.IconPath.Contains(',') ? "" : ",0")) ?? target.Icon;
        }
        StatusText.Text = T($"„{target.Name}“ wurde aus dem Paketentwurf entfernt.", $"“{target.Name}” was removed from the package draft.");
    }

    private void ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        const string selectedEdition = "IconChanger2026";
        // The suggested file name combines DisplayVersion() and today's date with the
        // ".icpackage.zip" suffix.
        var dialog = new SaveFileDialog
        {
            Filter = "IconChanger-Paket (*.icpackage.zip)|*.icpackage.zip",
            FileName = $"IconChanger2026-v{DisplayVersion()}-{DateTime.Now:yyyy-MM-dd}.icpackage.zip"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The package name is the chosen file name without ".icpackage.zip" in any case; for
            // example, "MySet.ICPACKAGE.ZIP" becomes "MySet".
            var name = Path.GetFileName(dialog.FileName).Replace(".icpackage.zip", "", StringComparison.OrdinalIgnoreCase);
            // The export receives the builder-mode flag, every wallpaper, the selected wallpaper's
            // Id (or null) and the current cursor scheme.
            var result = ProfileService.Export(dialog.FileName, name, "", _builderMode, selectedEdition,
                Wallpapers, SelectedWallpaper?.Id, _cursorScheme);
            // The omitted-assignments sentence is added only when the export skipped at least one;
            // with zero it is an empty string.
            var skipped = result.SkippedCount == 0
                ? ""
                : $" {result.SkippedCount} nicht unterstützte Zuordnung(en) wurden ausgelassen.";
            var skippedEn = result.SkippedCount == 0
                ? ""
                : $" {result.SkippedCount} unsupported assignment(s) were omitted.";
            // The edition name shown comes from the export result, not from the selectedEdition
            // constant passed in.
            StatusText.Text = T($"{EditionDisplayName(result.Edition, false)}-Paket mit {result.ExportedCount} Zuordnung(en) gespeichert.{skipped}",
                $"Saved {EditionDisplayName(result.Edition, true)} package with {result.ExportedCount} assignment(s).{skippedEn}");
        }
        catch (Exception ex)
        {
            ShowError(T("Das Profil konnte nicht exportiert werden.", "The profile could not be exported."), ex);
        }
    }
}
