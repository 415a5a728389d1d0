using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace IconChanger2026;

/// <summary>
/// One pinned Start11 tile: its group, the pinned target and the CustomTiles value named by
/// TileKey that holds its PNG.
/// </summary>
public sealed class Start11Item : INotifyPropertyChanged
{
    private ImageSource? _icon;

    public required string Id { get; init; }
    public required string GroupId { get; init; }
    public required string GroupName { get; init; }
    public required string Target { get; init; }
    public required string TileKey { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// This stays empty until a path is set. It is separate from Icon, which holds the loaded
    /// image.
    /// </summary>
    public string IconPath { get; set; } = "";

    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }

    public string Detail => "Start11 · " + GroupName + " · " + Target;

    /// <summary>
    /// The German texts apply until SetLanguage runs.
    /// </summary>
    public string DropHint { get; private set; } = "PNG hier ablegen";
    public string ResetLabel { get; private set; } = "Original";
    public string ResetToolTip { get; private set; } = "Das vor der ersten IconChanger-Änderung gespeicherte Start11-Icon wiederherstellen.";

    /// <summary>
    /// ResetLabel is not changed here and stays the same in both languages.
    /// </summary>
    public void SetLanguage(bool english)
    {
        DropHint = english ? "Drop PNG here" : "PNG hier ablegen";
        ResetToolTip = english ? "Restore the Start11 icon saved before the first IconChanger change." : "Das vor der ersten IconChanger-Änderung gespeicherte Start11-Icon wiederherstellen.";
        Notify(nameof(DropHint));
        Notify(nameof(ResetToolTip));
    }

    /// <summary>
    /// The name is what list controls display for this tile.
    /// </summary>
    public override string ToString() => Name;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
