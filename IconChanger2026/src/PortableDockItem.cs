/*
 * Represents one icon slot read from a dock INI file as a bindable item. Its identity properties
 * are init-only, while the icon image raises change notifications when set, and SetLanguage swaps
 * the hint texts between German and English. PackageLocator joins the INI file name and the icon
 * key, and MatchesPackageLocator compares a supplied locator against it after reducing any path to
 * its file name. A small record alongside holds a config path, key, existence flag and value.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
namespace IconChanger2026;

internal sealed record PortableDockOriginal(
    string ConfigPath, string IconKey, bool Existed, string Value);

public sealed class PortableDockItem : INotifyPropertyChanged
{
    private System.Windows.Media.ImageSource? _icon;

    public required string Id { get; init; }
    public required string Product { get; init; }
    public required string ConfigPath { get; init; }
    public required string IconKey { get; init; }
    public required string Name { get; init; }
    public required string Target { get; init; }
    public string IconPath { get; set; } = string.Empty;
    /// <summary>
    /// Only the file name of ConfigPath is used, so C:\Dock\app.ini with key Icon3 yields
    /// app.ini|Icon3, and same-named INI files in different folders give equal locators.
    /// </summary>
    public string PackageLocator => Path.GetFileName(ConfigPath) + "|" + IconKey;

    /// <summary>Verifies that the parsed app.ini section is still the selected
    /// slot, including the shipped FlickDock-Free/FlickDock-Pro aliases.</summary>
    public bool MatchesPackageLocator(string locator)
    {
        // The package editor writes the INI's full path; only its file name is compared.
        var bar = locator.LastIndexOf('|');
        // bar > 0 requires a pipe after at least one character; D:\Dock\app.ini|Icon3 becomes
        // app.ini|Icon3, while a locator without a pipe, or with the pipe first, is compared
        // unchanged.
        if (bar > 0) locator = Path.GetFileName(locator[..bar]) + locator[bar..];
        if (PackageLocator.Equals(locator, StringComparison.OrdinalIgnoreCase)) return true;
        // The three alias file names count only when Product matches case-insensitively, and then
        // regardless of the actual ConfigPath file name.
        return Product.Equals("FlickDock", StringComparison.OrdinalIgnoreCase) && (
            ("FlickDock.ini|" + IconKey).Equals(locator, StringComparison.OrdinalIgnoreCase) ||
            ("FlickDock-Free.ini|" + IconKey).Equals(locator, StringComparison.OrdinalIgnoreCase) ||
            ("FlickDock-Pro.ini|" + IconKey).Equals(locator, StringComparison.OrdinalIgnoreCase));
    }

    public string Detail => Product + " · " + Target;
    public string DropHint { get; private set; } = "PNG hier ablegen";
    public string ResetLabel { get; private set; } = "Original";
    public string ResetToolTip { get; private set; } =
        "Die ursprüngliche PNG-Zuordnung wiederherstellen.";

    public System.Windows.Media.ImageSource? Icon
    {
        get => _icon;
        // CallerMemberName makes Notify raise the event with the name Icon, so bound images
        // refresh.
        set { _icon = value; Notify(); }
    }

    public void SetLanguage(bool english)
    {
        DropHint = english ? "Drop PNG here" : "PNG hier ablegen";
        ResetToolTip = english
            ? "Restore the original PNG assignment."
            : "Die ursprüngliche PNG-Zuordnung wiederherstellen.";
        // Each changed text is announced by name because the private auto-property setters raise
        // nothing themselves.
        Notify(nameof(DropHint));
        Notify(nameof(ResetToolTip));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
