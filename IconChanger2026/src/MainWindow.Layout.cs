/*
 * Builds the main window's whole control tree in code rather than markup. InitializeComponent
 * creates every named control, wires its handler, groups controls into tabs through the Stack,
 * EmptyPanel and Page helpers, and then docks the header, builder bar, footer and tab control into
 * one DockPanel. The tab lists bind directly to the window's collections, so items appear as those
 * collections change. The rest of the class reaches these controls only through the named fields,
 * so none of them may be used before InitializeComponent has run.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace IconChanger2026;

public partial class MainWindow : Window
{
    /// <summary>
    /// Matching ignores case, so ".PNG" and ".png" both count.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ico", ".png", ".jpg", ".jpeg", ".bmp", ".gif"
    };

    /// <summary>
    /// Every field below stays null until InitializeComponent assigns it; null! only silences the
    /// nullable warning, so code that runs earlier sees null.
    /// </summary>
    internal TextBlock SubtitleText = null!;
    internal TextBlock CopyrightText = null!;
    internal ComboBox ThemeSelector = null!;
    internal ComboBox LanguageSelector = null!;
    internal Border ThemeOptionsPanel = null!;
    internal RadioButton SystemThemeItem = null!;
    internal RadioButton LightThemeItem = null!;
    internal RadioButton DarkThemeItem = null!;
    internal Border LanguageOptionsPanel = null!;
    internal RadioButton GermanLanguageOption = null!;
    internal RadioButton EnglishLanguageOption = null!;
    internal Button DonateButton = null!;
    internal Button UndoButton = null!;
    internal Button ResetAllButton = null!;
    internal TextBlock InfoText = null!;
    internal CheckBox BuilderModeCheckBox = null!;
    internal CheckBox StartFromZeroCheckBox = null!;
    internal Button SuggestIconsButton = null!;
    internal Button ExportProfileButton = null!;
    internal Button ImportProfileButton = null!;
    internal Button PackagePreviewButton = null!;
    internal Button ApplyDraftButton = null!;
    internal Border BuilderEditionPanel = null!;
    internal TextBlock BuilderEditionLabel = null!;
    internal RadioButton BuilderLightEdition = null!;
    internal RadioButton BuilderProEdition = null!;
    internal RadioButton BuilderUltraEdition = null!;
    internal RadioButton BuilderInternalEdition = null!;
    internal Button ExportAllEditionsButton = null!;
    internal TabControl MainTabs = null!;
    internal TabItem ShortcutsTab = null!;
    internal TextBlock FolderPathText = null!;
    internal CheckBox IncludeSubfoldersCheckBox = null!;
    internal Button TaskbarButton = null!;
    internal Button PublicDesktopButton = null!;
    internal Button RefreshButton = null!;
    internal Button ChooseFolderButton = null!;
    internal ListBox ShortcutList = null!;
    internal StackPanel EmptyState = null!;
    internal TextBlock EmptyTitle = null!;
    internal TextBlock EmptyDescription = null!;
    internal TabItem TaskbarTab = null!;
    internal TextBlock TaskbarTitleText = null!;
    internal TextBlock TaskbarDescriptionText = null!;
    internal TextBlock TaskbarPathText = null!;
    internal Button RefreshTaskbarButton = null!;
    internal ListBox TaskbarList = null!;
    internal StackPanel TaskbarEmptyState = null!;
    internal TextBlock TaskbarEmptyTitle = null!;
    internal TextBlock TaskbarEmptyDescription = null!;
    internal TabItem FoldersTab = null!;
    internal TextBlock FolderRootPathText = null!;
    internal TextBlock FolderLevelHintText = null!;
    internal Button RefreshFoldersButton = null!;
    internal Button ChooseFolderRootButton = null!;
    internal ListBox FolderTargetList = null!;
    internal StackPanel EmptyFoldersState = null!;
    internal TextBlock EmptyFoldersTitle = null!;
    internal TextBlock EmptyFoldersDescription = null!;
    internal TabItem NexusTab = null!;
    internal TextBlock NexusStatusTitle = null!;
    internal TextBlock NexusStatusDescription = null!;
    internal Button RestoreNexusBackupButton = null!;
    internal Button RestartNexusButton = null!;
    internal Button RefreshNexusButton = null!;
    internal ListBox NexusTargetList = null!;
    internal StackPanel EmptyNexusState = null!;
    internal TextBlock EmptyNexusTitle = null!;
    internal TextBlock EmptyNexusDescription = null!;
    internal TabItem Start11Tab = null!;
    internal TextBlock Start11StatusTitle = null!;
    internal TextBlock Start11StatusDescription = null!;
    internal Button OpenStart11BackupButton = null!;
    internal Button RestoreStart11BackupButton = null!;
    internal Button RefreshStart11Button = null!;
    internal ListBox Start11TargetList = null!;
    internal StackPanel EmptyStart11State = null!;
    internal TextBlock EmptyStart11Title = null!;
    internal TextBlock EmptyStart11Description = null!;
    internal TabItem PortableDocksTab = null!;
    internal TextBlock PortableDocksTitle = null!;
    internal TextBlock PortableDocksDescription = null!;
    internal Button OpenPortableDockConfigButton = null!;
    internal Button RefreshPortableDocksButton = null!;
    internal StackPanel EmptyPortableDocksState = null!;
    internal TextBlock EmptyPortableDocksTitle = null!;
    internal TextBlock EmptyPortableDocksDescription = null!;
    internal TabItem AppearanceTab = null!;
    internal TextBlock WallpaperTitle = null!;
    internal TextBlock WallpaperDescription = null!;
    internal ListBox WallpaperList = null!;
    internal Button AddWallpapersButton = null!;
    internal Button RemoveWallpaperButton = null!;
    internal Button ApplyWallpaperButton = null!;
    internal TextBlock CursorTitle = null!;
    internal TextBlock CursorDescription = null!;
    internal TextBox CursorInfText = null!;
    internal Button ImportCursorButton = null!;
    internal Button ApplyCursorButton = null!;
    internal TabItem IconPackagerTab = null!;
    internal TextBlock IconPackagerStatusTitle = null!;
    internal TextBlock IconPackagerStatusDescription = null!;
    internal Button RefreshIconPackagerButton = null!;
    internal Button ExportIconPackagerButton = null!;
    internal ListBox IconPackagerTargetList = null!;
    internal StackPanel EmptyIconPackagerState = null!;
    internal TextBlock EmptyIconPackagerTitle = null!;
    internal TextBlock EmptyIconPackagerDescription = null!;
    internal TabItem SystemTab = null!;
    internal TabItem ControlPanelTab = null!;
    internal TabItem AppsTab = null!;
    internal TabItem FileTypesTab = null!;
    internal TextBlock StatusText = null!;
    internal TextBlock FormatsText = null!;

    /// <summary>
    /// Controls are created before the helpers that place them, because Stack and Page take the
    /// instances. A control can have only one parent, so none may be passed to two helpers. Setting
    /// BuilderLightEdition.IsChecked raises BuilderEdition_Checked at once, while MainTabs and the
    /// controls created after it are still null. MainTabs is added to the DockPanel last, so it
    /// fills whatever space the docked header, builder bar and footer leave.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "IconChanger 2026";
        Width = 1180;
        Height = 800;
        AllowDrop = true;
        Drop += Window_Drop;
        DragOver += Window_DragOver;

        SubtitleText = new TextBlock();
        CopyrightText = new TextBlock();
        // The selectors hold the choice (indexes as in AppSettings); the radio buttons below show
        // it, so the selectors themselves stay hidden.
        ThemeSelector = new ComboBox { Items = { "System", "Hell", "Dunkel" }, Visibility = Visibility.Collapsed };
        ThemeSelector.SelectionChanged += ThemeSelector_SelectionChanged;
        LanguageSelector = new ComboBox { Items = { "Deutsch", "English" }, Visibility = Visibility.Collapsed };
        LanguageSelector.SelectionChanged += LanguageSelector_SelectionChanged;
        SystemThemeItem = NewRadio(ThemeOption_Checked);
        LightThemeItem = NewRadio(ThemeOption_Checked);
        DarkThemeItem = NewRadio(ThemeOption_Checked);
        ThemeOptionsPanel = new Border { Child = Stack(Orientation.Horizontal, SystemThemeItem, LightThemeItem, DarkThemeItem) };
        GermanLanguageOption = NewRadio(LanguageOption_Checked);
        EnglishLanguageOption = NewRadio(LanguageOption_Checked);
        GermanLanguageOption.Content = "Deutsch";
        EnglishLanguageOption.Content = "English";
        LanguageOptionsPanel = new Border { Child = Stack(Orientation.Horizontal, GermanLanguageOption, EnglishLanguageOption) };
        DonateButton = NewButton(Donate_Click);
        UndoButton = NewButton(UndoLast_Click);
        ResetAllButton = NewButton(ResetAll_Click);
        InfoText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        BuilderModeCheckBox = NewCheckBox(BuilderMode_Changed);
        StartFromZeroCheckBox = NewCheckBox(StartFromZero_Changed);
        SuggestIconsButton = NewButton(SuggestIcons_Click);
        ExportProfileButton = NewButton(ExportProfile_Click);
        ImportProfileButton = NewButton(ImportProfile_Click);
        PackagePreviewButton = NewButton(PackagePreview_Click);
        ApplyDraftButton = NewButton(ApplyDraft_Click);
        BuilderEditionLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BuilderLightEdition = NewRadio(BuilderEdition_Checked);
        BuilderProEdition = NewRadio(BuilderEdition_Checked);
        BuilderUltraEdition = NewRadio(BuilderEdition_Checked);
        BuilderInternalEdition = NewRadio(BuilderEdition_Checked);
        // Every build writes the one universal package, so only its radio is shown; its Tag is the
        // edition that BuilderEdition_Checked stores.
        BuilderLightEdition.Tag = "IconChanger2026";
        BuilderLightEdition.IsChecked = true;
        BuilderProEdition.Visibility = BuilderUltraEdition.Visibility = BuilderInternalEdition.Visibility = Visibility.Collapsed;
        BuilderEditionPanel = new Border { Child = Stack(Orientation.Horizontal, BuilderEditionLabel, BuilderLightEdition, BuilderProEdition, BuilderUltraEdition, BuilderInternalEdition) };
        ExportAllEditionsButton = NewButton(ExportAllEditions_Click);

        FolderPathText = new TextBlock();
        IncludeSubfoldersCheckBox = NewCheckBox(IncludeSubfolders_Changed);
        TaskbarButton = NewButton(Taskbar_Click);
        PublicDesktopButton = NewButton(PublicDesktop_Click);
        RefreshButton = NewButton(Refresh_Click);
        ChooseFolderButton = NewButton(ChooseFolder_Click);
        ShortcutList = new ListBox { ItemTemplate = CreateCardTemplate(), ItemsSource = Shortcuts };
        EmptyTitle = new TextBlock();
        EmptyDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EmptyState = EmptyPanel(EmptyTitle, EmptyDescription);
        ShortcutsTab = new TabItem
        {
            Content = Page(
                Stack(Orientation.Vertical, FolderPathText, Stack(Orientation.Horizontal, IncludeSubfoldersCheckBox, TaskbarButton, PublicDesktopButton, RefreshButton, ChooseFolderButton)),
                ShortcutList, EmptyState)
        };

        TaskbarTitleText = new TextBlock();
        TaskbarDescriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        TaskbarPathText = new TextBlock();
        RefreshTaskbarButton = NewButton(RefreshTaskbar_Click);
        TaskbarList = new ListBox { ItemTemplate = CreateCardTemplate(), ItemsSource = TaskbarShortcuts };
        TaskbarEmptyTitle = new TextBlock();
        TaskbarEmptyDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        TaskbarEmptyState = EmptyPanel(TaskbarEmptyTitle, TaskbarEmptyDescription);
        TaskbarTab = new TabItem
        {
            Content = Page(
                Stack(Orientation.Vertical, TaskbarTitleText, TaskbarDescriptionText, TaskbarPathText, Stack(Orientation.Horizontal, RefreshTaskbarButton)),
                TaskbarList, TaskbarEmptyState)
        };

        FolderRootPathText = new TextBlock();
        FolderLevelHintText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RefreshFoldersButton = NewButton(RefreshFolders_Click);
        ChooseFolderRootButton = NewButton(ChooseFolderRoot_Click);
        FolderTargetList = new ListBox { ItemsSource = FolderTargets };
        EmptyFoldersTitle = new TextBlock();
        EmptyFoldersDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EmptyFoldersState = EmptyPanel(EmptyFoldersTitle, EmptyFoldersDescription);
        FoldersTab = new TabItem
        {
            Content = Page(
                Stack(Orientation.Vertical, FolderRootPathText, FolderLevelHintText, Stack(Orientation.Horizontal, RefreshFoldersButton, ChooseFolderRootButton)),
                FolderTargetList, EmptyFoldersState)
        };

        NexusStatusTitle = new TextBlock();
        NexusStatusDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RestoreNexusBackupButton = NewButton(RestoreNexusBackup_Click);
        RestartNexusButton = NewButton(RestartNexus_Click);
        RefreshNexusButton = NewButton(RefreshNexus_Click);
        NexusTargetList = new ListBox { ItemsSource = NexusTargets };
        EmptyNexusTitle = new TextBlock();
        EmptyNexusDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EmptyNexusState = EmptyPanel(EmptyNexusTitle, EmptyNexusDescription);
        NexusTab = new TabItem
        {
            Content = Page(
                Stack(Orientation.Vertical, NexusStatusTitle, NexusStatusDescription, Stack(Orientation.Horizontal, RestoreNexusBackupButton, RestartNexusButton, RefreshNexusButton)),
                NexusTargetList, EmptyNexusState)
        };

        Start11StatusTitle = new TextBlock();
        Start11StatusDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        OpenStart11BackupButton = NewButton(OpenStart11Backup_Click);
        RestoreStart11BackupButton = NewButton(RestoreStart11Backup_Click);
        RefreshStart11Button = NewButton(RefreshStart11_Click);
        Start11TargetList = new ListBox { ItemsSource = Start11Targets };
        EmptyStart11Title = new TextBlock();
        EmptyStart11Description = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EmptyStart11State = EmptyPanel(EmptyStart11Title, EmptyStart11Description);
        Start11Tab = new TabItem
        {
            Content = Page(
                Stack(Orientation.Vertical, Start11StatusTitle, Start11StatusDescription, Stack(Orientation.Horizontal, OpenStart11BackupButton, RestoreStart11BackupButton, RefreshStart11Button)),
                Start11TargetList, EmptyStart11State)
        };

        PortableDocksTitle = new TextBlock();
        PortableDocksDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        OpenPortableDockConfigButton = NewButton(OpenPortableDockConfig_Click);
        RefreshPortableDocksButton = NewButton(RefreshPortableDocks_Click);
        EmptyPortableDocksTitle = new TextBlock();
        EmptyPortableDocksDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EmptyPortableDocksState = EmptyPanel(EmptyPortableDocksTitle, EmptyPortableDocksDescription);
        PortableDocksTab = new TabItem
        {
            Content = Page(
                Stack(Orientation.Vertical, PortableDocksTitle, PortableDocksDescription, Stack(Orientation.Horizontal, OpenPortableDockConfigButton, RefreshPortableDocksButton)),
                new ListBox { ItemsSource = PortableDockTargets }, EmptyPortableDocksState)
        };

        WallpaperTitle = new TextBlock();
        WallpaperDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        WallpaperList = new ListBox { MinHeight = 120, ItemsSource = Wallpapers };
        WallpaperList.SelectionChanged += WallpaperSelectionChanged;
        AddWallpapersButton = NewButton(AddWallpapers_Click);
        RemoveWallpaperButton = NewButton(RemoveWallpaper_Click);
        ApplyWallpaperButton = NewButton(ApplyWallpaper_Click);
        CursorTitle = new TextBlock();
        CursorDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CursorInfText = new TextBox();
        ImportCursorButton = NewButton(ImportCursorInf_Click);
        ApplyCursorButton = NewButton(ApplyCursor_Click);
        AppearanceTab = new TabItem
        {
            Content = new ScrollViewer
            {
                Content = Stack(Orientation.Vertical,
                    WallpaperTitle, WallpaperDescription, WallpaperList,
                    Stack(Orientation.Horizontal, AddWallpapersButton, RemoveWallpaperButton, ApplyWallpaperButton),
                    CursorTitle, CursorDescription, CursorInfText,
                    Stack(Orientation.Horizontal, ImportCursorButton, ApplyCursorButton))
            }
        };

        IconPackagerStatusTitle = new TextBlock();
        IconPackagerStatusDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RefreshIconPackagerButton = NewButton(RefreshIconPackager_Click);
        ExportIconPackagerButton = NewButton(ExportIconPackager_Click);
        IconPackagerTargetList = new ListBox { ItemsSource = IconPackagerTargets };
        EmptyIconPackagerTitle = new TextBlock();
        EmptyIconPackagerDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
        EmptyIconPackagerState = EmptyPanel(EmptyIconPackagerTitle, EmptyIconPackagerDescription);
        IconPackagerTab = new TabItem
        {
            Content = Page(
                Stack(Orientation.Vertical, IconPackagerStatusTitle, IconPackagerStatusDescription, Stack(Orientation.Horizontal, RefreshIconPackagerButton, ExportIconPackagerButton)),
                IconPackagerTargetList, EmptyIconPackagerState)
        };

        // The item templates for targets come from App.xaml, keyed by the item type.
        SystemTab = new TabItem { Content = new ListBox { ItemsSource = SystemTargets, Margin = new Thickness(12) } };
        ControlPanelTab = new TabItem { Content = new ListBox { ItemsSource = ControlPanelTargets, Margin = new Thickness(12) } };
        AppsTab = new TabItem { Content = new ListBox { ItemsSource = AppTargets, Margin = new Thickness(12) } };
        FileTypesTab = new TabItem { Content = new ListBox { ItemsSource = FileTypeTargets, Margin = new Thickness(12) } };

        MainTabs = new TabControl();
        MainTabs.Items.Add(ShortcutsTab);
        MainTabs.Items.Add(TaskbarTab);
        MainTabs.Items.Add(FoldersTab);
        MainTabs.Items.Add(NexusTab);
        MainTabs.Items.Add(Start11Tab);
        MainTabs.Items.Add(PortableDocksTab);
        MainTabs.Items.Add(AppearanceTab);
        MainTabs.Items.Add(IconPackagerTab);
        MainTabs.Items.Add(SystemTab);
        MainTabs.Items.Add(ControlPanelTab);
        MainTabs.Items.Add(AppsTab);
        MainTabs.Items.Add(FileTypesTab);
        MainTabs.SelectionChanged += MainTabs_SelectionChanged;

        StatusText = new TextBlock();
        FormatsText = new TextBlock();

        var header = Stack(Orientation.Vertical,
            SubtitleText,
            CopyrightText,
            Stack(Orientation.Horizontal, ThemeSelector, LanguageSelector, DonateButton, UndoButton, ResetAllButton),
            ThemeOptionsPanel,
            LanguageOptionsPanel,
            InfoText);
        var builderBar = Stack(Orientation.Horizontal,
            BuilderModeCheckBox, StartFromZeroCheckBox, SuggestIconsButton, ExportProfileButton,
            ImportProfileButton, PackagePreviewButton, ApplyDraftButton, BuilderEditionPanel, ExportAllEditionsButton);
        var footer = Stack(Orientation.Vertical, StatusText, FormatsText);

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(builderBar, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(builderBar);
        root.Children.Add(footer);
        root.Children.Add(MainTabs);
        Content = root;
    }

    /// <summary>
    /// Each call returns a fresh template. Every realized item gets its own Border, so drags and
    /// clicks are caught per card, and that Border arrives as the handler's sender.
    /// </summary>
    private DataTemplate CreateCardTemplate()
    {
        var card = new FrameworkElementFactory(typeof(Border));
        card.AddHandler(UIElement.DragEnterEvent, new DragEventHandler(Card_DragEnter));
        card.AddHandler(UIElement.DragLeaveEvent, new DragEventHandler(Card_DragLeave));
        card.AddHandler(UIElement.DragOverEvent, new DragEventHandler(Card_DragOver));
        card.AddHandler(UIElement.DropEvent, new DragEventHandler(Card_Drop));
        card.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(Card_MouseLeftButtonUp));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // A Binding with no path takes the data item itself, so the presenter shows the whole
        // item.
        content.SetBinding(ContentPresenter.ContentProperty, new Binding());
        card.AppendChild(content);
        return new DataTemplate { VisualTree = card };
    }

    private static Button NewButton(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Checked and Unchecked share one handler, so it runs on both toggles and must read IsChecked
    /// to tell them apart; code that sets IsChecked also triggers it.
    /// </summary>
    private static CheckBox NewCheckBox(RoutedEventHandler changed)
    {
        var checkBox = new CheckBox();
        checkBox.Checked += changed;
        checkBox.Unchecked += changed;
        return checkBox;
    }

    /// <summary>
    /// Only Checked is wired: when the selection in a group moves, the handler runs for the newly
    /// checked button, not for the one that was cleared.
    /// </summary>
    private static RadioButton NewRadio(RoutedEventHandler checkedHandler)
    {
        var radio = new RadioButton();
        radio.Checked += checkedHandler;
        return radio;
    }

    /// <summary>
    /// Children are added in argument order, which is also their display order; an empty argument
    /// list gives an empty panel.
    /// </summary>
    private static StackPanel Stack(Orientation orientation, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Centring keeps the title and description in the middle of the Grid cell they share with the
    /// list.
    /// </summary>
    private static StackPanel EmptyPanel(TextBlock title, TextBlock description)
    {
        var panel = Stack(Orientation.Vertical, title, description);
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;
        return panel;
    }

    /// <summary>
    /// The header is docked on top, and every body element goes into one Grid with no rows or
    /// columns, so they all overlap in the same cell. A list and its empty-state panel therefore
    /// occupy the same space, and only their visibility decides which one is seen. The Grid is the
    /// last child, so it fills the rest of the page.
    /// </summary>
    private static DockPanel Page(StackPanel header, params UIElement[] body)
    {
        var page = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        var content = new Grid();
        foreach (var element in body)
        {
            content.Children.Add(element);
        }

        page.Children.Add(content);
        return page;
    }
}
