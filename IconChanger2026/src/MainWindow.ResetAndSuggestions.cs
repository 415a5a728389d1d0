/*
 * Restores icons to their Windows defaults or originals, either one target at a time or in bulk,
 * and proposes icon files for targets that have no assignment yet by matching icon filenames from
 * a chosen folder. The single-target reset and the suggestion flow both capture prior state first
 * and register an undo closure, while the bulk reset clears the undo slot and relies on a backup
 * file instead. Every path keeps three shared records in step with the visible targets:
 * AssignmentStore, ProfileCatalog and SuggestionUsageStore. Slow work runs on the thread pool,
 * with the triggering button disabled until it finishes, and results are reported through
 * StatusText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace IconChanger2026;

public partial class MainWindow
{
    /// <summary>
    /// Resets one target. In builder mode the target is only dropped from the package draft.
    /// Otherwise the usage record, icon location, custom and managed flags and displayed image are
    /// captured before anything changes, so the undo closure can put all of them back.
    /// </summary>
    internal void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose DataContext is an IconTarget gets past this check; any other sender
        // returns silently.
        if (sender is not System.Windows.Controls.Button { DataContext: IconTarget target }) return;
        if (_builderMode) { RemoveBuilderTarget(target); return; }
        try
        {
            var previousUsage = SuggestionUsageStore.Get(target.Id);
            // This has to be read before the reset call, because afterwards the current icon path
            // would already reflect the default.
            var previousLocation = UndoSupport.PreserveIconLocation(TargetService.CurrentIconPath(target));
            var previousCustom = TargetService.HasCustomAssignment(target);
            var previousManaged = AssignmentStore.Contains(target);
            var previousImage = target.Icon;
            // A null icon path is passed here, and the status line afterwards reports the Windows
            // default as restored.
            ApplyWithElevation(target, null, true);
            // The store entries are removed only after ApplyWithElevation returns, so a throw
            // leaves the stores and the undo slot untouched and goes to the error dialog.
            AssignmentStore.Remove(target);
            ProfileCatalog.Remove(target.Id);
            SuggestionUsageStore.Remove(target.Id);
            // The undo closure reapplies the old icon only if a custom assignment existed and
            // re-records it in both stores only if it was managed. The image and usage record are
            // restored in every case. The trailing await gives the lambda a Task without any real
            // asynchronous work.
            SetUndo(async () =>
            {
                if (previousCustom)
                    ApplyWithElevation(target, UndoSupport.IconPath(previousLocation), false);
                if (previousManaged)
                {
                    AssignmentStore.Record(target, UndoSupport.IconPath(previousLocation));
                    ProfileCatalog.Record(target, UndoSupport.IconPath(previousLocation));
                }
                target.Icon = previousImage;
                SuggestionUsageStore.Restore(target.Id, previousUsage);
                await Task.CompletedTask;
            }, target.Name);
            StatusText.Text = T($"Windows-Standard für „{target.Name}“ wiederhergestellt.", $"Windows default for “{target.Name}” restored.");
        }
        catch (Exception ex) { ShowError(T("Der Windows-Standard konnte nicht wiederhergestellt werden.", "The Windows default could not be restored."), ex); }
    }

    /// <summary>
    /// Bulk reset runs in phases. First it gathers candidates from every category, then it confirms
    /// and writes a backup, then it resets ordinary targets on the thread pool, and finally it
    /// retries access-denied cases with elevation on the UI thread. Every failure, whatever its
    /// source, adds to one running failure count.
    /// </summary>
    private async void ResetAll_Click(object sender, RoutedEventArgs e)
    {
        if (_builderMode)
        {
            if (MessageBox.Show(T("Den gesamten Paketentwurf leeren?", "Clear the entire package draft?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            ProfileCatalog.ClearBuilder();
            if (Directory.Exists(_currentFolder)) LoadFolder(_currentFolder);
            ApplyBuilderPreviews();
            StatusText.Text = T("Der Paketentwurf wurde geleert.", "The package draft was cleared.");
            return;
        }

        // These five lists are filtered by whether a custom assignment is present, while Nexus,
        // Start11 and portable dock targets use HasOriginal below.
        var managed = FolderTargets.Concat(SystemTargets).Concat(ControlPanelTargets).Concat(AppTargets).Concat(FileTypeTargets).Where(x => TargetService.HasCustomAssignment(x)).ToList();
        var nexusManaged = NexusTargets.Where(NexusService.HasOriginal).ToList();
        var start11Managed = Start11Targets.Where(Start11Service.HasOriginal).ToList();
        var portableManaged = PortableDockTargets.Where(PortableDockService.HasOriginal).ToList();
        var shortcutEntries = ProfileCatalog.All().Where(x => x.Kind is "Shortcut" or "TaskbarShortcut").ToList();
        // Paths from ShortcutOriginalStore and from catalog shortcut entries are merged, missing
        // files are dropped, and duplicates are compared case-insensitively, so "C:\A.lnk" from
        // one source and "c:\a.lnk" from the other count once.
        var shortcutPaths = ShortcutOriginalStore.Paths().Concat(shortcutEntries.Select(x => ProfileCatalog.Expand(x.Locator))).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // This sum is the number shown in the confirmation; a total of zero ends the method with
        // an information box.
        var count = managed.Count + nexusManaged.Count + start11Managed.Count + portableManaged.Count + shortcutPaths.Count;
        if (count == 0) { MessageBox.Show(T("Keine benutzerdefinierten Icon-Zuordnungen gefunden.", "No custom icon assignments were found."), Title); return; }
        if (MessageBox.Show(T($"{count} erkannte Icon-Zuordnungen vollständig auf Original beziehungsweise Windows-Standard zurücksetzen? Vorher wird automatisch eine Sicherung erstellt.", $"Fully restore {count} detected icon assignments to their originals or Windows defaults? A backup is created automatically first."), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // The backup is written before any change. The undo slot is emptied because this bulk
        // reset registers no undo of its own.
        CreateResetBackup(managed, shortcutPaths);
        ClearUndo();
        // Disabling the button keeps a second click from starting an overlapping reset during the
        // awaits; it is re-enabled at the end.
        ResetAllButton.IsEnabled = false;
        var failed = 0;
        var elevated = new List<IconTarget>();
        var machineElevated = new List<IconTarget>();
        // Access-denied errors are not counted as failures here. Shortcuts go to the elevated
        // list, and folder, file-type, machine shell icon and drive targets go to the
        // machineElevated list, for retry after the await. Any other exception increments failed,
        // which is read only after the task completes.
        await Task.Run(() =>
        {
            foreach (var target in managed)
                try
                {
                    // The three stores are cleared only after Reset succeeds, so a target that
                    // threw keeps its records.
                    TargetService.Reset(target);
                    AssignmentStore.Remove(target);
                    ProfileCatalog.Remove(target.Id);
                    SuggestionUsageStore.Remove(target.Id);
                }
                catch (Exception ex) when (target.Kind == IconTargetKind.Shortcut && AccessDenied(ex))
                {
                    elevated.Add(target);
                }
                catch (Exception ex) when (target.Kind is IconTargetKind.Folder or IconTargetKind.FileType or IconTargetKind.MachineShellIcon or IconTargetKind.Drive && AccessDenied(ex))
                {
                    machineElevated.Add(target);
                }
                catch { failed++; }
        });
        // All access-denied shortcuts are reset in one elevated call; if that call throws, the
        // whole batch counts as failed and none of their records are removed.
        if (elevated.Count > 0)
        {
            try
            {
                ResetShortcutsElevated(elevated);
                foreach (var target in elevated)
                {
                    AssignmentStore.Remove(target);
                    ProfileCatalog.Remove(target.Id);
                    SuggestionUsageStore.Remove(target.Id);
                }
            }
            catch { failed += elevated.Count; }
        }
        // Machine-level targets are retried one by one through the same elevated null-path call
        // used by Reset_Click, so a failure costs only that target.
        foreach (var target in machineElevated)
        {
            try
            {
                ApplyWithElevation(target, null, true);
                AssignmentStore.Remove(target);
                ProfileCatalog.Remove(target.Id);
                SuggestionUsageStore.Remove(target.Id);
            }
            catch { failed++; }
        }
        if (nexusManaged.Count > 0)
        {
            // This counts the Nexus targets already added to failed. For example, with 5 targets
            // where 2 return false and then an exception occurs, failed first gains 2 and then the
            // catch adds 5 − 2 = 3, for 5 in total.
            var nexusFailed = 0;
            try
            {
                RunNexusChange(() =>
                {
                    foreach (var target in nexusManaged)
                    {
                        // Restore reports failure through its return value as well as through
                        // exceptions, so both paths increment failed; an exception counts the
                        // whole batch, less the items already counted.
                        if (!NexusService.Restore(target)) { failed++; nexusFailed++; }
                        else SuggestionUsageStore.Remove(target.Id);
                    }
                }, false);
            }
            catch { failed += nexusManaged.Count - nexusFailed; }
        }
        // A Start11 target counts one failure whether Restore returns false or throws; catalog and
        // usage records are removed only after a successful restore.
        foreach (var target in start11Managed)
        {
            try
            {
                if (!Start11Service.Restore(target)) failed++;
                else
                {
                    ProfileCatalog.Remove(target.Id);
                    SuggestionUsageStore.Remove(target.Id);
                }
            }
            catch { failed++; }
        }
        // Portable dock targets follow the same rule as Start11: false or an exception counts
        // once, and records are removed only on success.
        foreach (var target in portableManaged)
        {
            try
            {
                if (!PortableDockService.Restore(target)) failed++;
                else
                {
                    ProfileCatalog.Remove(target.Id);
                    SuggestionUsageStore.Remove(target.Id);
                }
            }
            catch { failed++; }
        }
        // Each shortcut is restored from its stored original or the default and its shell icons
        // are refreshed. On access denied, one elevated attempt is made, and only if that also
        // throws does it count as a failure.
        foreach (var path in shortcutPaths)
        {
            try
            {
                ShortcutOriginalStore.RestoreOrDefault(path);
                ShortcutService.RefreshShellIcons(path);
            }
            catch (Exception ex) when (AccessDenied(ex))
            {
                try { SetShortcutLocationWithElevation(path, string.Empty); }
                catch { failed++; }
            }
            catch { failed++; }
        }
        // Catalog shortcut entries are removed whatever the per-path outcome, including entries
        // whose files did not exist and so were never reset.
        foreach (var entry in shortcutEntries) ProfileCatalog.Remove(entry.Id);
        StatusText.Text = failed == 0 ? T("Alle Original-Icons wurden wiederhergestellt.", "All original icons were restored.") : T($"{failed} Icons konnten nicht zurückgesetzt werden.", $"{failed} icons could not be reset.");
        ResetAllButton.IsEnabled = true;
    }

    /// <summary>
    /// Before advanced targets are loaded, only the shortcut count is shown. Afterwards the target
    /// total sums seven lists; the IconPackager and portable dock lists are not part of it.
    /// </summary>
    private void UpdateStatus()
    {
        if (StatusText is null) return;
        StatusText.Text = _advancedLoaded
            ? T($"{Shortcuts.Count} Shortcuts · {FolderTargets.Count + NexusTargets.Count + Start11Targets.Count + SystemTargets.Count + ControlPanelTargets.Count + AppTargets.Count + FileTypeTargets.Count} Ziele", $"{Shortcuts.Count} shortcuts · {FolderTargets.Count + NexusTargets.Count + Start11Targets.Count + SystemTargets.Count + ControlPanelTargets.Count + AppTargets.Count + FileTypeTargets.Count} targets")
            : T($"{Shortcuts.Count} Shortcuts · Ziele werden geladen", $"{Shortcuts.Count} shortcuts · loading targets");
    }

    /// <summary>
    /// Finds icon files for targets that have no assignment yet. The scope comes from the selected
    /// tab and is then narrowed, the user picks a folder and recursion mode, matching runs on the
    /// thread pool, and a review dialog decides which suggestions are applied. All applied items
    /// then share one undo entry.
    /// </summary>
    private async void SuggestIcons_Click(object sender, RoutedEventArgs e)
    {
        // Targets already in the catalog or assignment store are removed first, so an empty result
        // means the list has no unassigned entries rather than being empty itself.
        var scope = ExcludeManagedSuggestionTargets(GetIconSuggestionScope());
        if (scope.TargetCount == 0)
        {
            MessageBox.Show(T($"Die aktuelle Liste in „{scope.Category}“ enthält keine noch unbelegten Einträge.", $"The current list in “{scope.Category}” contains no unassigned entries."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The WinForms dialog is disposed when the method ends, which is after the awaited search,
        // so SelectedPath stays readable inside the background lambda.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = T($"Icon-Ordner für „{scope.Category}“ auswählen", $"Choose an icon folder for “{scope.Category}”"),
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(_currentFolder) ? _currentFolder : string.Empty,
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        // Yes scans subfolders, No scans only the chosen folder, and Cancel aborts before anything
        // is disabled.
        var useSubfolders = MessageBox.Show(T("Sollen auch Icon-Dateien in Unterordnern durchsucht werden?", "Should icon files in subfolders also be scanned?"), Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (useSubfolders == MessageBoxResult.Cancel) return;
        var recursive = useSubfolders == MessageBoxResult.Yes;

        // The finally block re-enables the button according to _advancedLoaded, not to its state
        // before the click.
        SuggestIconsButton.IsEnabled = false;
        StatusText.Text = T("Icon-Dateinamen werden analysiert …", "Analyzing icon filenames …");
        try
        {
            // The used hashes are read on the UI thread before the background search and passed
            // into it.
            var occupiedIconHashes = SuggestionUsageStore.UsedHashes();
            var suggestions = await Task.Run(() => IconSuggestionService.Find(
                dialog.SelectedPath, recursive, _english, scope.Shortcuts, scope.Groups, scope.NexusTargets, scope.Start11Targets, occupiedIconHashes));
            if (suggestions.Count == 0)
            {
                MessageBox.Show(T($"Für die aktuelle Liste in „{scope.Category}“ wurden keine ausreichend sicheren Dateinamentreffer gefunden.", $"No sufficiently reliable filename matches were found for the current list in “{scope.Category}”."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                StatusText.Text = T("Keine Icon-Vorschläge gefunden.", "No icon suggestions found.");
                return;
            }

            var review = new IconSuggestionWindow(suggestions, _english) { Owner = this };
            if (review.ShowDialog() != true) { StatusText.Text = T("Icon-Vorschläge wurden nicht angewendet.", "Icon suggestions were not applied."); return; }
            // Only checked items go forward, and the backup records their current locations before
            // any of them is applied.
            var selected = review.Items.Where(x => x.IsSelected).ToList();
            CreateSuggestionBackup(selected);
            ClearUndo();
            var undoActions = new List<Func<Task>>();
            var applied = 0;
            var failed = 0;
            // Items are applied in review order. ApplySuggestion appends its undo steps to the
            // shared list, and a failure is counted without stopping the loop, so earlier
            // successes keep their undo steps.
            foreach (var item in selected)
            {
                try { await ApplySuggestion(item, undoActions); applied++; }
                catch { failed++; }
            }
            if (undoActions.Count > 0)
                SetUndo(async () =>
                {
                    // Undo runs the steps newest-first, so if two steps touched the same target,
                    // the earlier saved state is written last and wins. Shell icons are refreshed
                    // once after all steps.
                    foreach (var action in undoActions.AsEnumerable().Reverse()) await action();
                    ShellService.RefreshIcons();
                }, T($"{applied} automatische Zuordnungen", $"{applied} automatic assignments"));
            ShellService.RefreshIcons();
            StatusText.Text = failed == 0
                ? T($"{applied} Icon-Vorschläge wurden angewendet.", $"Applied {applied} icon suggestions.")
                : T($"{applied} Vorschläge angewendet, {failed} fehlgeschlagen.", $"Applied {applied} suggestions; {failed} failed.");
        }
        catch (Exception ex) { ShowError(T("Die automatischen Icon-Vorschläge konnten nicht verarbeitet werden.", "The automatic icon suggestions could not be processed."), ex); }
        finally { SuggestIconsButton.IsEnabled = _advancedLoaded; }
    }

    /// <summary>
    /// Maps the selected tab to a scope in which at most one collection is filled. The group tuple
    /// carries a fixed German and English label pair, while Category is translated for display. Any
    /// tab not listed here yields a scope with every collection empty.
    /// </summary>
    internal IconSuggestionScope GetIconSuggestionScope()
    {
        if (MainTabs.SelectedItem == ShortcutsTab)
        {
            return new(
                "Shortcuts",
                Shortcuts,
                Array.Empty<(string Category, string Search, IEnumerable<IconTarget> Targets)>(),
                Array.Empty<NexusDockItem>(),
                Array.Empty<Start11Item>());
        }
        if (MainTabs.SelectedItem == FoldersTab)
        {
            return new(
                T("Ordner", "Folders"),
                Array.Empty<ShortcutItem>(),
                [("Ordner", "Folders", FolderTargets)],
                Array.Empty<NexusDockItem>(),
                Array.Empty<Start11Item>());
        }
        if (MainTabs.SelectedItem == NexusTab)
        {
            return new(
                "Nexus",
                Array.Empty<ShortcutItem>(),
                Array.Empty<(string Category, string Search, IEnumerable<IconTarget> Targets)>(),
                NexusTargets,
                Array.Empty<Start11Item>());
        }
        if (MainTabs.SelectedItem == Start11Tab)
        {
            return new(
                "Start11",
                Array.Empty<ShortcutItem>(),
                Array.Empty<(string Category, string Search, IEnumerable<IconTarget> Targets)>(),
                Array.Empty<NexusDockItem>(),
                Start11Targets);
        }
        if (MainTabs.SelectedItem == IconPackagerTab)
        {
            return new(
                "IconPackager",
                Array.Empty<ShortcutItem>(),
                [("IconPackager", "IconPackager", IconPackagerTargets.Select(x => x.Target))],
                Array.Empty<NexusDockItem>(),
                Array.Empty<Start11Item>());
        }
        if (MainTabs.SelectedItem == SystemTab)
        {
            return new(
                "System",
                Array.Empty<ShortcutItem>(),
                [("System", "System", SystemTargets)],
                Array.Empty<NexusDockItem>(),
                Array.Empty<Start11Item>());
        }
        if (MainTabs.SelectedItem == ControlPanelTab)
        {
            return new(
                T("Systemsteuerung & Verwaltung", "Control Panel & Administration"),
                Array.Empty<ShortcutItem>(),
                [("Systemsteuerung & Verwaltung", "Control Panel & Administration", ControlPanelTargets)],
                Array.Empty<NexusDockItem>(),
                Array.Empty<Start11Item>());
        }
        if (MainTabs.SelectedItem == AppsTab)
        {
            return new(
                T("Installierte Apps", "Installed apps"),
                Array.Empty<ShortcutItem>(),
                [("Installierte Apps", "Installed apps", AppTargets)],
                Array.Empty<NexusDockItem>(),
                Array.Empty<Start11Item>());
        }
        if (MainTabs.SelectedItem == FileTypesTab)
        {
            return new(
                T("Dateitypen", "File types"),
                Array.Empty<ShortcutItem>(),
                [("Dateitypen", "File types", FileTypeTargets)],
                Array.Empty<NexusDockItem>(),
                Array.Empty<Start11Item>());
        }
        return new(
            T("Aktuelle Kategorie", "Current category"),
            Array.Empty<ShortcutItem>(),
            Array.Empty<(string Category, string Search, IEnumerable<IconTarget> Targets)>(),
            Array.Empty<NexusDockItem>(),
            Array.Empty<Start11Item>());
    }

    /// <summary>
    /// Catalog ids are snapshotted now, but the filters are lazy Where clauses. The HasOriginal
    /// checks and the assigned-id lookups therefore run each time the scope is enumerated, not once
    /// here. Shortcuts are matched as "shortcut:" plus their path, case-insensitively, and Category
    /// carries over unchanged through the with expression.
    /// </summary>
    internal static IconSuggestionScope ExcludeManagedSuggestionTargets(IconSuggestionScope scope)
    {
        var catalogIds = ProfileCatalog.All().Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var assignedIds = AssignmentStore.GetIds();
        return scope with
        {
            Shortcuts = scope.Shortcuts.Where(x => !catalogIds.Contains("shortcut:" + x.Path)),
            Groups = scope.Groups.Select(group => (group.Category, group.Search, group.Targets.Where(x => !catalogIds.Contains(x.Id) && !assignedIds.Contains(x.Id)))),
            NexusTargets = scope.NexusTargets.Where(x => !NexusService.HasOriginal(x) && !catalogIds.Contains(x.Id)),
            Start11Targets = scope.Start11Targets.Where(x => !Start11Service.HasOriginal(x) && !catalogIds.Contains(x.Id))
        };
    }

    /// <summary>
    /// Writes a JSON list of what each selected suggestion will replace. If the catalog holds any
    /// entries, it also exports a package zip of the current profile under the same timestamp, so
    /// the two files pair up by name.
    /// </summary>
    private static void CreateSuggestionBackup(IEnumerable<IconSuggestionItem> suggestions)
    {
        var root = Path.Combine(AppPaths.DataRoot, "Backups", "Suggestions");
        Directory.CreateDirectory(root);
        // An invariant-culture stamp with millisecond precision keeps file names stable across
        // locales and makes two backups taken in quick succession unlikely to share a name.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        // previousLocation comes from the first reference that is set, checked in the order
        // shortcut, target, Nexus item, Start11 item. It is null only when none of them is set.
        var details = suggestions.Select(x => new
        {
            kind = x.Kind,
            group = x.Group,
            target = x.TargetName,
            iconPath = x.IconPath,
            previousLocation = x.Shortcut is not null ? ShortcutService.GetIconLocation(x.Shortcut.Path) : x.Target is not null ? TargetService.CurrentIconPath(x.Target) : x.NexusTarget is not null ? x.NexusTarget.IconPath : x.Start11Target?.IconPath,
            targetId = x.Target?.Id,
            shortcutPath = x.Shortcut?.Path,
            nexusId = x.NexusTarget?.Id,
            start11Id = x.Start11Target?.Id
        }).ToList();
        File.WriteAllText(Path.Combine(root, $"Before-suggestions-{stamp}.json"), JsonSerializer.Serialize(details, new JsonSerializerOptions { WriteIndented = true }));
        if (ProfileCatalog.All().Count > 0)
            ProfileService.Export(Path.Combine(root, $"Before-suggestions-{stamp}.icpackage.zip"), "Automatische Sicherung", "Vor automatischer Dateinamen-Zuordnung");
    }
}
