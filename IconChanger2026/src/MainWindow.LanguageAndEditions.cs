/*
 * Puts the main window's interface into the current language and keeps the builder-mode controls
 * in line with the window's state. ApplyLanguage passes German/English text pairs through T for
 * every labelled control. It then hands the _english flag to each item of the target lists and
 * calls UpdateLicenseUi and UpdateStatus, so state-dependent text is rebuilt too. UpdateLicenseUi
 * derives enabled and visible states from _builderMode, _advancedLoaded, the selected wallpaper,
 * the cursor scheme and the pending import items. The builder and start-from-zero handlers reload
 * the current lists before calling it. ExportAllEditions_Click writes one package per edition from
 * the builder draft into a chosen folder, plus a text report of each result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace IconChanger2026
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rewrites every caption and tooltip for the current language selection. It only assigns
        /// text and forwards the language flag, so it can run again at any time and repeated calls
        /// leave the same result.
        /// </summary>
        private void ApplyLanguage()
        {
            // SubtitleText serves as the check for whether the window's controls exist yet. While
            // it is still null the method returns before any control is touched, so none of the
            // labels below are dereferenced while null.
            if (SubtitleText == null)
                return;

            SubtitleText.Text = T(
                "Verknüpfungs-, Ordner-, Systemsteuerungs-, App- und Systemicons verwalten",
                "Manage shortcut, folder, Control Panel, app, and system icons");

            // Labels that read the same in both languages, such as "System" and the tab headers
            // that are names, are assigned as literal text instead of going through T.
            SystemThemeItem.Content = "System";
            LightThemeItem.Content = T("Hell", "Light");
            DarkThemeItem.Content = T("Dunkel", "Dark");

            ShortcutsTab.Header = "Shortcuts";
            TaskbarTab.Header = T("Taskleiste", "Taskbar");
            TaskbarTitleText.Text = T("Angeheftete Taskleisten-Verknüpfungen", "Pinned taskbar shortcuts");
            TaskbarDescriptionText.Text = T(
                "Name, Zielprogramm und App-ID verbessern die Zuordnung beim Paketimport.",
                "Name, target program, and app ID improve matching during package import.");
            RefreshTaskbarButton.Content = T("Neu laden", "Refresh");
            TaskbarEmptyTitle.Text = T("Keine bearbeitbaren Taskleisten-Verknüpfungen", "No editable taskbar shortcuts");
            TaskbarEmptyDescription.Text = T(
                "Store-/UWP-Pins ohne klassische .lnk-Datei werden nicht angezeigt.",
                "Store/UWP pins without a classic .lnk file are not shown.");

            FoldersTab.Header = T("Ordner", "Folders");
            NexusTab.Header = "Nexus";
            Start11Tab.Header = "Start11";
            PortableDocksTab.Header = "QuickStart / FlickDock";
            IconPackagerTab.Header = "IconPackager";
            SystemTab.Header = "System";
            ControlPanelTab.Header = T("Systemsteuerung & Verwaltung", "Control Panel & Administration");
            AppsTab.Header = T("Installierte Apps", "Installed apps");
            FileTypesTab.Header = T("Dateityp-Icons", "File type icons");
            IncludeSubfoldersCheckBox.Content = T("Unterordner einbeziehen", "Include subfolders");
            TaskbarButton.Content = T("Taskleiste", "Taskbar");
            PublicDesktopButton.Content = T("Öffentlicher Desktop", "Public desktop");
            RefreshButton.Content = T("Neu laden", "Refresh");
            ChooseFolderButton.Content = T("Ordner auswählen", "Choose folder");

            // Placeholder titles and descriptions for empty lists are set even while hidden, so
            // they already carry the chosen language whenever they are shown later.
            EmptyTitle.Text = T("Keine Verknüpfungen gefunden", "No shortcuts found");
            EmptyDescription.Text = T(
                "Wähle einen Ordner mit .lnk- oder .url-Dateien aus.",
                "Choose a folder containing .lnk or .url files.");
            FolderLevelHintText.Text = T(
                "Nur direkte Unterordner; versteckte und Systemordner werden nicht angezeigt.",
                "Direct subfolders only; hidden and system folders are not shown.");
            EmptyFoldersTitle.Text = T("Keine sichtbaren Unterordner gefunden", "No visible subfolders found");
            EmptyFoldersDescription.Text = T("Wähle einen anderen Startpunkt aus.", "Choose a different starting point.");
            RefreshFoldersButton.Content = T("Neu laden", "Refresh");
            ChooseFolderRootButton.Content = T("Startpunkt auswählen", "Choose starting point");

            NexusStatusTitle.Text = "Winstep Nexus / WorkShelf";
            NexusStatusDescription.Text = T(
                "Vor jeder Änderung wird der ursprüngliche Registrywert automatisch gesichert.",
                "The original registry value is backed up automatically before every change.");
            RefreshNexusButton.Content = T("Neu laden", "Refresh");
            RestartNexusButton.Content = T("Nexus neu starten", "Restart Nexus");
            RestoreNexusBackupButton.Content = T("Letzte Sicherung", "Latest backup");
            EmptyNexusTitle.Text = T("Keine Nexus-Dockeinträge gefunden", "No Nexus dock entries found");
            EmptyNexusDescription.Text = T(
                "Nexus muss installiert und mindestens einmal gestartet worden sein.",
                "Nexus must be installed and must have been started at least once.");

            Start11StatusTitle.Text = "Stardock Start11";
            Start11StatusDescription.Text = T(
                "Pins und Gruppen werden gelesen; geändert wird nur die PNG-Zuordnung.",
                "Pins and groups are read; only the PNG assignment is changed.");
            OpenStart11BackupButton.Content = T("Sicherung öffnen", "Open backup");
            RestoreStart11BackupButton.Content = T("Letzte Sicherung", "Latest backup");
            RefreshStart11Button.Content = T("Live neu laden", "Reload live");
            EmptyStart11Title.Text = T("Keine Start11-Pins gefunden", "No Start11 pins found");
            EmptyStart11Description.Text = T(
                "Start11 muss installiert und ein Menü mit angehefteten Einträgen vorhanden sein.",
                "Start11 must be installed and a menu with pinned items must exist.");

            PortableDocksTitle.Text = "QuickStart-Dock / FlickDock";
            PortableDocksDescription.Text = T(
                "Kacheln und Unterkacheln werden aus der INI-Konfiguration gelesen; verwendet werden ausschließlich PNG-Dateien.",
                "Tiles and subtiles are read from the INI configuration; PNG files are used exclusively.");
            // The wallpaper and cursor texts sit in the middle of the dock block but are
            // independent of it; order among these assignments does not matter.
            AppearanceTab.Header = T("Wallpaper / Cursor", "Wallpaper / cursors");
            WallpaperTitle.Text = T("Wallpaper-Varianten", "Wallpaper variants");
            WallpaperDescription.Text = T(
                "Mehrere JPG-, PNG- oder BMP-Dateien im Paket mitführen und die anzuwendende Variante auswählen.",
                "Include multiple JPG, PNG, or BMP files in a package and choose the variant to apply.");
            AddWallpapersButton.Content = T("Varianten hinzufügen …", "Add variants …");
            RemoveWallpaperButton.Content = T("Entfernen", "Remove");
            ApplyWallpaperButton.Content = T("Auswahl anwenden", "Apply selection");
            CursorTitle.Text = T("Windows-Cursorschema", "Windows cursor scheme");
            CursorDescription.Text = T(
                "Eine Windows-Cursor-INF samt CUR-/ANI-Dateien sicher einlesen, im Paket speichern und anwenden.",
                "Safely read a Windows cursor INF with CUR/ANI files, store it in the package, and apply it.");
            ImportCursorButton.Content = T("Cursor-INF importieren …", "Import cursor INF …");
            ApplyCursorButton.Content = T("Cursorschema anwenden", "Apply cursor scheme");
            OpenPortableDockConfigButton.Content = T("INI auswählen", "Choose INI");
            RefreshPortableDocksButton.Content = T("Neu laden", "Refresh");
            EmptyPortableDocksTitle.Text = T("Keine Dock-Konfiguration gefunden", "No dock configuration found");
            EmptyPortableDocksDescription.Text = T(
                "Starte das Dock oder wähle QuickStart-Dock.ini beziehungsweise FlickDock.ini aus.",
                "Start the dock or choose QuickStart-Dock.ini or FlickDock.ini.");
            IconPackagerStatusTitle.Text = T("Aktives IconPackager-Design übernehmen", "Import active IconPackager design");
            IconPackagerStatusDescription.Text = T(
                "Unterstützte aktive Registryzuordnungen werden in ein ADMIN-Profil übertragen.",
                "Supported active registry assignments are transferred to a ADMIN profile.");
            RefreshIconPackagerButton.Content = T("Aktives Design einlesen", "Read active design");
            ExportIconPackagerButton.Content = T("Auswahl als Profil speichern", "Save selection as profile");
            EmptyIconPackagerTitle.Text = T("Kein unterstütztes aktives IconPackager-Design gefunden", "No supported active IconPackager design found");
            EmptyIconPackagerDescription.Text = T("Wende das Design zuerst mit Stardock IconPackager an.", "Apply the design with Stardock IconPackager first.");

            // For footer and toolbar buttons, ToolTip is set alongside Content where a short
            // caption needs more explanation.
            ResetAllButton.Content = T("Alles zurücksetzen", "Reset all");
            DonateButton.Content = T("Spenden", "Donate");
            DonateButton.ToolTip = T("IconChanger 2026 freiwillig über PayPal unterstützen.", "Support IconChanger 2026 voluntarily via PayPal.");
            FormatsText.Text = T("Unterstützt: ICO, PNG, JPG, BMP, GIF", "Supported: ICO, PNG, JPG, BMP, GIF");
            UndoButton.Content = T("Rückgängig", "Undo");
            UndoButton.ToolTip = T("Die letzte Icon-Änderung rückgängig machen.", "Undo the last icon change.");
            SuggestIconsButton.Content = T("Icons vorschlagen", "Suggest icons");
            ExportProfileButton.Content = T("Paket speichern", "Save package");
            ImportProfileButton.Content = T("Paket laden", "Load package");
            ApplyDraftButton.Content = T("Änderungen anwenden", "Apply changes");

            PackagePreviewButton.Content = T("Vorschau", "Preview");
            // The builder controls are only labelled here. Whether they are enabled is decided in
            // UpdateLicenseUi, which runs at the end of this method.
            BuilderModeCheckBox.Content = T("Builder-Modus · keine Live-Änderung", "Builder mode · no live changes");
            StartFromZeroCheckBox.Content = T("Start bei Null", "Start at zero");
            BuilderEditionLabel.Text = T(
                "Einheitliches IconChanger-2026-Paket",
                "Universal IconChanger 2026 package");
            // The single edition radio button shows the product name unchanged in both languages.
            BuilderLightEdition.Content = "IconChanger 2026";

            ResetAllButton.ToolTip = T(
                "Alle erkannten Icon-Zuordnungen auf Original beziehungsweise Windows-Standard zurücksetzen.",
                "Restore all detected icon assignments to their originals or Windows defaults.");
            ExportProfileButton.ToolTip = T(
                "Konfiguration und ICO-Dateien als signiertes Paket der gewählten Ziel-Edition exportieren.",
                "Export configuration and ICO files as a signed package for the selected target edition.");
            PackagePreviewButton.ToolTip = T(
                "Aktuell verwendete Icons oder den Paketentwurf der gewählten Ziel-Edition als gruppierte PNG-Grafik anzeigen und speichern.",
                "Show and save currently used icons or the package draft for the selected target edition as a grouped PNG graphic.");
            ImportProfileButton.ToolTip = T(
                "Ein signiertes IconChanger-Paket prüfen, auswählen und anwenden.",
                "Preview, select and apply a signed IconChanger package.");
            ApplyDraftButton.ToolTip = T(
                "Die zuvor nur in den Entwurf geladenen Paketeinträge jetzt am System anwenden.",
                "Apply the package entries previously loaded into the draft to the system now.");
            BuilderModeCheckBox.ToolTip = T(
                "Icons nur einem Paketentwurf zuordnen, ohne System, Registry, Shortcuts, Nexus oder Start11 zu verändern.",
                "Assign icons only to a package draft without changing the system, Registry, shortcuts, Nexus or Start11.");

            StartFromZeroCheckBox.ToolTip = T(
                "Aktuelle Icon-Zuordnungen ausblenden und ein Set ausschließlich aus dem gewählten Iconordner aufbauen.",
                "Hide current icon assignments and build a set exclusively from the selected icon folder.");
            BuilderEditionPanel.ToolTip = T(
                "Alle aktuellen IconChanger-Ausgaben verwenden dasselbe signierte Paketformat.",
                "All current IconChanger builds use the same signed package format.");

            SuggestIconsButton.ToolTip = T(
                "Für die gerade gewählte Kategorie und deren aktuelle Liste anhand deutscher oder englischer Dateinamen passende Icons vorschlagen.",
                "Suggest matching icons from German or English filenames for the currently selected category and its current list.");
            ChooseFolderButton.ToolTip = T(
                "Einen Ordner mit Verknüpfungen auswählen.",
                "Select a folder containing shortcuts.");
            TaskbarButton.ToolTip = T(
                "Bearbeitbare, an die Windows-Taskleiste angeheftete Verknüpfungen anzeigen.",
                "Show editable shortcuts pinned to the Windows taskbar.");
            PublicDesktopButton.ToolTip = T(
                "Verknüpfungen des öffentlichen Desktops anzeigen.",
                "Show shortcuts from the Public Desktop.");
            RefreshButton.ToolTip = T(
                "Den ausgewählten Ordner erneut einlesen.",
                "Reload the selected folder.");
            ThemeOptionsPanel.ToolTip = T(
                "Darstellung der App auswählen.",
                "Choose the app theme.");
            LanguageOptionsPanel.ToolTip = T(
                "Sprache der Benutzeroberfläche auswählen.",
                "Choose the interface language.");
            IncludeSubfoldersCheckBox.ToolTip = T(
                "Auch Verknüpfungen in Unterordnern suchen.",
                "Also find shortcuts in subfolders.");
            ChooseFolderRootButton.ToolTip = T(
                "Ordner oder Laufwerk als Startpunkt auswählen. Bearbeitet werden nur die direkten Unterordner.",
                "Choose a folder or drive as the starting point. Only its direct subfolders can be edited.");
            RefreshFoldersButton.ToolTip = T(
                "Die direkten Unterordner des gewählten Startpunkts erneut einlesen.",
                "Reload the direct subfolders of the selected starting point.");
            RefreshNexusButton.ToolTip = T(
                "Nexus-Dockeinträge erneut aus der Benutzerkonfiguration lesen.",
                "Reload Nexus dock entries from the user configuration.");
            RestartNexusButton.ToolTip = T(
                "WorkShelf beenden und neu starten, damit geänderte Icons eingelesen werden.",
                "Stop and restart WorkShelf so changed icons are reloaded.");
            RestoreNexusBackupButton.ToolTip = T(
                "Die zuletzt automatisch gesicherte vollständige Winstep-Konfiguration wiederherstellen.",
                "Restore the most recently auto-saved complete Winstep configuration.");
            OpenStart11BackupButton.ToolTip = T(
                "Pins und PNG-Zuordnungen aus einer .S11Backup- oder .reg-Datei anzeigen.",
                "Show pins and PNG assignments from an .S11Backup or .reg file.");
            RestoreStart11BackupButton.ToolTip = T(
                "Die zuletzt von IconChanger gesicherte vollständige Start11-Konfiguration wiederherstellen.",
                "Restore the complete Start11 configuration most recently saved by IconChanger.");
            RefreshStart11Button.ToolTip = T(
                "Pins, Gruppen und PNG-Zuordnungen aus der aktuellen Start11-Konfiguration lesen.",
                "Read pins, groups and PNG assignments from the current Start11 configuration.");
            RefreshIconPackagerButton.ToolTip = T(
                "Unterstützte System- und Dateitypzuordnungen des aktuell angewendeten IconPackager-Designs einlesen.",
                "Read supported system and file-type assignments from the currently applied IconPackager design.");
            ExportIconPackagerButton.ToolTip = T(
                "Die ausgewählten Zuordnungen als eigenständiges ADMIN-Profil speichern.",
                "Save the selected assignments as a standalone ADMIN profile.");

            // Items already in the shortcut lists carry their own drop hint text, so each one is
            // rewritten. Items added to the lists after this call are not touched by this loop.
            foreach (var shortcut in Shortcuts)
                shortcut.DropHint = T("Icon hier ablegen", "Drop icon here");

            foreach (var shortcut in TaskbarShortcuts)
                shortcut.DropHint = T("Icon hier ablegen", "Drop icon here");

            // The five target lists are chained with Concat so one loop hands _english to every
            // item in a single pass.
            foreach (var target in FolderTargets
                .Concat(SystemTargets)
                .Concat(ControlPanelTargets)
                .Concat(AppTargets)
                .Concat(FileTypeTargets))
            {
                target.SetLanguage(_english);
            }

            // The remaining target lists are updated in their own loops with the same SetLanguage
            // call.
            foreach (var item in NexusTargets)
                item.SetLanguage(_english);

            foreach (var item in Start11Targets)
                item.SetLanguage(_english);

            foreach (var item in PortableDockTargets)
                item.SetLanguage(_english);

            foreach (var item in IconPackagerTargets)
                item.SetLanguage(_english);

            // UpdateLicenseUi rebuilds InfoText from the current language and mode. UpdateStatus
            // is called last so the status display is refreshed after the new texts are in place.
            UpdateLicenseUi();
            UpdateStatus();
        }
        /// <summary>
        /// Recomputes enabled and visible states from the current window state. It must be called
        /// again after any of its inputs change: _builderMode, _advancedLoaded, SelectedWallpaper,
        /// _cursorScheme or the _pendingImportItems count.
        /// </summary>
        private void UpdateLicenseUi()
        {
            FoldersTab.IsEnabled = true;
            NexusTab.IsEnabled = true;
            Start11Tab.IsEnabled = true;
            PortableDocksTab.IsEnabled = true;
            IconPackagerTab.IsEnabled = false;
            SystemTab.IsEnabled = true;
            ControlPanelTab.IsEnabled = true;
            AppsTab.IsEnabled = true;
            FileTypesTab.IsEnabled = true;
            // Reset all and icon suggestions stay disabled until _advancedLoaded is true.
            ResetAllButton.IsEnabled = _advancedLoaded;
            BuilderModeCheckBox.IsEnabled = true;
            // Start at zero applies only to a draft, so it is enabled only while builder mode is
            // on.
            StartFromZeroCheckBox.IsEnabled = _builderMode;
            // Applying a wallpaper or cursor scheme changes the live system, so both buttons are
            // off in builder mode. Each also needs a selected wallpaper or a loaded scheme
            // respectively.
            ApplyWallpaperButton.IsEnabled = !_builderMode && SelectedWallpaper != null;
            ApplyCursorButton.IsEnabled = !_builderMode && _cursorScheme != null;
            BuilderEditionPanel.Visibility = _builderMode ? Visibility.Visible : Visibility.Collapsed;
            ExportAllEditionsButton.IsEnabled = false;
            SuggestIconsButton.IsEnabled = _advancedLoaded;
            // The apply-draft button is both hidden and disabled while no import items are
            // pending. For example, one pending item makes it visible and clickable.
            ApplyDraftButton.Visibility = _pendingImportItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyDraftButton.IsEnabled = _pendingImportItems.Count > 0;
            ExportProfileButton.IsEnabled = true;
            ImportProfileButton.IsEnabled = true;
            // Both language variants pick the same mode-dependent message, so InfoText reflects
            // builder mode as well as language.
            InfoText.Text = T(
                _builderMode
                    ? "Builder-Modus · Änderungen werden nur im Paketentwurf gespeichert und nicht live angewendet."
                    : "Donorware · alle Funktionen ohne Aktivierung nutzbar.",
                _builderMode
                    ? "Builder mode · Changes are stored only in the package draft and are not applied live."
                    : "Donorware · all features are available without activation.");
            // Tab tooltips are cleared on every call, removing any tooltip previously set on these
            // tabs.
            FoldersTab.ToolTip = null;
            NexusTab.ToolTip = null;
            Start11Tab.ToolTip = null;
            IconPackagerTab.ToolTip = null;
            SystemTab.ToolTip = null;
            AppsTab.ToolTip = null;
            FileTypesTab.ToolTip = null;
        }
        /// <summary>
        /// Runs when the builder-mode checkbox changes. The null check covers calls made before the
        /// checkbox field has been assigned.
        /// </summary>
        private void BuilderMode_Changed(object sender, RoutedEventArgs e)
        {
            if (BuilderModeCheckBox == null)
                return;

            // A null IsChecked counts as off, since only true turns builder mode on.
            _builderMode = BuilderModeCheckBox.IsChecked == true;
            // Undo history is cleared on every switch, so an undo step recorded in one mode is not
            // replayed in the other.
            ClearUndo();

            // Directory.Exists returns false for a null or empty path, so the folder list is
            // reloaded only when a real folder is selected. The reload lets the list reflect the
            // new mode.
            if (Directory.Exists(_currentFolder))
                LoadFolder(_currentFolder);

            // The taskbar list is reloaded only when its tab is showing.
            if (TaskbarTab.IsSelected)
                LoadTaskbarShortcuts();

            // Previews are applied before UpdateLicenseUi recalculates which buttons the new mode
            // allows.
            ApplyBuilderPreviews();
            UpdateLicenseUi();
        }

        /// <summary>
        /// True only when builder mode is on and start-from-zero is checked. With builder mode off,
        /// the checkbox state is ignored even if it is still checked.
        /// </summary>
        private bool EmptyBuilderView =>
            _builderMode && StartFromZeroCheckBox.IsChecked == true;

        /// <summary>
        /// Asks ShortcutService for the shell icon of the .ico extension. The result may be null,
        /// as the return type allows.
        /// </summary>
        private static ImageSource? NeutralIcon() =>
            ShortcutService.GetShellIcon(".ico");

        /// <summary>
        /// Unlike BuilderMode_Changed, this handler does nothing while _initializing is set. It
        /// also saves settings, so the start-from-zero choice is persisted, and it leaves the undo
        /// history as is.
        /// </summary>
        private void StartFromZero_Changed(object sender, RoutedEventArgs e)
        {
            if (_initializing || StartFromZeroCheckBox == null)
                return;

            // Same reload order as for the builder toggle: folder, then the taskbar when its tab
            // is visible, then previews.
            if (Directory.Exists(_currentFolder))
                LoadFolder(_currentFolder);

            if (TaskbarTab.IsSelected)
                LoadTaskbarShortcuts();

            ApplyBuilderPreviews();
            SaveSettings();
            UpdateLicenseUi();
        }

        /// <summary>
        /// Stores the Tag of the checked edition radio button as the builder target. A sender that
        /// is not a RadioButton, or a Tag that is not a string, leaves the target unchanged.
        /// </summary>
        private void BuilderEdition_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio &&
                radio.Tag is string edition)
            {
                _builderTargetEdition = edition;

                // The status message appears only after start-up and in builder mode, and reads
                // the same whichever edition was chosen.
                if (!_initializing && _builderMode && StatusText != null)
                {
                    StatusText.Text = T(
                        "Builder-Ziel: gemeinsames IconChanger-2026-Paket.",
                        "Builder target: universal IconChanger 2026 package.");
                }
            }
        }
        /// <summary>
        /// Maps the internal edition key to the token used in file names: "InternalBeta" becomes
        /// "ADMIN", while "Pro" stays "Pro".
        /// </summary>
        private static string EditionFileToken(string edition) =>
            edition == "InternalBeta" ? "ADMIN" : edition;

        /// <summary>
        /// Arms are tried in order, so the guarded "InternalBeta" arm must stay before the
        /// unguarded one. With english false it yields "Interne Beta" and with english true
        /// "Internal Beta", while unknown keys such as "Ultra" are returned unchanged.
        /// </summary>
        private static string EditionDisplayName(string edition, bool english = false) => edition switch
        {
            "IconChanger2026" => "IconChanger 2026",
            "InternalBeta" when !english => "Interne Beta",
            "InternalBeta" => "Internal Beta",
            _ => edition
        };

        /// <summary>
        /// Writes one package per edition from the builder draft into a user-chosen folder, plus a
        /// report beside them. Each edition is exported on its own, so one failure does not stop
        /// the rest.
        /// </summary>
        private void ExportAllEditions_Click(object sender, RoutedEventArgs e)
        {
            // Only available in builder mode, since the packages are built from the draft.
            if (!_builderMode)
            {
                MessageBox.Show(T(
                    "Der Sammel-Export ist nur im Builder-Modus verfügbar.",
                    "Batch export is available only in builder mode."), Title);
                return;
            }

            // An empty draft would yield packages without assignments, so the export stops with a
            // message instead.
            if (ProfileCatalog.BuilderAll().Count == 0)
            {
                MessageBox.Show(T(
                    "Der Paketentwurf enthält noch keine Icon-Zuordnungen.",
                    "The package draft does not contain any icon assignments yet."), Title);
                return;
            }

            // The dialog is disposed by using when the method ends. The new-folder button lets the
            // folder be created with the icon set's name, which then becomes the set name.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = T("Ausgabeordner auswählen oder mit dem Namen des Iconsets neu anlegen",
                          "Select an output folder or create one named after the icon set"),
                UseDescriptionForTitle = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // The last folder name becomes the set name: a folder named "My Set" gives "My Set".
            // If sanitizing leaves only whitespace or nothing, the fixed fallback name is used.
            string outputFolder = Path.GetFullPath(dialog.SelectedPath);
            string setName = SafePackageName(new DirectoryInfo(outputFolder).Name);
            if (string.IsNullOrWhiteSpace(setName))
                setName = "IconChanger-Iconset";
            // The date uses the invariant culture, so file names keep the year-month-day form
            // whatever the user's locale.
            string date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string[] editions =
            {
                "Light",
                "Pro",
                "Ultra",
                "InternalBeta"
            };

            // outputFiles lines up index by index with editions, which the export loop relies on.
            // For set "My Set" the third file is "My
            // Set-Ultra-v<version>-<yyyy-MM-dd>.icpackage.zip", and the fourth uses "ADMIN"
            // instead of "InternalBeta".
            var outputFiles = editions
                .Select(edition => Path.Combine(outputFolder,
                    $"{setName}-{EditionFileToken(edition)}-v{DisplayVersion()}-{date}.icpackage.zip"))
                .ToList();

            // If any target file already exists the user is asked once. Any answer other than Yes
            // cancels the whole batch before anything is written.
            if (outputFiles.Any(File.Exists) &&
                MessageBox.Show(T(
                    "Mindestens ein Paket mit diesem Namen ist bereits vorhanden. Vorhandene Dateien überschreiben?",
                    "At least one package with this name already exists. Overwrite existing files?"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The report starts with a header line, the timestamp in the user's culture and the
            // set name, then a blank line before the per-edition results.
            var report = new List<string>
            {
                $"IconChanger 2026 ADMIN {DisplayVersion()}",
                $"{T("Sammel-Export", "Batch export")} - {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture)}",
                $"{T("Iconset: ", "Icon set: ")}{setName}",
                string.Empty
            };

            int created = 0;
            for (int i = 0; i < editions.Length; i++)
            {
                string edition = editions[i];
                try
                {
                    // The profile name is the file name without the .icpackage.zip suffix, matched
                    // case-insensitively.
                    string profileName = Path.GetFileName(outputFiles[i]).Replace(".icpackage.zip", "", StringComparison.OrdinalIgnoreCase);
                    PackageExportResult exported = ProfileService.Export(
                        outputFiles[i],
                        profileName,
                        T("Automatisch aus dem ADMIN-Masterentwurf erzeugt.", "Automatically created from the ADMIN master draft."),
                        true,
                        edition);
                    // Counted only after Export returns without throwing. The report line records
                    // how many assignments were exported and how many were skipped.
                    created++;
                    report.Add($"{EditionDisplayName(edition, _english)}: {T("erstellt", "created")} - " +
                        $"{exported.ExportedCount} {T("Zuordnung(en)", "assignment(s)")}, " +
                        $"{exported.SkippedCount} {T("ausgelassen", "omitted")}");
                }
                catch (Exception ex)
                {
                    // A failed export may leave a partial file behind, so it is deleted. Errors
                    // from that delete are swallowed so the failure still reaches the report with
                    // the exception message.
                    try { File.Delete(outputFiles[i]); } catch { }
                    report.Add($"{EditionDisplayName(edition, _english)}: {T("nicht erstellt", "not created")} - {ex.Message}");
                }
            }

            // The report goes into the same folder under the same set name, version and date. It
            // is written as UTF-8 with a byte order mark.
            string reportPath = Path.Combine(outputFolder, $"{setName}-Exportbericht-v{DisplayVersion()}-{date}.txt");
            File.WriteAllLines(reportPath, report, new System.Text.UTF8Encoding(true));

            StatusText.Text = T(
                $"Sammel-Export abgeschlossen: {created} von {editions.Length} Paketen wurden erstellt.",
                $"Batch export completed: {created} of {editions.Length} packages were created.");

            // The message box icon is Information only when every edition was created, otherwise
            // Warning; for example, 3 of 4 created shows a warning.
            MessageBox.Show(string.Join(Environment.NewLine, report),
                T("Sammel-Export abgeschlossen", "Batch export completed"), MessageBoxButton.OK,
                created == editions.Length ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Turns a folder name into a set name that is safe in file names. It trims the name,
        /// replaces each character that is invalid in file names with '-', then trims spaces and
        /// dots from both ends. On Windows " My:Set. " becomes "My-Set", and a name made only of
        /// dots becomes empty.
        /// </summary>
        private static string SafePackageName(string value)
        {
            string result = value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
                result = result.Replace(invalid, '-');
            return result.Trim(' ', '.');
        }
    }
}
