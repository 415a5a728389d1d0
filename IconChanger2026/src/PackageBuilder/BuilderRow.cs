/*
 * Describes icon targets and a bindable row that pairs each target with an icon file, its
 * selection state and German or English display text, plus static helpers for catalog paging and
 * file drops. Every row property is computed from a few backing fields, and each setter raises
 * change notifications for the computed properties that depend on it. Changing English raises
 * nothing itself, so callers must follow it with RefreshLanguage. A selection survives only while
 * the row's edition is available and its icon file exists.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace IconChanger2026.PackageBuilder;

internal sealed record TargetDefinition(
    string Category,
    string Target,
    string Variant,
    string Id,
    string Kind,
    string NameDe,
    string NameEn,
    string Locator,
    int MinimumEditionRank,
    string[] Aliases,
    string? TargetPath = null,
    string? AppUserModelId = null)
{
    /// <summary>
    /// Joins the three parts with colons, so Category "app", Target "x", Variant "y" gives
    /// "app:x:y".
    /// </summary>
    public string CanonicalKey => $"{Category}:{Target}:{Variant}";
}

internal sealed class BuilderRow : INotifyPropertyChanged
{
    string _iconPath = "";
    string _sourceHash = "";
    bool _isSelected;
    string _matchDe = "";
    string _matchEn = "";
    ImageSource? _preview;
    bool _editionAvailable;
    internal bool ExportRequested { get; set; }
    public required TargetDefinition Definition { get; init; }
    /// <summary>
    /// FileName, HasIcon, CanSelect and Status are all derived from the path, so each needs its own
    /// notification for bound views to refresh.
    /// </summary>
    public required string IconPath { get => _iconPath; set { _iconPath = value; Notify(nameof(IconPath)); Notify(nameof(FileName)); Notify(nameof(HasIcon)); Notify(nameof(CanSelect)); Notify(nameof(Status)); } }
    public required string SourceHash { get => _sourceHash; set { _sourceHash = value; Notify(nameof(SourceHash)); } }
    public required int Score { get; init; }
    public required string MatchDe { get => _matchDe; set { _matchDe = value; Notify(nameof(MatchDisplay)); } }
    public required string MatchEn { get => _matchEn; set { _matchEn = value; Notify(nameof(MatchDisplay)); } }
    /// <summary>
    /// Clearing availability drops the selection through the field, bypassing the IsSelected
    /// setter, so IsSelected is notified explicitly.
    /// </summary>
    public required bool EditionAvailable { get => _editionAvailable; set { _editionAvailable = value; if (!value) { _isSelected = false; } Notify(nameof(EditionAvailable)); Notify(nameof(CanSelect)); Notify(nameof(Status)); Notify(nameof(IsSelected)); } }
    public ImageSource? Preview { get => _preview; set { _preview = value; Notify(nameof(Preview)); } }
    public bool English { get; set; }
    /// <summary>
    /// Checks the file system on every read, so a file deleted after assignment turns the row back
    /// to the default state. An empty path reads as false.
    /// </summary>
    public bool HasIcon => File.Exists(IconPath);
    public bool CanSelect => EditionAvailable && HasIcon;
    public string FileName => HasIcon ? Path.GetFileName(IconPath) : (English ? "Windows default" : "Windows-Standard");
    public string CategoryDisplay => NamingRules.CategoryDisplay(Definition.Category, English);
    /// <summary>
    /// Categories not listed fall to 50, which sorts "Other targets" after the dock sections and
    /// before file types at 99.
    /// </summary>
    public int SectionOrder => Definition.Category switch
    {
        "system" or "drive" => 0,
        "folder" => 10,
        "app" or "shortcut" or "taskbar" => 20,
        "nexus" => 30,
        "start11" => 31,
        "quickstartdock" => 32,
        "flickdock" => 33,
        "filetype" => 99,
        _ => 50
    };
    public string SectionDisplay => SectionOrder switch
    {
        0 => English ? "System icons" : "Systemicons",
        10 => English ? "Folders" : "Ordner",
        20 => English ? "Apps and shortcuts" : "Apps und Verknüpfungen",
        30 => "Nexus / Winstep",
        31 => "Start11",
        32 => "QuickStart Dock",
        33 => "FlickDock",
        99 => English ? "File types" : "Dateitypen",
        _ => English ? "Other targets" : "Weitere Ziele"
    };
    public string TargetName => English ? Definition.NameEn : Definition.NameDe;
    /// <summary>
    /// Uses the first non-blank of TargetPath, AppUserModelId (with the "AUMID: " prefix), Locator
    /// and Id, then expands environment variables such as %WINDIR% in it.
    /// </summary>
    public string ActualTarget => Environment.ExpandEnvironmentVariables(
        !string.IsNullOrWhiteSpace(Definition.TargetPath) ? Definition.TargetPath :
        !string.IsNullOrWhiteSpace(Definition.AppUserModelId) ? "AUMID: " + Definition.AppUserModelId :
        !string.IsNullOrWhiteSpace(Definition.Locator) ? Definition.Locator : Definition.Id);
    public string MatchDisplay => English ? MatchEn : MatchDe;
    public string Status => EditionAvailable ? (HasIcon ? (English ? "Available" : "Verfügbar") : (English ? "No icon found – drop one here" : "Kein Icon gefunden – hier ablegen")) : (English ? "Not in edition" : "Nicht in Edition");
    public bool IsSelected
    {
        get => _isSelected;
        // A request to select is stored as false unless CanSelect holds, so a row without an icon
        // file never becomes selected.
        set { _isSelected = value && CanSelect; Notify(nameof(IsSelected)); }
    }
    /// <summary>
    /// Raises every text property that depends on English. The English setter notifies nothing, so
    /// this must run after the language changes.
    /// </summary>
    public void RefreshLanguage()
    {
        Notify(nameof(CategoryDisplay));
        Notify(nameof(SectionDisplay));
        Notify(nameof(TargetName));
        Notify(nameof(ActualTarget));
        Notify(nameof(FileName));
        Notify(nameof(MatchDisplay));
        Notify(nameof(Status));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// The builder window's statics that the self-test calls: catalog paging and tile drops.
/// </summary>
internal static class MainWindow
{
    internal const int PageSize = 250;

    /// <summary>
    /// One zero-based page of at most PageSize items; a page outside the range is clamped.
    /// </summary>
    public static (int Total, int Pages, int Page, IReadOnlyList<T> Items) PageItems<T>(IEnumerable<T> source, int page)
    {
        List<T> all = source.ToList();
        // Ceiling division with at least one page: 0 items gives 1 page, and 251 items give (251 +
        // 249) / 250 = 2 pages.
        int pages = Math.Max(1, (all.Count + PageSize - 1) / PageSize);
        // A requested page 5 with 2 pages clamps to page 1, which holds only the 251st item.
        page = Math.Clamp(page, 0, pages - 1);
        return (all.Count, pages, page, all.Skip(page * PageSize).Take(PageSize).ToList());
    }

    /// <summary>
    /// The first dropped image, swapped for the same-name ICO (or PNG for the PNG-only dock and
    /// launcher targets) when that file exists beside it, as the folder search prefers them.
    /// </summary>
    public static string? ResolveDroppedIcon(IDataObject data, TargetDefinition? target)
    {
        // The as-cast yields null for drops that carry no file list. Only the first file with a
        // listed image extension is taken.
        string? file = (data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault(x => NamingRules.ImageExtensions.Contains(Path.GetExtension(x)));
        if (file is null) return null;
        // The Kind match is case-sensitive, and a null target looks for an ICO. Dropping x.ico on
        // a Start11 target looks for x.png beside it.
        string preferred = Path.ChangeExtension(file, target?.Kind is "Nexus" or "Start11" or "QuickStartDock" or "FlickDock" ? ".png" : ".ico");
        return File.Exists(preferred) ? preferred : file;
    }
}
