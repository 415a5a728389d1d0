using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace IconChanger2026;

/// <summary>A .lnk or .url file of the shortcut or taskbar list.</summary>
public sealed class ShortcutItem : INotifyPropertyChanged
{
    private ImageSource? _icon;
    /// <summary>
    /// The hint is empty until something assigns it.
    /// </summary>
    private string _dropHint = "";

    public required string Name { get; init; }
    public required string Path { get; init; }
    public bool IsTaskbar { get; init; }
    public string? TargetPath { get; init; }
    public string? AppUserModelId { get; init; }

    /// <summary>
    /// Both setters raise PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }
    public string DropHint { get => _dropHint; set { _dropHint = value; Notify(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
