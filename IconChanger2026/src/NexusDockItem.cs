/*
 * Describes one Nexus dock entry stored as a registry value, for WPF bindings. Icon raises
 * PropertyChanged on every set. The three card texts have plain setters that raise nothing, so
 * SetLanguage assigns all three and then notifies each by name. Detail always shows the sub key
 * with an HKCU prefix, whatever RootSubKey holds.
 */
using System.ComponentModel;
using System.Windows.Media;
using Microsoft.Win32;

namespace IconChanger2026;

public sealed class NexusDockItem : INotifyPropertyChanged
{
    private ImageSource? _icon;

    public required string Id { get; init; }

    public required string RootSubKey { get; init; }

    public required string RegistrySubKey { get; init; }

    public required string RegistryValueName { get; init; }

    public required RegistryValueKind RegistryValueKind { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Unlike the other required members, this one can still be set after construction.
    /// </summary>
    public required string IconPath { get; set; }

    public string Detail => "HKCU\\" + RegistrySubKey + " · " + RegistryValueName;

    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetLanguage(bool english)
    {
        DropHint = english ? "Drop new icon here" : "Neues Icon hier ablegen";
        // "Original" is the same word in both languages, so both branches give the same text.
        ResetLabel = english ? "Original" : "Original";
        ResetToolTip = english ? "Restore the Nexus icon saved before the first IconChanger change." : "Das vor der ersten IconChanger-Änderung gespeicherte Nexus-Icon wiederherstellen.";
        Notify(nameof(DropHint));
        Notify(nameof(ResetLabel));
        Notify(nameof(ResetToolTip));
    }

    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? property = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }

    /// <summary>
    /// These German texts stay in place until SetLanguage is called.
    /// </summary>
    public string DropHint { get; set; } = "Neues Icon hier ablegen";

    public string ResetLabel { get; set; } = "Original";

    public string ResetToolTip { get; set; } = "Das vor der ersten IconChanger-Änderung gespeicherte Nexus-Icon wiederherstellen.";

    public override string ToString() => Name;
}
