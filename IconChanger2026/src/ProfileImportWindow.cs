/*
 * Shows a dialog listing package entries, each wrapped in a ProfileImportItem whose IsSelected
 * notifies the grid binding. The constructor fills Items, binds the window to itself and shows the
 * appearance options only when the package brings wallpapers or a cursor scheme. The buttons only
 * set DialogResult. Callers read the item selections and the backup, stage, wallpaper and cursor
 * properties after the dialog closes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfGrid = System.Windows.Controls.DataGrid;
using WpfButton = System.Windows.Controls.Button;

namespace IconChanger2026;

/// <summary>
/// Only IsSelected changes after construction; the entry, icon, status and optional resolved
/// targets are init-only.
/// </summary>
public sealed class ProfileImportItem : INotifyPropertyChanged
{
    private bool _selected;
    public required ProfileEntry Entry { get; init; }
    public required string IconPath { get; init; }
    public string Group { get; init; } = "";
    public string Status { get; init; } = "";
    public string Name => Entry.Name;
    internal IconTarget? Target { get; init; }
    internal Start11Item? Start11Target { get; init; }
    internal NexusDockItem? NexusTarget { get; init; }
    internal PortableDockItem? PortableDockTarget { get; init; }
    internal string? ShortcutPath { get; init; }
    internal TaskbarWindowService.WindowTarget? TaskbarWindow { get; init; }
    /// <summary>
    /// PropertyChanged fires on every set, even when the value is unchanged.
    /// </summary>
    public bool IsSelected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class ProfileImportWindow : Window
{
    public ObservableCollection<ProfileImportItem> Items { get; }
    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats an unset or indeterminate box as
    /// false.
    /// </summary>
    public bool CreateBackup => BackupCheck.IsChecked == true;
    public bool StageOnly => StageOnlyCheck.IsChecked == true;
    public WallpaperImportItem? SelectedWallpaper => WallpaperCombo.SelectedItem as WallpaperImportItem;
    public bool ApplyCursorScheme => CursorCheck.IsChecked == true;
    public ProfileImportWindow(string name, string description, IEnumerable<ProfileImportItem> items, bool english, PackageAppearanceImport? appearance = null)
    {
        InitializeComponent();
        // Items is filled before DataContext is set, so the bindings see the list on first
        // evaluation.
        Items = new(items);
        DataContext = this;
        if (appearance is not null)
        {
            if (appearance.Wallpapers.Count > 0 || appearance.CursorScheme is not null)
            {
                AppearancePanel.Visibility = Visibility.Visible;
                WallpaperCombo.ItemsSource = appearance.Wallpapers;
                // The default wallpaper is chosen by Id, then the first one, and null when the
                // list is empty.
                WallpaperCombo.SelectedItem = appearance.Wallpapers.FirstOrDefault(x => x.Id == appearance.DefaultWallpaperId) ?? appearance.Wallpapers.FirstOrDefault();
                // The combo box stays disabled when only a cursor scheme is present.
                WallpaperCombo.IsEnabled = appearance.Wallpapers.Count > 0;
                CursorCheck.IsChecked = appearance.CursorScheme is not null;
                // The cursor box starts checked exactly when it can be used.
                CursorCheck.IsEnabled = appearance.CursorScheme is not null;
            }
        }
        TitleText.Text = name; DescriptionText.Text = description;
        // Only English texts are assigned here; the tooltips below are set for both languages.
        if (english)
        {
            Title = "Import IconChanger package";
            GroupColumn.Header = "Group"; EntryColumn.Header = "Entry"; StatusColumn.Header = "Status";
            StageOnlyCheck.Content = "Load into draft only · do not change the system yet";
            BackupCheck.Content = "Back up the current configuration before applying";
            CancelButton.Content = "Cancel"; ImportButton.Content = "Confirm selection";
            WallpaperLabel.Text = "Wallpaper to apply";
            CursorCheck.Content = "Apply cursor scheme";
        }
        CancelButton.ToolTip = english ? "Cancel the profile import." : "Den Profilimport abbrechen.";
        ImportButton.ToolTip = english ? "Load or apply the selected package entries according to the selected option." : "Die ausgewählten Paketeinträge entsprechend der gewählten Option laden oder anwenden.";
    }
    /// <summary>
    /// Setting DialogResult closes the modal window, and ShowDialog returns false.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    /// <summary>
    /// ShowDialog returns true; the caller then reads the selections.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e) { DialogResult = true; }
}
