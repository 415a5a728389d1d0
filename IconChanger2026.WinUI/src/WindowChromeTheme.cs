using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IconChanger2026.WinUI;

/// <summary>
/// Keeps the window's title bar in the theme of its root grid, including a theme set on the root
/// after start (MainWindow calls Refresh) and the system theme while the root follows it.
/// </summary>
internal sealed class WindowChromeTheme
{
    private readonly Window _window;
    private readonly Grid _root;

    public WindowChromeTheme(Window window, Grid root)
    {
        _window = window;
        _root = root;
        root.ActualThemeChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>The system-drawn title bar and its caption buttons take the root's light or dark theme.</summary>
    public void Refresh()
        => _window.AppWindow.TitleBar.PreferredTheme = _root.ActualTheme == ElementTheme.Dark ? TitleBarTheme.Dark : TitleBarTheme.Light;
}
