/*
 * Fills the icon-target tabs (folders, system, control panel, apps, file types, Nexus dock items,
 * Start11 pins, PortableDock items and IconPackager assignments) and handles their refresh,
 * backup, drag-and-drop and reset actions. LoadAdvancedTargets reads every source on the thread
 * pool, then fills the observable collections on the UI thread through Add and the Set*Targets
 * methods. Each Set*Targets method swaps the list against its empty-state panel and calls
 * UpdateStatus. In builder mode, ApplyBuilderPreviews overwrites preview icons with staged builder
 * icons, so every reload path runs it again. Nexus edits go through RunNexusChange, are recorded
 * in ProfileCatalog and SuggestionUsageStore, and register an undo that re-applies the prior icon
 * location.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace IconChanger2026
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Recomputes the preview icon of every target in every collection except
        /// IconPackagerTargets. Shell-based targets read their live icon through
        /// TargetService.CurrentIconPath, while Nexus, Start11 and PortableDock items use their own
        /// IconPath.
        /// </summary>
        void ApplyBuilderPreviews()
        {
            foreach (var target in FolderTargets.Concat(SystemTargets).Concat(ControlPanelTargets).Concat(AppTargets).Concat(FileTypeTargets))
            {
                // In builder mode a staged builder icon wins. Without one, the live icon is shown,
                // unless EmptyBuilderView is set; then value is null and the neutral icon appears.
                // Outside builder mode the live icon is always used.
                var value = _builderMode ? ProfileCatalog.GetBuilder(target.Id)?.IconPath ?? (EmptyBuilderView ? null : TargetService.CurrentIconPath(target)) : TargetService.CurrentIconPath(target);
                // A location without an index gets ",0" appended, so "C:\Icons\a.ico" becomes
                // "C:\Icons\a.ico,0" while "shell32.dll,4" passes unchanged. If the icon cannot be
                // extracted, the previous icon is kept instead of blanking the tile.
                target.Icon = string.IsNullOrWhiteSpace(value) ? NeutralIcon() : ShellService.GetIconFromLocation(value + (value.Contains(',') ? string.Empty : ",0")) ?? target.Icon;
            }
            // Same selection as above, but the fallback is the item's own IconPath, because these
            // entries come from external dock and start-menu configurations rather than shell
            // settings.
            foreach (var target in NexusTargets)
            {
                var value = _builderMode ? ProfileCatalog.GetBuilder(target.Id)?.IconPath ?? (EmptyBuilderView ? null : target.IconPath) : target.IconPath;
                target.Icon = string.IsNullOrWhiteSpace(value) ? NeutralIcon() : ShellService.GetIconFromLocation(value + (value.Contains(',') ? string.Empty : ",0")) ?? target.Icon;
            }
            foreach (var target in Start11Targets)
            {
                var value = _builderMode ? ProfileCatalog.GetBuilder(target.Id)?.IconPath ?? (EmptyBuilderView ? null : target.IconPath) : target.IconPath;
                target.Icon = string.IsNullOrWhiteSpace(value) ? NeutralIcon() : ShellService.GetIconFromLocation(value + (value.Contains(',') ? string.Empty : ",0")) ?? target.Icon;
            }
            foreach (var target in PortableDockTargets)
            {
                var value = _builderMode ? ProfileCatalog.GetBuilder(target.Id)?.IconPath ?? (EmptyBuilderView ? null : target.IconPath) : target.IconPath;
                target.Icon = string.IsNullOrWhiteSpace(value) ? NeutralIcon() : ShellService.GetIconFromLocation(value + (value.Contains(',') ? string.Empty : ",0")) ?? target.Icon;
            }
        }

        async Task LoadAdvancedTargets()
        {
            // _advancedLoaded is set only after everything succeeded, so a load that throws leaves
            // it false and a later call tries again.
            if (_advancedLoaded) return;
            StatusText.Text = T("Windows-Icons werden geladen …", "Loading Windows icons …");
            try
            {
                // All seven loaders start at once on the thread pool. They only read
                // configuration; the collections are touched after the awaits, back on the calling
                // UI thread.
                var systemTask = Task.Run(TargetService.LoadSystemTargets);
                var controlPanelTask = Task.Run(TargetService.LoadControlPanelTargets);
                var appsTask = Task.Run(TargetService.LoadAppTargets);
                var typesTask = Task.Run(TargetService.LoadFileTypeTargets);
                var nexusTask = Task.Run(() => NexusService.LoadItems());
                var start11Task = Task.Run(Start11Service.LoadItems);
                var portableDockTask = Task.Run(() => PortableDockService.LoadItems());
                // The PortableDock task is awaited on its own, but it was started with the others
                // and so ran concurrently; its exception surfaces at the second await.
                await Task.WhenAll(systemTask, controlPanelTask, appsTask, typesTask, nexusTask, start11Task);
                await portableDockTask;

                // Add also resolves each target's current custom icon, so these loops do shell
                // work per item on the UI thread.
                foreach (var t in systemTask.Result) Add(SystemTargets, t);
                foreach (var t in controlPanelTask.Result) Add(ControlPanelTargets, t);
                foreach (var t in appsTask.Result) Add(AppTargets, t);
                foreach (var t in typesTask.Result) Add(FileTypeTargets, t);
                SetNexusTargets(nexusTask.Result);
                SetStart11Targets(start11Task.Result, false);
                SetPortableDockTargets(portableDockTask.Result);
                // The IconPackager tab starts empty; it is only filled by
                // RefreshIconPackager_Click.
                SetIconPackagerTargets(Array.Empty<IconPackagerImportItem>());
                // Reuses the saved folder root; LoadFolderTargets silently does nothing if that
                // folder no longer exists.
                LoadFolderTargets(_folderRoot);
                _advancedLoaded = true;
                // Previews need all collections filled first, because builder mode may replace any
                // icon that was just added. Outside builder mode they would swap every target without
                // a custom icon for the neutral one.
                if (_builderMode) ApplyBuilderPreviews();
                // Called after _advancedLoaded is set, so license and status displays see the
                // completed state.
                UpdateLicenseUi();
                UpdateStatus();
            }
            catch (Exception ex)
            {
                ShowError(T("Die Windows-Icons konnten nicht vollständig geladen werden.", "Windows icons could not be loaded completely."), ex);
            }
        }

        /// <summary>
        /// Localises the target, then replaces its icon with the currently applied custom icon when
        /// one exists. Otherwise the icon the target was created with, such as a folder's shell
        /// icon, stays. Unlike the previews, the location is passed without appending ",0".
        /// </summary>
        void Add(ObservableCollection<IconTarget> items, IconTarget target)
        {
            target.SetLanguage(_english);
            var existing = TargetService.CurrentIconPath(target);
            if (!string.IsNullOrWhiteSpace(existing)) target.Icon = ShellService.GetIconFromLocation(existing) ?? target.Icon;
            items.Add(target);
        }

        void ChooseFolderRoot_Click(object sender, RoutedEventArgs e)
        {
            // If the saved root was deleted, the dialog opens without an initial directory instead
            // of failing.
            using var dialog = new Forms.FolderBrowserDialog
            {
                Description = T("Startordner oder Laufwerk auswählen", "Choose a starting folder or drive"),
                UseDescriptionForTitle = true,
                InitialDirectory = Directory.Exists(_folderRoot) ? _folderRoot : string.Empty,
                ShowNewFolderButton = false
            };
            if (dialog.ShowDialog() == Forms.DialogResult.OK) LoadFolderTargets(dialog.SelectedPath);
        }
        void RefreshFolders_Click(object sender, RoutedEventArgs e) => LoadFolderTargets(_folderRoot);

        /// <summary>
        /// A missing root leaves the current list and setting untouched. Otherwise the root is
        /// normalised to a full path and persisted before enumeration, so it survives even if
        /// reading subfolders throws.
        /// </summary>
        void LoadFolderTargets(string root)
        {
            if (!Directory.Exists(root)) return;
            _folderRoot = Path.GetFullPath(root);
            SaveSettings();
            FolderRootPathText.Text = _folderRoot;
            // Cleared first so entries from a previous root never mix with the new one.
            FolderTargets.Clear();
            try
            {
                foreach (var directory in FolderBrowserService.EnumerateVisibleChildren(_folderRoot))
                {
                    // Folders have no translated names, so both language fields get the folder's
                    // own name and full path. The shell icon is the fallback that Add keeps when
                    // no custom icon is set.
                    Add(FolderTargets, new IconTarget
                    {
                        Id = FolderBrowserService.TargetId(directory),
                        Kind = IconTargetKind.Folder,
                        GermanName = Path.GetFileName(directory),
                        EnglishName = Path.GetFileName(directory),
                        GermanDetail = directory,
                        EnglishDetail = directory,
                        Path = directory,
                        Icon = ShellService.GetShellIcon(directory, false)
                    });
                }
                // The empty-state panel and the list are always set to opposite visibilities.
                EmptyFoldersState.Visibility = FolderTargets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                FolderTargetList.Visibility = FolderTargets.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                UpdateStatus();
            }
            catch (Exception ex) { ShowError(T("Die Unterordner konnten nicht gelesen werden.", "The subfolders could not be read."), ex); }
        }

        /// <summary>
        /// Replaces all Nexus entries rather than merging, so refreshes and restores show exactly
        /// what NexusService.LoadItems returned.
        /// </summary>
        void SetNexusTargets(IEnumerable<NexusDockItem> targets)
        {
            NexusTargets.Clear();
            foreach (var target in targets)
            {
                target.SetLanguage(_english);
                NexusTargets.Add(target);
            }
            var hasItems = NexusTargets.Count > 0;
            NexusTargetList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            EmptyNexusState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            // The empty-state text separates "Nexus not installed or never started" from
            // "installed but no supported icon paths", using IsInstalled.
            EmptyNexusDescription.Text = NexusService.IsInstalled
                ? T("Es wurden keine unterstützten Iconpfade in der Nexus-Benutzerkonfiguration gefunden.", "No supported icon paths were found in the Nexus user configuration.")
                : T("Nexus muss installiert und mindestens einmal gestartet worden sein.", "Nexus must be installed and must have been started at least once.");
            RestartNexusButton.IsEnabled = NexusService.IsInstalled;
            // Restoring is offered only when at least one full backup exists.
            RestoreNexusBackupButton.IsEnabled = NexusService.LatestFullBackup() is not null;
            // New items carry the icons from the Nexus configuration, so staged builder icons must
            // be laid over them again.
            if (_builderMode) ApplyBuilderPreviews();
            UpdateStatus();
        }

        /// <summary>
        /// Reading happens off the UI thread. The try/catch keeps exceptions from escaping this
        /// async void handler.
        /// </summary>
        async void RefreshNexus_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = T("Nexus-Dockeinträge werden gelesen …", "Reading Nexus dock entries …");
            try { SetNexusTargets(await Task.Run(() => NexusService.LoadItems())); }
            catch (Exception ex) { ShowError(T("Die Nexus-Konfiguration konnte nicht gelesen werden.", "The Nexus configuration could not be read."), ex); }
        }

        void RestartNexus_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when Nexus is not installed or the user declines.
            if (!NexusService.IsInstalled || MessageBox.Show(T("Winstep Nexus/WorkShelf jetzt beenden und neu starten?", "Stop and restart Winstep Nexus/WorkShelf now?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Whatever StopForUpdate returns is passed straight to Start, so the restart depends
            // on what the stop step captured.
            try { NexusService.Start(NexusService.StopForUpdate()); StatusText.Text = T("Nexus wurde neu gestartet.", "Nexus was restarted."); }
            catch (Exception ex) { ShowError(T("Nexus konnte nicht neu gestartet werden.", "Nexus could not be restarted."), ex); }
        }

        void RestoreNexusBackup_Click(object sender, RoutedEventArgs e)
        {
            var backup = NexusService.LatestFullBackup();
            if (backup is null) { MessageBox.Show(T("Es ist noch keine vollständige Nexus-Sicherung vorhanden.", "No complete Nexus backup exists yet."), Title); return; }
            if (MessageBox.Show(T($"Die vollständige Winstep-Konfiguration aus „{Path.GetFileName(backup)}“ wiederherstellen? Der aktuelle Stand wird vorher erneut gesichert.", $"Restore the complete Winstep configuration from “{Path.GetFileName(backup)}”? The current state will be backed up first."), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // RunNexusChange returns false when the change did not go through; then nothing is
                // reloaded and the status is left as is. The current state is backed up before the
                // chosen backup is restored, matching the confirmation text.
                if (RunNexusChange(() => { NexusService.CreateFullBackup(); NexusService.RestoreFullBackup(backup); }))
                {
                    SetNexusTargets(NexusService.LoadItems());
                    StatusText.Text = T("Die Nexus-Sicherung wurde wiederhergestellt.", "The Nexus backup was restored.");
                }
            }
            catch (Exception ex) { ShowError(T("Die Nexus-Sicherung konnte nicht wiederhergestellt werden.", "The Nexus backup could not be restored."), ex); }
        }

        /// <summary>
        /// The copy effect is allowed only when the dragged data yields a file that ValidImage
        /// accepts, and the tile highlight mirrors that decision.
        /// </summary>
        internal void Nexus_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = ValidImage(PngDroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
            Highlight(sender, e.Effects == DragDropEffects.Copy);
            e.Handled = true;
        }

        internal void Nexus_DragLeave(object sender, DragEventArgs e) => ResetBorder(sender);

        /// <summary>
        /// Re-evaluates the effect on every move but leaves the highlight set on enter unchanged.
        /// </summary>
        internal void Nexus_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = ValidImage(PngDroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        internal async void Nexus_Drop(object sender, DragEventArgs e)
        {
            // The border is reset first, so the highlight clears even when the drop is rejected
            // below.
            ResetBorder(sender);
            var source = PngDroppedFile(e);
            // Only drops onto a Border bound to a NexusDockItem are handled; anything else is
            // ignored.
            if (!ValidImage(source) || sender is not Border { DataContext: NexusDockItem target }) return;
            // Outside builder mode the Nexus configuration is written directly; in builder mode
            // the file goes to StageBuilderNexus instead.
            if (!_builderMode)
            {
                try
                {
                    // The previous usage and icon location are captured before anything changes,
                    // so the undo can return to them.
                    var previousUsage = SuggestionUsageStore.Get(target.Id);
                    var previousPath = UndoSupport.PreserveIconLocation(target.IconPath);
                    var dir = Path.Combine(AppPaths.DataRoot, "NexusIcons"); Directory.CreateDirectory(dir);
                    // The converted .ico is placed under the app's data folder in NexusIcons, with
                    // a path derived from the target id and the source file.
                    var icon = ManagedIconPath.For(dir, target.Id, source, ".ico");
                    // Image conversion runs on the thread pool to keep the UI responsive.
                    await Task.Run(() => IcoConverter.CreateIcon(source, icon));
                    // Catalog, usage records, undo and status are updated only if the Nexus change
                    // actually went through.
                    if (RunNexusChange(() => NexusService.Apply(target, icon)))
                    {
                        ProfileCatalog.Record(target, icon);
                        SuggestionUsageStore.Record(target.Id, source);
                        // The undo re-applies the previous location without a new backup. It
                        // throws if the change is cancelled, so the caller sees the undo as
                        // failed, and usage is restored only after a successful re-apply.
                        SetUndo(async () =>
                        {
                            if (!RunNexusChange(() => NexusService.Apply(target, UndoSupport.IconPath(previousPath)), createBackup: false)) throw new InvalidOperationException("Nexus undo was cancelled.");
                            SuggestionUsageStore.Restore(target.Id, previousUsage);
                            await Task.CompletedTask;
                        }, target.Name);
                        StatusText.Text = T($"Nexus-Icon für „{target.Name}“ gespeichert.", $"Nexus icon for “{target.Name}” saved.");
                    }
                }
                catch (Exception ex) { ShowError(T("Das Nexus-Icon konnte nicht geändert werden.", "The Nexus icon could not be changed."), ex); }
            }
            else await StageBuilderNexus(target, source);
        }

        /// <summary>
        /// Only buttons bound to a NexusDockItem are handled. In builder mode the staged entry is
        /// removed and Nexus is left untouched.
        /// </summary>
        internal void Nexus_Reset_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: NexusDockItem target }) return;
            if (_builderMode) { RemoveBuilderNexus(target); return; }
            try
            {
                var previousUsage = SuggestionUsageStore.Get(target.Id);
                var previousPath = UndoSupport.PreserveIconLocation(target.IconPath);
                // Without an original value saved by this app there is nothing to restore, so the
                // user is told and nothing changes.
                if (!NexusService.HasOriginal(target))
                {
                    MessageBox.Show(T("Für diesen Nexus-Eintrag ist kein von IconChanger gesicherter Originalwert vorhanden.", "IconChanger has no saved original value for this Nexus entry."), Title);
                    return;
                }
                // If the restore does not go through, catalog and usage entries are kept.
                if (!RunNexusChange(() => NexusService.Restore(target))) return;
                ProfileCatalog.Remove(target.Id);
                SuggestionUsageStore.Remove(target.Id);
                // Undoing a reset writes back the custom icon that was active before it.
                SetUndo(async () =>
                {
                    if (!RunNexusChange(() => NexusService.Apply(target, UndoSupport.IconPath(previousPath)), createBackup: false)) throw new InvalidOperationException("Nexus undo was cancelled.");
                    SuggestionUsageStore.Restore(target.Id, previousUsage);
                    await Task.CompletedTask;
                }, target.Name);
                StatusText.Text = T($"Nexus-Original für „{target.Name}“ wiederhergestellt.", $"Nexus original for “{target.Name}” restored.");
            }
            catch (Exception ex) { ShowError(T("Das Nexus-Original konnte nicht wiederhergestellt werden.", "The Nexus original could not be restored."), ex); }
        }

        /// <summary>
        /// Replaces all IconPackager assignments and enables export only when at least one exists.
        /// </summary>
        void SetIconPackagerTargets(IEnumerable<IconPackagerImportItem> targets)
        {
            IconPackagerTargets.Clear();
            foreach (var target in targets)
            {
                target.SetLanguage(_english);
                IconPackagerTargets.Add(target);
            }
            var hasItems = IconPackagerTargets.Count > 0;
            IconPackagerTargetList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            EmptyIconPackagerState.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            ExportIconPackagerButton.IsEnabled = hasItems;
            if (hasItems)
            {
                // Package names are de-duplicated ignoring case, so "Aero" and "aero" appear once,
                // e.g. "Aero, Classic".
                var packageNames = string.Join(", ", IconPackagerTargets.Select(item => item.PackageName).Distinct(StringComparer.CurrentCultureIgnoreCase));
                // Assignments whose icon file is unavailable are counted. The message states that
                // they will not be exported.
                var missing = IconPackagerTargets.Count(item => !item.IsAvailable);
                IconPackagerStatusDescription.Text = missing == 0
                    ? T($"{IconPackagerTargets.Count} Zuordnungen aus „{packageNames}“ erkannt.", $"Detected {IconPackagerTargets.Count} assignments from “{packageNames}”.")
                    : T($"{IconPackagerTargets.Count} Zuordnungen aus „{packageNames}“ erkannt; {missing} Icondatei(en) fehlen und werden nicht exportiert.", $"Detected {IconPackagerTargets.Count} assignments from “{packageNames}”; {missing} icon file(s) are missing and will not be exported.");
            }
            else IconPackagerStatusDescription.Text = T("Keine unterstützte aktive Registryzuordnung gefunden.", "No supported active registry assignment was found.");
            if (_builderMode) ApplyBuilderPreviews();
            UpdateStatus();
        }

        async void RefreshIconPackager_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = T("Aktives IconPackager-Design wird gelesen …", "Reading active IconPackager design …");
            try
            {
                // The active design is read off the UI thread. The already loaded system and
                // file-type targets are passed so that assignments can be matched against them.
                var targets = await Task.Run(() => IconPackagerImportService.Load(SystemTargets, FileTypeTargets, _english));
                SetIconPackagerTargets(targets);
                StatusText.Text = T($"{targets.Count} unterstützte IconPackager-Zuordnungen gefunden.", $"Found {targets.Count} supported IconPackager assignments.");
            }
            catch (Exception ex) { ShowError(T("Das aktive IconPackager-Design konnte nicht gelesen werden.", "The active IconPackager design could not be read."), ex); }
        }

        void ExportIconPackager_Click(object sender, RoutedEventArgs e)
        {
            // Only checked assignments are exported; an empty selection stops before any dialog.
            var selected = IconPackagerTargets.Where(item => item.IsSelected).ToList();
            if (selected.Count == 0) { MessageBox.Show(T("Bitte mindestens eine Zuordnung auswählen.", "Select at least one assignment."), Title); return; }
            if (MessageBox.Show(T("Bestätigst du, dass du die erforderlichen Nutzungsrechte an den ausgewählten Icons besitzt?", "Do you confirm that you hold the required usage rights for the selected icons?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The package name of the first selected assignment becomes the default base name;
            // "IconPackager" is used when that name is null.
            var defaultName = selected.Select(item => item.PackageName).FirstOrDefault() ?? "IconPackager";
            // Characters not allowed in file names are replaced with '-', so "My:Pack" becomes
            // "My-Pack".
            foreach (var invalid in Path.GetInvalidFileNameChars()) defaultName = defaultName.Replace(invalid, '-');
            // The suggested name combines the base name, the app version and today's date, ending
            // in ".icpackage.zip".
            var dialog = new SaveFileDialog { Filter = "IconChanger-Paket (*.icpackage.zip)|*.icpackage.zip", FileName = $"{defaultName}-IconChanger2026-v{DisplayVersion()}-{DateTime.Now:yyyy-MM-dd}.icpackage.zip" };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var createdBy = "IconChanger2026";
                    var result = ProfileService.ExportIconPackager(dialog.FileName, defaultName, selected, createdBy);
                    // The skipped note is appended only when some assignments were omitted;
                    // otherwise both language variants add nothing.
                    var skipped = result.SkippedCount == 0 ? string.Empty : $" {result.SkippedCount} nicht unterstützte Zuordnung(en) wurden ausgelassen.";
                    var skippedEn = result.SkippedCount == 0 ? string.Empty : $" {result.SkippedCount} unsupported assignment(s) were omitted.";
                    StatusText.Text = T($"IconPackager-Design mit {result.ExportedCount} Zuordnung(en) als {EditionDisplayName(result.Edition)}-Paket gespeichert.{skipped}", $"Saved IconPackager design with {result.ExportedCount} assignment(s) as a {EditionDisplayName(result.Edition, true)} package.{skippedEn}");
                }
                catch (Exception ex)
                {
                    ShowError(T("Das IconPackager-Design konnte nicht als Profil gespeichert werden.", "The IconPackager design could not be saved as a profile."), ex);
                }
            }
        }

        /// <summary>
        /// fromBackup changes only the description: true marks the list as a preview read from a
        /// backup file, false as the live Start11 configuration.
        /// </summary>
        void SetStart11Targets(IEnumerable<Start11Item> targets, bool fromBackup)
        {
            Start11Targets.Clear();
            foreach (var target in targets)
            {
                target.SetLanguage(_english);
                Start11Targets.Add(target);
            }
            var hasItems = Start11Targets.Count > 0;
            Start11TargetList.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            EmptyStart11State.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
            Start11StatusDescription.Text = fromBackup
                ? T("Sicherungsvorschau – Änderungen werden nach Bestätigung in die aktuelle Start11-Konfiguration geschrieben.", "Backup preview – confirmed changes are written to the current Start11 configuration.")
                : T("Pins und Gruppen werden gelesen; geändert wird nur die PNG-Zuordnung.", "Pins and groups are read; only the PNG assignment is changed.");
            // Restoring is offered only when a full Start11 backup exists.
            RestoreStart11BackupButton.IsEnabled = Start11Service.LatestFullBackup() is not null;
            // Re-applies staged builder icons over the freshly loaded pins.
            if (_builderMode) ApplyBuilderPreviews();
            UpdateStatus();
        }

        async void RefreshStart11_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = T("Start11-Pins werden gelesen …", "Reading Start11 pins …");
            try { SetStart11Targets(await Task.Run(Start11Service.LoadItems), false); }
            catch (Exception ex) { ShowError(T("Die Start11-Konfiguration konnte nicht gelesen werden.", "The Start11 configuration could not be read."), ex); }
        }

        /// <summary>
        /// Loads pins from a chosen backup file into the tab as a preview. Writing still happens
        /// only when a change is confirmed later.
        /// </summary>
        async void OpenStart11Backup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Start11-Sicherung (*.S11Backup;*.reg)|*.S11Backup;*.reg|Alle Dateien (*.*)|*.*" };
            if (dialog.ShowDialog() != true) return;
            StatusText.Text = T("Start11-Sicherung wird gelesen …", "Reading Start11 backup …");
            try
            {
                // The backup file is parsed off the UI thread. Errors end in the catch block and
                // leave the previous list in place.
                var backup = await Task.Run(() => Start11Service.LoadBackup(dialog.FileName));
                SetStart11Targets(backup, true);
                StatusText.Text = T($"{backup.Count} Pins aus „{Path.GetFileName(dialog.FileName)}“ geladen.", $"Loaded {backup.Count} pins from “{Path.GetFileName(dialog.FileName)}”.");
            }
            catch (Exception ex) { ShowError(T("Die Start11-Sicherung konnte nicht gelesen werden.", "The Start11 backup could not be read."), ex); }
        }

        void RestoreStart11Backup_Click(object sender, RoutedEventArgs e)
        {
            var backup = Start11Service.LatestFullBackup();
            if (backup is null) { MessageBox.Show(T("Es ist noch keine vollständige Start11-Sicherung vorhanden.", "No complete Start11 backup exists yet."), Title); return; }
            if (MessageBox.Show(T($"Die vollständige Start11-Konfiguration aus „{Path.GetFileName(backup)}“ wiederherstellen? Der aktuelle Stand wird vorher erneut gesichert.", $"Restore the complete Start11 configuration from “{Path.GetFileName(backup)}”? The current state will be backed up first."), Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                // Unlike the Nexus restore, this is not wrapped in a change runner, and the list
                // is reloaded from the live configuration afterwards.
                Start11Service.RestoreFullBackup(backup);
                SetStart11Targets(Start11Service.LoadItems(), false);
                StatusText.Text = T("Die Start11-Sicherung wurde wiederhergestellt.", "The Start11 backup was restored.");
            }
            catch (Exception ex) { ShowError(T("Die Start11-Sicherung konnte nicht wiederhergestellt werden.", "The Start11 backup could not be restored."), ex); }
        }

        /// <summary>
        /// Uses the same image check and highlighting as the Nexus drag handler.
        /// </summary>
        internal void Start11_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = ValidImage(PngDroppedFile(e)) ? DragDropEffects.Copy : DragDropEffects.None;
            Highlight(sender, e.Effects == DragDropEffects.Copy);
            e.Handled = true;
        }

        internal void Start11_DragLeave(object sender, DragEventArgs e) => ResetBorder(sender);
    }
}
