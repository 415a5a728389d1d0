/*
 * Builds an icon package interactively: the user searches a folder for icons by category, reviews
 * the matches as tiles, and replaces icons through a picker or drag and drop. Wallpapers and a
 * cursor scheme can be added, and the result can be saved, rendered as a PNG preview, applied
 * through the owner window, or exported. All edits live in _workingRows and _openedPackage, while
 * Rows is only the filtered, sorted view that ShowCategory rebuilds for the selected category.
 * Slow work runs on Task.Run through PackageEditorClient, and SetBusy counts these operations and
 * reports the busy state to the owner. TestPackage drives the same steps without pickers and
 * asserts that tiles really show their previews.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace IconChanger2026.WinUI;

public sealed partial class PackageEditor : UserControl
{
    /// <summary>
    /// Selected UI language, where false means German. Handlers copy it into a local before
    /// Task.Run so background work sees one fixed value.
    /// </summary>
    private bool _english;
    /// <summary>
    /// Owner window that provides the handle every picker is initialized with, receives busy
    /// changes, and performs the apply step.
    /// </summary>
    private readonly MainWindow _owner;
    /// <summary>
    /// Counter rather than a flag, so overlapping operations each pair SetBusy(true) with
    /// SetBusy(false) and the overlay stays up until the count is back to zero.
    /// </summary>
    private int _busyCount;
    /// <summary>
    /// Every row of every category, and the source that save, preview, apply and export filter by
    /// IsSelected and IconPath; Rows holds only the visible subset.
    /// </summary>
    private readonly List<BuilderRowDto> _workingRows = new();
    /// <summary>
    /// Package metadata from open or import, or created on demand when a wallpaper or cursor is
    /// added; null until then, and passed as is to Export and Stage.
    /// </summary>
    private BuilderPackageDto? _openedPackage;
    /// <summary>
    /// True only while RefreshAppearance refills the wallpaper combo, so the selection events
    /// caused by refilling do not overwrite DefaultWallpaperId.
    /// </summary>
    private bool _refreshingAppearance;
    /// <summary>
    /// Raised with the package path only after both the export and the draft open succeed.
    /// </summary>
    public event Action<string>? PackageSaved;
    public string PackageName => NameBox.Text;
    public string PackageDescription => DescriptionBox.Text;
    public bool IsBusy => _busyCount > 0;

    /// <summary>
    /// Items source of the tile view; ShowCategory clears and refills it in place, so the list
    /// control tracks the changes.
    /// </summary>
    public ObservableCollection<BuilderRowDto> Rows { get; } = new();

    public PackageEditor(MainWindow owner)
    {
        _owner = owner;
        InitializeComponent();
        // In this mode the native import and export buttons and the watermark become visible, and
        // the watermark image is loaded from the Assets folder beside the executable.
        if (DarthMode.IsEnabled)
        {
            ImportNativeButton.Visibility = ExportNativeButton.Visibility = DarthWatermark.Visibility = Visibility.Visible;
            DarthImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "darth2.png")));
        }
    }

    /// <summary>
    /// Loads a package from a path without any dialog and returns an anonymous summary of rows,
    /// previews, checked tiles and the live Image states for automated checks. It throws through
    /// AssertTilePreview when a tile does not show its expected preview.
    /// </summary>
    public async Task<object> TestPackage(string path)
    {
        BuilderPackageDto package = await Task.Run(() => PackageEditorClient.Import(path, false));
        _openedPackage = package;
        NameBox.Text = package.Name;
        DescriptionBox.Text = package.Description;
        _workingRows.Clear();
        _workingRows.AddRange(package.Rows);
        // Selects the last category entry, which the localized labels name as all categories, so
        // every imported row is shown.
        CategoryBox.SelectedIndex = CategoryBox.Items.Count - 1;
        ShowCategory();
        RefreshAppearance();
        // This environment variable is optional; when it is set, a search of that folder replaces
        // the system category before the checks run.
        string? searchFolder = Environment.GetEnvironmentVariable("ICONCHANGER_EDITOR_TEST_SEARCH");
        if (!string.IsNullOrEmpty(searchFolder))
        {
            SetBusy(true, "Preview regression test");
            CategoryBox.SelectedIndex = 0;
            MergeCategory("system", await Task.Run(() => PackageEditorClient.Search(searchFolder, true, false, "system")));
            ShowCategory();
            SetBusy(false);
        }
        // Fixed wait so that asynchronous preview loading has a chance to finish before the first
        // tile is asserted.
        await Task.Delay(2500);
        List<string> checkedTiles = new();
        List<BuilderRowDto> matched = Rows.Where(x => !string.IsNullOrWhiteSpace(x.PreviewPath)).ToList();
        if (matched.Count > 0)
        {
            foreach (ElementTheme theme in new[] { ElementTheme.Light, ElementTheme.Dark })
            {
                RootGrid.RequestedTheme = theme;
                // Checks the first three matched rows, the last one, and then the first again,
                // once per theme. With a single matched row this is that row three times per
                // theme, so six entries are added to checkedTiles.
                foreach (BuilderRowDto row in matched.Take(3).Concat(matched.TakeLast(1)).Concat(matched.Take(1)))
                {
                    await AssertTilePreview(row);
                    checkedTiles.Add(theme + ":" + row.Id);
                }
            }
            if (!string.IsNullOrEmpty(searchFolder))
            {
                // Switching to another category and back rebuilds Rows and recycles containers,
                // which checks that a returning tile still gets its preview.
                CategoryBox.SelectedIndex = 1;
                ShowCategory();
                CategoryBox.SelectedIndex = 0;
                ShowCategory();
                await AssertTilePreview(matched[0]);
                checkedTiles.Add("category-roundtrip");
                if (matched.Count > 1)
                {
                    // Reuses the second row's icon for the first row to exercise the manual
                    // replacement path. AssignIcon may reject it on format, and then the old
                    // preview is asserted.
                    await AssignIcon(matched[0], matched[1].IconPath);
                    await AssertTilePreview(matched[0]);
                    checkedTiles.Add("manual-replacement");
                }
            }
        }
        List<Image> images = DescendantImages(TileView).ToList();
        return new
        {
            Name = package.Name,
            Description = package.Description,
            Rows = Rows.Count,
            Previews = Rows.Count(x => !string.IsNullOrWhiteSpace(x.PreviewPath) && File.Exists(x.PreviewPath)),
            Checked = checkedTiles,
            Images = images.Select(x => new { Path = IconChanger2026.UiPreview.AsyncIconPreview.GetPath(x), Loaded = x.IsLoaded, PixelWidth = (x.Source as Microsoft.UI.Xaml.Media.Imaging.BitmapImage)?.PixelWidth ?? 0, State = IconChanger2026.UiPreview.AsyncIconPreview.Describe(x) }).ToList(),
            ExportVisible = ExportNativeButton.Visibility == Visibility.Visible
        };
    }

    /// <summary>
    /// Scrolls the row into view and polls its container up to 20 times at 100 ms intervals for a
    /// first Image whose BitmapImage has a width and came from row.PreviewPath. A match whose width
    /// differs from the expected width throws, and no match after the loop throws with a dump of
    /// every image in the container.
    /// </summary>
    private async Task AssertTilePreview(BuilderRowDto row)
    {
        TileView.ScrollIntoView(row, ScrollIntoViewAlignment.Leading);
        TileView.UpdateLayout();
        for (int attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(100);
            DependencyObject? container = TileView.ContainerFromItem(row);
            Microsoft.UI.Xaml.Media.Imaging.BitmapImage? actual = container == null ? null : DescendantImages(container).FirstOrDefault()?.Source as Microsoft.UI.Xaml.Media.Imaging.BitmapImage;
            if (actual?.PixelWidth > 0 && IconChanger2026.UiPreview.PreviewBitmapCache.OriginOf(actual) == row.PreviewPath)
            {
                byte[] bytes = File.ReadAllBytes(row.PreviewPath!);
                // Bytes 16 to 19 of the preview file are read as a big-endian width, which is
                // where a PNG header stores it, then capped at the cache maximum. For example, a
                // file width of 512 with a cap of 256 expects 256, and a width of 48 expects 48.
                int expected = Math.Min(IconChanger2026.UiPreview.PreviewBitmapCache.MaximumWidth, (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)));
                if (actual.PixelWidth != expected)
                {
                    throw new Exception("Tile preview lost native resolution: " + row.Id);
                }
                return;
            }
        }
        DependencyObject? finalContainer = TileView.ContainerFromItem(row);
        // The message lists each descendant Image with its load state, bound path, pixel width and
        // cache origin, so a failed check can be diagnosed from the text alone.
        throw new Exception("Actual tile has no matching visible image: " + row.Id + "; container=" + finalContainer + "; images=" + string.Join(" | ", finalContainer == null ? Array.Empty<string>() : DescendantImages(finalContainer).Select(x => $"loaded={x.IsLoaded}; path={IconChanger2026.UiPreview.AsyncIconPreview.GetPath(x)}; source={x.Source}; pixels={(x.Source as Microsoft.UI.Xaml.Media.Imaging.BitmapImage)?.PixelWidth}; origin={((x.Source as Microsoft.UI.Xaml.Media.Imaging.BitmapImage) is {} source ? IconChanger2026.UiPreview.PreviewBitmapCache.OriginOf(source) : null)}; expected={row.PreviewPath}; {IconChanger2026.UiPreview.AsyncIconPreview.Describe(x)}")));
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree that yields the root itself when it is an
    /// Image, then every nested Image in child order.
    /// </summary>
    private static IEnumerable<Image> DescendantImages(DependencyObject root)
    {
        if (root is Image image) yield return image;
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (Image child in DescendantImages(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    /// <summary>
    /// Handles tile container reuse. Recycled containers release their images, and phase 0 only
    /// registers a phase 1 callback so image work is deferred. Phase 1 binds each Image's attached
    /// path one-way to row.PreviewPath, so a later change such as AssignIcon updates the tile
    /// without re-realizing it.
    /// </summary>
    private void TileView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue)
        {
            foreach (Image image in DescendantImages(args.ItemContainer)) IconChanger2026.UiPreview.AsyncIconPreview.Recycle(image);
            return;
        }
        if (args.Phase == 0) { args.RegisterUpdateCallback(1u, TileView_ContainerContentChanging); return; }
        if (args.Item is not BuilderRowDto row) return;
        foreach (Image image in DescendantImages(args.ItemContainer))
        {
            image.SetBinding(IconChanger2026.UiPreview.AsyncIconPreview.PathProperty, new Microsoft.UI.Xaml.Data.Binding { Source = row, Path = new PropertyPath("PreviewPath"), Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay });
            IconChanger2026.UiPreview.AsyncIconPreview.Realize(image);
        }
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder picker needs at least one filter entry, and in a desktop WinUI app it must be
        // tied to the owner window handle before it is shown.
        FolderPicker picker = new() { FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFolder? folder = await picker.PickSingleFolderAsync();
        if (folder != null) FolderBox.Text = folder.Path;
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // Refuses to start when the text box does not name an existing folder.
        if (!Directory.Exists(FolderBox.Text)) { Show(_english ? "Choose an icon folder first." : "Bitte zuerst einen Iconordner wählen.", InfoBarSeverity.Warning); return; }
        // The category is captured before any await, so the results merge into the category that
        // was searched even if the user switches category during the search.
        string category = CurrentCategory;
        SetBusy(true, _english ? "Searching and assigning icons …" : "Icons werden gesucht und zugeordnet …");
        try
        {
            // Control values are copied into locals because the background search must not touch
            // UI objects.
            string folderPath = FolderBox.Text;
            bool recursive = RecursiveBox.IsChecked == true;
            bool english = _english;
            List<BuilderRowDto> loaded = await Task.Run(() => PackageEditorClient.Search(folderPath, recursive, english, category));
            MergeCategory(category, loaded);
            ShowCategory();
            // Counts targets that received an icon; zero turns the message into a warning.
            int icons = loaded.Count(x => !string.IsNullOrWhiteSpace(x.IconPath));
            Show(_english ? $"Search complete: {icons} matching icons for {loaded.Count} targets." : $"Suche abgeschlossen: {icons} passende Icons für {loaded.Count} Ziele.", icons > 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception ex) { Show(string.IsNullOrWhiteSpace(ex.Message) ? _english ? "The icon search failed unexpectedly." : "Die Icon-Suche ist unerwartet fehlgeschlagen." : ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Imports a zip package, replaces all working rows and the metadata, and redisplays the
    /// category that is currently selected instead of switching categories.
    /// </summary>
    private async void OpenPackage_Click(object sender, RoutedEventArgs e)
    {
        FileOpenPicker picker = new() { FileTypeFilter = { ".zip" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file == null) return;
        SetBusy(true, _english ? "Loading and checking package …" : "Paket wird geladen und geprüft …");
        try
        {
            string packagePath = file.Path;
            bool english = _english;
            BuilderPackageDto package = await Task.Run(() => PackageEditorClient.Import(packagePath, english));
            _openedPackage = package;
            RefreshAppearance();
            NameBox.Text = package.Name;
            DescriptionBox.Text = package.Description;
            _workingRows.Clear();
            _workingRows.AddRange(package.Rows);
            ShowCategory();
            Show((_english ? "Package opened: " : "Paket geöffnet: ") + package.Name + $" ({_workingRows.Count})", InfoBarSeverity.Success);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    private async void SavePackage_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name gets a fixed suffix, and there is a fallback name for an empty
        // package name.
        FileSavePicker picker = new() { SuggestedFileName = string.IsNullOrWhiteSpace(NameBox.Text) ? "IconChanger-Package-v0.97.10" : NameBox.Text + "-v0.97.10" };
        picker.FileTypeChoices.Add("IconChanger package", new List<string> { ".zip" });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFile? file = await picker.PickSaveFileAsync();
        if (file == null) return;
        SetBusy(true, _english ? "Saving package …" : "Paket wird gespeichert …");
        try
        {
            // Only rows that are both selected and have an icon are exported. The file dialog
            // comes before this check, so an empty selection is reported only after a file was
            // chosen.
            List<BuilderRowDto> selected = _workingRows.Where(x => x.IsSelected && !string.IsNullOrWhiteSpace(x.IconPath)).ToList();
            if (selected.Count == 0) { Show(_english ? "No icon assignments are selected. Search a category or drop icons onto targets first." : "Es sind keine Icon-Zuordnungen ausgewählt. Suche zuerst eine Kategorie oder lege Icons auf Ziele ab.", InfoBarSeverity.Warning); return; }
            string packagePath = file.Path;
            string packageName = NameBox.Text;
            string description = DescriptionBox.Text;
            bool english = _english;
            // Exports first, then opens the written file as a draft and ignores the returned
            // value. If either step throws, PackageSaved is not raised.
            await Task.Run(() => PackageEditorClient.Export(packagePath, packageName, description, selected, english, _openedPackage));
            _ = await Task.Run(() => CoreClient.OpenDraft(packagePath, english));
            PackageSaved?.Invoke(packagePath);
            Show(_english ? $"Package saved with {selected.Count} assignments." : $"Paket mit {selected.Count} Zuordnungen gespeichert.", InfoBarSeverity.Success);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    private async void PreviewDraft_Click(object sender, RoutedEventArgs e)
    {
        // Unlike saving, the selection is checked before the dialog opens.
        List<BuilderRowDto> selected = _workingRows.Where(x => x.IsSelected && !string.IsNullOrWhiteSpace(x.IconPath)).ToList();
        if (selected.Count == 0) { Show(_english ? "No icon assignments selected." : "Keine Icon-Zuordnungen ausgewählt.", InfoBarSeverity.Warning); return; }
        FileSavePicker picker = new() { SuggestedFileName = string.IsNullOrWhiteSpace(NameBox.Text) ? "IconSet-preview" : NameBox.Text + "-preview" };
        picker.FileTypeChoices.Add("PNG", new List<string> { ".png" });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFile? file = await picker.PickSaveFileAsync();
        if (file == null) return;
        string name = NameBox.Text;
        string description = DescriptionBox.Text;
        bool english = _english;
        SetBusy(true, english ? "Rendering package preview …" : "Paketvorschau wird erstellt …");
        try
        {
            // Stages the selected rows into a draft, then renders it to the chosen PNG path. The
            // returned list holds the written outputs, which are joined into the message.
            List<string> output = await Task.Run(() => PackageEditorClient.SavePreview(PackageEditorClient.Stage(name, description, selected, english, _openedPackage), file.Path, english));
            Show((english ? "PNG preview saved: " : "PNG-Vorschau gespeichert: ") + string.Join(", ", output), InfoBarSeverity.Success);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Adds one or more images as wallpapers and skips paths that are already present, compared
    /// case-insensitively. No background work happens here, so the busy state is not touched.
    /// </summary>
    private async void AddWallpaper_Click(object sender, RoutedEventArgs e)
    {
        FileOpenPicker picker = new();
        foreach (string type in new[] { ".png", ".jpg", ".jpeg", ".bmp" }) picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        IReadOnlyList<StorageFile> files = await picker.PickMultipleFilesAsync();
        if (files.Count == 0) return;
        _openedPackage ??= new BuilderPackageDto();
        foreach (StorageFile file in files)
        {
            if (!_openedPackage.Wallpapers.Any(x => x.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase)))
                _openedPackage.Wallpapers.Add(new EditorWallpaperDto { Id = Guid.NewGuid().ToString("N"), Name = Path.GetFileNameWithoutExtension(file.Path), Path = file.Path });
        }
        // Keeps an existing default. First() cannot fail here, because every picked file is either
        // added or already in the list.
        _openedPackage.DefaultWallpaperId ??= _openedPackage.Wallpapers.First().Id;
        RefreshAppearance();
    }

    /// <summary>
    /// Reads a cursor scheme from an .inf file and replaces any cursor already set on the package,
    /// creating the package metadata when it is still null.
    /// </summary>
    private async void AddCursor_Click(object sender, RoutedEventArgs e)
    {
        FileOpenPicker picker = new() { FileTypeFilter = { ".inf" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file == null) return;
        SetBusy(true, _english ? "Reading cursor scheme …" : "Cursorschema wird gelesen …");
        try
        {
            EditorCursorDto cursor = await Task.Run(() => PackageEditorClient.ReadCursor(file.Path));
            _openedPackage ??= new BuilderPackageDto();
            _openedPackage.Cursor = cursor;
            RefreshAppearance();
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Refills the wallpaper combo from _openedPackage and reselects the entry whose id matches
    /// DefaultWallpaperId, leaving none selected when no id matches. It also relabels the cursor
    /// summary.
    /// </summary>
    private void RefreshAppearance()
    {
        // Returns when the combo does not exist yet, which happens while selection handlers fire
        // during InitializeComponent.
        if (WallpaperChoice == null) return;
        _refreshingAppearance = true;
        WallpaperChoice.Items.Clear();
        foreach (EditorWallpaperDto wallpaper in _openedPackage?.Wallpapers ?? new())
        {
            ComboBoxItem item = new() { Content = wallpaper.Name, Tag = wallpaper.Id };
            WallpaperChoice.Items.Add(item);
            if (wallpaper.Id == _openedPackage?.DefaultWallpaperId) WallpaperChoice.SelectedItem = item;
        }
        AppearanceSummary.Text = (_english ? "Cursor: " : "Cursor: ") + (_openedPackage?.Cursor?.Name ?? (_english ? "none" : "keiner"));
        _refreshingAppearance = false;
    }

    private void WallpaperChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Writes the user's choice back as the default wallpaper id, which the wallpaper entries
        // store in Tag.
        if (!_refreshingAppearance && _openedPackage != null && WallpaperChoice.SelectedItem is ComboBoxItem item) _openedPackage.DefaultWallpaperId = (string)item.Tag;
    }

    /// <summary>
    /// Stages the selected rows and hands the draft to the owner window to apply.
    /// </summary>
    private async void ApplyDraft_Click(object sender, RoutedEventArgs e)
    {
        List<BuilderRowDto> selected = _workingRows.Where(x => x.IsSelected && !string.IsNullOrWhiteSpace(x.IconPath)).ToList();
        if (selected.Count == 0) { Show(_english ? "No assignments selected." : "Keine Zuordnungen ausgewählt.", InfoBarSeverity.Warning); return; }
        string name = NameBox.Text;
        string description = DescriptionBox.Text;
        bool english = _english;
        SetBusy(true, english ? "Preparing complete package …" : "Vollständiges Paket wird vorbereitet …");
        string draft;
        // The busy count is released when staging finishes or fails, so the overlay is down while
        // the owner applies. A staging failure returns before the apply step.
        try { draft = await Task.Run(() => PackageEditorClient.Stage(name, description, selected, english, _openedPackage)); }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); return; }
        finally { SetBusy(false); }
        try
        {
            WinUiApplyResult? result = await _owner.ApplyEditorDraft(draft, name, description);
            // A null result produces no message. Any failed item turns the result into a warning.
            if (result != null) Show(english ? $"Applied: {result.Applied}; failed: {result.Failed}." : $"Angewendet: {result.Applied}; fehlgeschlagen: {result.Failed}.", result.Failed == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
    }

    /// <summary>
    /// Imports a native package file only in this mode and replaces rows, metadata and appearance
    /// like an opened package. It then selects the last category entry so all imported rows are
    /// visible.
    /// </summary>
    private async void ImportNative_Click(object sender, RoutedEventArgs e)
    {
        if (!DarthMode.IsEnabled) return;
        FileOpenPicker picker = new();
        foreach (string type in new[] { ".ip", ".iptheme", ".iconpackage", ".zip" }) picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file == null) return;
        SetBusy(true, _english ? "Importing IconPackager design …" : "IconPackager-Design wird importiert …");
        try
        {
            string path = file.Path;
            bool english = _english;
            BuilderPackageDto package = await Task.Run(() => PackageEditorClient.ImportIconPackager(path, english));
            _openedPackage = package;
            _workingRows.Clear(); _workingRows.AddRange(package.Rows); RefreshAppearance();
            NameBox.Text = package.Name; DescriptionBox.Text = package.Description;
            CategoryBox.SelectedIndex = CategoryBox.Items.Count - 1; ShowCategory();
            Show((_english ? "Imported assignments: " : "Importierte Zuordnungen: ") + package.Rows.Count, InfoBarSeverity.Success);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Exports the selected rows to one of two native formats, offered as two file type choices.
    /// </summary>
    private async void ExportNative_Click(object sender, RoutedEventArgs e)
    {
        if (!DarthMode.IsEnabled) return;
        List<BuilderRowDto> selected = _workingRows.Where(x => x.IsSelected && !string.IsNullOrWhiteSpace(x.IconPath)).ToList();
        if (selected.Count == 0) { Show(_english ? "No draft assignments selected." : "Keine Entwurfszuordnungen ausgewählt.", InfoBarSeverity.Warning); return; }
        FileSavePicker picker = new() { SuggestedFileName = string.IsNullOrWhiteSpace(NameBox.Text) ? "IconSet" : NameBox.Text };
        picker.FileTypeChoices.Add("IconPackager theme and ICO files", new List<string> { ".iptheme" });
        picker.FileTypeChoices.Add("IconPackager archive", new List<string> { ".ip" });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFile? file = await picker.PickSaveFileAsync();
        if (file == null) return;
        string path = file.Path, name = NameBox.Text, description = DescriptionBox.Text;
        bool english = _english;
        SetBusy(true, english ? "Exporting complete draft …" : "Vollständiger Entwurf wird exportiert …");
        try
        {
            // The report is a JSON element. A missing ExportedCount or SkippedCount property
            // throws and is shown as an error.
            var report = await Task.Run(() => PackageEditorClient.ExportIconPackager(path, name, description, selected, english));
            int exported = report.GetProperty("ExportedCount").GetInt32();
            int skipped = report.GetProperty("SkippedCount").GetInt32();
            Show(english ? $"Exported: {exported}; skipped: {skipped}. See export report." : $"Exportiert: {exported}; übersprungen: {skipped}. Details im Exportbericht.", skipped == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Every drag is accepted as a copy; Tile_Drop filters the content.
    /// </summary>
    private void Tile_DragOver(object sender, DragEventArgs e) => e.AcceptedOperation = DataPackageOperation.Copy;

    private async void Tile_Drop(object sender, DragEventArgs e)
    {
        // Only drops onto a tile bound to a row and carrying storage items are handled.
        if (sender is not FrameworkElement element || element.DataContext is not BuilderRowDto row || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        try
        {
            // Only the first dropped item is used, and only if it is a file with an .ico or .png
            // extension, compared in lower case. AssignIcon then checks the format against the
            // target's category.
            StorageFile? file = (await e.DataView.GetStorageItemsAsync()).FirstOrDefault() as StorageFile;
            if (file == null || !new[] { ".ico", ".png" }.Contains(Path.GetExtension(file.Path).ToLowerInvariant())) return;
            await AssignIcon(row, file.Path);
        }
        catch (Exception ex)
        {
            // Drop failures are also recorded under a fixed diagnostics key before being shown.
            IconChanger2026.UiPreview.PreviewDiagnostics.Record("builder-drop", ex);
            Show(ex.Message, InfoBarSeverity.Error);
        }
    }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null checks skip calls fired during InitializeComponent, before the named parts
        // exist.
        if (ThemeOptions != null && HeaderPanel != null && TileView != null && Content is FrameworkElement root)
        {
            // Index 1 maps to Light, index 2 to Dark, and anything else to Default, which follows
            // the app theme.
            ElementTheme theme = ThemeOptions.SelectedIndex == 1 ? ElementTheme.Light : ThemeOptions.SelectedIndex == 2 ? ElementTheme.Dark : ElementTheme.Default;
            root.RequestedTheme = theme; HeaderPanel.RequestedTheme = theme; TileView.RequestedTheme = theme;
        }
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips calls fired while the XAML is still being built.
        if (LanguageOptions == null || Subtitle == null || RecursiveBox == null || EmptyTitle == null || CategoryBox == null) return;
        _english = LanguageOptions.SelectedIndex == 1;
        Subtitle.Text = _english ? "Search, review, open and save icon packages · 0.97.10 BETA" : "Iconpakete suchen, prüfen, öffnen und speichern · 0.97.10 BETA";
        RecursiveBox.Content = _english ? "Subfolders" : "Unterordner";
        FolderButton.Content = _english ? "Choose folder …" : "Ordner wählen …";
        SearchButton.Content = _english ? "Search icons" : "Icons suchen";
        OpenButton.Content = _english ? "Open package …" : "Paket öffnen …";
        SaveButton.Content = _english ? "Save package …" : "Paket speichern …";
        ApplyButton.Content = _english ? "Apply to Windows …" : "Auf Windows anwenden …";
        PreviewButton.Content = _english ? "PNG preview …" : "PNG-Vorschau …";
        AddWallpaperButton.Content = _english ? "Add wallpapers …" : "Wallpaper hinzufügen …";
        AddCursorButton.Content = _english ? "Add cursor INF …" : "Cursor-INF hinzufügen …";
        WallpaperChoice.Header = _english ? "Default wallpaper" : "Standard-Wallpaper";
        // Relabels the cursor summary, which uses the language text for the none case.
        RefreshAppearance();
        ExportNativeButton.Content = _english ? "Export IconPackager …" : "IconPackager exportieren …";
        ImportNativeButton.Content = _english ? "Import IconPackager …" : "IconPackager importieren …";
        BuilderModeIndicator.Header = _english ? "Builder mode" : "Builder-Modus";
        BuilderModeIndicator.OnContent = _english ? "No live changes" : "Keine Live-Änderungen";
        StartZeroBox.Content = _english ? "Start from zero" : "Start bei Null";
        EmptyTitle.Text = _english ? "No targets in this category" : "Keine Ziele in dieser Kategorie";
        EmptyHint.Text = _english ? "Choose an icon folder and start the search." : "Wähle einen Iconordner und starte die Suche.";
        LocalizeCategories();
        // Each working row gets the language so its own texts follow, and ShowCategory then
        // refills the tiles.
        foreach (BuilderRowDto row in _workingRows) row.English = _english;
        ShowCategory();
    }

    /// <summary>
    /// Setting the index raises Language_Changed, which performs the relabeling.
    /// </summary>
    public void SetLanguage(bool english) => LanguageOptions.SelectedIndex = english ? 1 : 0;

    /// <summary>
    /// Lets the user pick an icon for one tile, offering only the file type that the target's
    /// category accepts.
    /// </summary>
    private async void ChooseTileIcon_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BuilderRowDto row }) return;
        string category = row.DefinitionCategory;
        // These four definition categories take PNG icons; every other target takes ICO.
        bool requiresPng = category is "start11" or "nexus" or "quickstartdock" or "flickdock";
        FileOpenPicker picker = new() { FileTypeFilter = { requiresPng ? ".png" : ".ico" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        StorageFile? file = await picker.PickSingleFileAsync();
        if (file == null) return;
        await AssignIcon(row, file.Path);
    }

    /// <summary>
    /// Checks the file extension against the category's required format, case-insensitively, so for
    /// example "Logo.PNG" passes for a PNG target. It then assigns the icon, marks the row
    /// selected, and sets PreviewPath from a preview generated in the background. If preview
    /// generation throws, IconPath and IsSelected keep their new values but PreviewPath stays
    /// unchanged.
    /// </summary>
    private async Task AssignIcon(BuilderRowDto row, string path)
    {
        string category = row.DefinitionCategory;
        bool requiresPng = category is "start11" or "nexus" or "quickstartdock" or "flickdock";
        if (!Path.GetExtension(path).Equals(requiresPng ? ".png" : ".ico", StringComparison.OrdinalIgnoreCase)) { Show(_english ? "This target requires " + (requiresPng ? "PNG." : "ICO.") : "Dieses Ziel benötigt " + (requiresPng ? "PNG." : "ICO."), InfoBarSeverity.Warning); return; }
        SetBusy(true, _english ? "Preparing icon preview …" : "Icon-Vorschau wird vorbereitet …");
        try
        {
            row.IconPath = path;
            row.IsSelected = true;
            row.PreviewPath = await Task.Run(() => PackageEditorClient.Preview(path));
        }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Falls back to "system" when no item is selected or the item has no tag.
    /// </summary>
    private string CurrentCategory => (CategoryBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "system";

    private void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null checks skip the event fired during InitializeComponent.
        if (CategoryBox != null && Rows != null) ShowCategory();
    }

    private void StartZero_Changed(object sender, RoutedEventArgs e) => ShowCategory();

    /// <summary>
    /// Replaces one category's rows with freshly loaded rows. For "folders", every row with
    /// SectionOrder 10 is removed before the new rows are appended. "All", and any tag that
    /// CategoryMatches does not know, clears every row.
    /// </summary>
    private void MergeCategory(string category, IEnumerable<BuilderRowDto> loaded)
    {
        if (category == "all") _workingRows.Clear();
        else _workingRows.RemoveAll(x => CategoryMatches(x.SectionOrder, category));
        _workingRows.AddRange(loaded);
    }

    private void ShowCategory()
    {
        if (Rows == null || CategoryBox == null || EmptyState == null || TileView == null) return;
        string category = CurrentCategory;
        Rows.Clear();
        // Orders by section, then target name, then highest score first. Two rows for the same
        // target in one section therefore list the better match first.
        foreach (BuilderRowDto row in _workingRows.Where(x => CategoryMatches(x.SectionOrder, category)).OrderBy(x => x.SectionOrder).ThenBy(x => x.TargetName).ThenByDescending(x => x.Score)) Rows.Add(row);
        // Exactly one of the empty hint and the tile view is visible at a time.
        EmptyState.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TileView.Visibility = Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Maps a category tag to its fixed SectionOrder value. "All", and any unknown tag, matches
    /// every row.
    /// </summary>
    private static bool CategoryMatches(int order, string category) => category switch
    {
        "system" => order == 0,
        "folders" => order == 10,
        "apps" => order == 20,
        "nexus" => order == 30,
        "start11" => order == 31,
        "quickstart" => order == 32,
        "flickdock" => order == 33,
        "filetypes" => order == 99,
        _ => true
    };

    /// <summary>
    /// Relabels the category entries by position, so these arrays must follow the item order in the
    /// XAML; the loop stops at the shorter of the two.
    /// </summary>
    private void LocalizeCategories()
    {
        string[] german = { "Systemicons", "Ordner", "Apps / Verknüpfungen", "Nexus / Winstep", "Start11", "QuickStart Dock", "FlickDock", "Dateitypen", "Alle Kategorien" };
        string[] english = { "System icons", "Folders", "Apps / shortcuts", "Nexus / Winstep", "Start11", "QuickStart Dock", "FlickDock", "File types", "All categories" };
        for (int i = 0; i < CategoryBox.Items.Count && i < german.Length; i++)
            if (CategoryBox.Items[i] is ComboBoxItem item) item.Content = _english ? english[i] : german[i];
        CategoryBox.Header = _english ? "Category" : "Kategorie";
    }

    /// <summary>
    /// Reuses a single InfoBar, so each message replaces the previous one.
    /// </summary>
    private void Show(string message, InfoBarSeverity severity)
    {
        Info.Message = message;
        Info.Severity = severity;
        Info.IsOpen = true;
    }

    /// <summary>
    /// Decrementing never goes below zero, and the owner is told about the state on every call. A
    /// call without a message keeps the previous busy text.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _busyCount = busy ? _busyCount + 1 : Math.Max(0, _busyCount - 1);
        _owner.EditorBusyChanged(_busyCount > 0);
        if (!string.IsNullOrWhiteSpace(message)) BusyText.Text = message;
        BusyOverlay.Visibility = _busyCount > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the mail address through the shell so the system mail handler takes it. A failure,
    /// such as having no handler, is shown as an error.
    /// </summary>
    private void Email_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("mailto:contact@mail.example") { UseShellExecute = true }); }
        catch (Exception ex) { Show(ex.Message, InfoBarSeverity.Error); }
    }
}
