/*
 * Holds one suggested icon for a target, filled from the core host's suggest reply, and notifies
 * bound UI only when its selection changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IconChanger2026.WinUI;

public sealed class WinUiSuggestion : INotifyPropertyChanged
{
    private bool _isSelected;

    public string Id { get; set; } = "";
    public string Group { get; set; } = "";
    public string TargetName { get; set; } = "";
    public string IconPath { get; set; } = "";
    public string? PreviewPath { get; set; }
    public int Score { get; set; }
    public int Rank { get; set; }
    public string Reason { get; set; } = "";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Raises PropertyChanged named "IsSelected" on every set, even when the value is
            // unchanged.
            _isSelected = value;
            Notify();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Notify([CallerMemberName] string? property = null)
    {
        // CallerMemberName supplies the calling property's name, so callers pass nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
