using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IconChanger2026;

/// <summary>
/// One assignment of the active IconPackager design, matched to a system or file-type target.
/// Only available items (the icon file exists) are exported.
/// </summary>
public sealed class IconPackagerImportItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _english;

    public required IconTarget Target { get; init; }
    public required string IconPath { get; init; }
    public string? PackageName { get; init; }
    public bool IsAvailable => File.Exists(IconPath);
    public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(); } }

    public string Name => Target.Name;
    public string Detail => (PackageName is null ? "" : PackageName + " · ") + (IsAvailable ? IconPath : (_english ? "Icon file missing: " : "Icondatei fehlt: ") + IconPath);

    public void SetLanguage(bool english)
    {
        _english = english;
        Target.SetLanguage(english);
        Notify(nameof(Name));
        Notify(nameof(Detail));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
