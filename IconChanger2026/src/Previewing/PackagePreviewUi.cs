using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace IconChanger2026.Previewing;

/// <summary>
/// The preview dialogs: the choice between current icons and the package draft, and a modal viewer
/// that shows the rendered pages and saves them as PNG.
/// </summary>
internal static class PackagePreviewUi
{
    /// <summary>
    /// Closing the dialog without a choice gives None. The draft is offered only in builder mode.
    /// </summary>
    public static PreviewSourceChoice ChooseSource(Window owner, bool builderMode, bool english)
    {
        // Stays None unless a button sets it, so closing the window from the title bar also gives
        // None.
        var choice = PreviewSourceChoice.None;
        var dialog = new Window
        {
            Owner = owner, Title = english ? "Preview" : "Vorschau", SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Every button records its value and closes the dialog, so the first click decides the
        // result.
        Button Choice(string text, PreviewSourceChoice value)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 4, 12, 4) };
            button.Click += (_, _) => { choice = value; dialog.Close(); };
            return button;
        }
        var draft = Choice(english ? "Package draft" : "Paketentwurf", PreviewSourceChoice.Draft);
        // The draft button stays visible outside builder mode but cannot be clicked.
        draft.IsEnabled = builderMode;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(Choice(english ? "Current icons" : "Aktuelle Icons", PreviewSourceChoice.Current));
        buttons.Children.Add(draft);
        buttons.Children.Add(Choice(english ? "Cancel" : "Abbrechen", PreviewSourceChoice.None));
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = english ? "What should the preview show?" : "Was soll die Vorschau zeigen?" });
        panel.Children.Add(buttons);
        dialog.Content = panel;
        // This blocks until the dialog closes, so the choice is final when the method returns.
        dialog.ShowDialog();
        return choice;
    }

    /// <summary>
    /// Modal, so the caller may delete the package once this returns.
    /// </summary>
    public static void Show(Window owner, string packagePath, int maxEditionRank, bool english) =>
        ShowPages(owner, PackagePreviewService.Render(PackagePreviewService.Read(packagePath, maxEditionRank), english), english);

    /// <summary>
    /// The caller has no error handling of its own, so a failure (for example no displayable icon)
    /// is reported here.
    /// </summary>
    public static void ShowCurrent(Window owner, string edition, string version, IEnumerable<CurrentIconPreviewItem> items, bool english)
    {
        // The try also covers building the pages, so a state with nothing to render ends in a
        // message box rather than an exception.
        try { ShowPages(owner, PackagePreviewService.Render(PackagePreviewService.FromCurrentState(edition, version, items, english), english), english); }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, english ? "Preview" : "Vorschau", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private static void ShowPages(Window owner, IReadOnlyList<PreviewPage> pages, bool english)
    {
        var images = new StackPanel();
        foreach (var page in pages)
            images.Children.Add(new Image { Source = page.Image, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 0, 12) });
        var save = new Button { Content = english ? "Save as PNG …" : "Als PNG speichern …", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        var viewer = new Window
        {
            Owner = owner, Title = english ? "Preview" : "Vorschau", Width = 1200, Height = 800,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The file dialog and both message boxes are owned by the viewer, so they open over the
        // viewer and not over the main window.
        save.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { Filter = "PNG (*.png)|*.png", FileName = english ? "IconChanger-preview.png" : "IconChanger-Vorschau.png" };
            if (dialog.ShowDialog(viewer) != true) return;
            try
            {
                // Save returns every path it wrote, and all of them are listed to the user.
                var saved = PackagePreviewService.Save(pages, dialog.FileName);
                MessageBox.Show(viewer, (english ? "Saved:\n" : "Gespeichert:\n") + string.Join("\n", saved), viewer.Title);
            }
            catch (Exception ex) { MessageBox.Show(viewer, ex.Message, viewer.Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        };
        var root = new DockPanel { Margin = new Thickness(12) };
        // The button has to be docked and added before the scroll viewer, because the DockPanel's
        // last child fills the space that is left over.
        DockPanel.SetDock(save, Dock.Bottom);
        root.Children.Add(save);
        root.Children.Add(new ScrollViewer { Content = images });
        viewer.Content = root;
        // This is modal. Show depends on that, because it lets its caller delete the package after
        // it returns.
        viewer.ShowDialog();
    }
}
