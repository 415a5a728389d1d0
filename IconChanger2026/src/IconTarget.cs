using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace IconChanger2026;

/// <summary>
/// One icon that can be changed: a registry value, a folder, a drive, a shortcut or a file type.
/// Name and Detail follow the language chosen through SetLanguage.
/// </summary>
public sealed class IconTarget : INotifyPropertyChanged
{
    private ImageSource? _icon;
    private bool _english;

    public required string Id { get; init; }
    public required IconTargetKind Kind { get; init; }
    public required string GermanName { get; init; }
    public required string EnglishName { get; init; }
    public string GermanDetail { get; init; } = "";
    public string EnglishDetail { get; init; } = "";
    public string? Path { get; init; }
    public string? RegistrySubKey { get; init; }
    public string? RegistryValueName { get; init; }

    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }

    public string Name => _english ? EnglishName : GermanName;
    public string Detail => _english ? EnglishDetail : GermanDetail;
    // Texts of the target card in App.xaml.
    public string DropHint => _english ? "Drop icon here" : "Icon hier ablegen";
    public string ResetLabel => _english ? "Default" : "Standard";

    public void SetLanguage(bool english)
    {
        _english = english;
        Notify(nameof(Name));
        Notify(nameof(Detail));
        Notify(nameof(DropHint));
        Notify(nameof(ResetLabel));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
