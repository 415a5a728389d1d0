using Microsoft.UI;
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

    public void Refresh()
    {
        var bar = _window.AppWindow.TitleBar;
        bool dark = _root.ActualTheme == ElementTheme.Dark;
        bar.PreferredTheme = dark ? TitleBarTheme.Dark : TitleBarTheme.Light;
        var background = dark ? Windows.UI.Color.FromArgb(255, 32, 32, 32) : Windows.UI.Color.FromArgb(255, 243, 243, 243);
        var foreground = dark ? Colors.White : Colors.Black;
        bar.BackgroundColor = bar.ButtonBackgroundColor = bar.InactiveBackgroundColor = bar.ButtonInactiveBackgroundColor = background;
        bar.ForegroundColor = bar.ButtonForegroundColor = foreground;
        bar.ButtonHoverBackgroundColor = dark ? Windows.UI.Color.FromArgb(255, 55, 55, 55) : Windows.UI.Color.FromArgb(255, 225, 225, 225);
        bar.ButtonHoverForegroundColor = foreground;
    }
}
