using Microsoft.UI.Xaml;
using System;
using System.IO;

namespace IconChanger2026.UiPreview;

/// <summary>
/// Keeps a record of preview and UI errors under LocalApplicationData\IconChanger2026, the folder
/// App.xaml.cs writes its startup error to, one file per area ("winui-tile-preview-error.txt").
/// </summary>
public static class PreviewDiagnostics
{
    public static void Initialize(Application application)
        // Only records; the exception stays unhandled and fatal.
        => application.UnhandledException += (_, e) => Record("unhandled", e.Exception);

    public static void Record(string area, Exception exception)
    {
        // Called from catch blocks, so recording itself never throws.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IconChanger2026");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "winui-" + area + "-error.txt"), $"{DateTime.Now:O}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
