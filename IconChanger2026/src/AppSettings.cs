namespace IconChanger2026;

/// <summary>
/// ThemeIndex 0/1/2 is system/light/dark. LanguageIndex 0 is German and 1 English; the default -1
/// lets the UI culture decide.
/// </summary>
internal sealed class AppSettings
{
    public int ThemeIndex { get; set; }
    public int LanguageIndex { get; set; } = -1;
    public bool IncludeSubfolders { get; set; }
    public bool StartFromZero { get; set; }
    public string? LastShortcutFolder { get; set; }
    public string? LastFolderRoot { get; set; }
}
