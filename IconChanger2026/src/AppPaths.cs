namespace IconChanger2026;

/// <summary>
/// Where the program keeps its data. The test root wins over the data root variable; otherwise a
/// Data folder beside the executable makes the installation portable, and without one the data
/// lives in the user's local application data folder.
/// </summary>
internal static class AppPaths
{
    static string ProgramFolder => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    public static bool IsPortable => Directory.Exists(Path.Combine(ProgramFolder, "Data"));

    public static string DataRoot =>
        Environment.GetEnvironmentVariable("ICONCHANGER_TEST_ROOT")
        ?? Environment.GetEnvironmentVariable("ICONCHANGER_DATA_ROOT")
        ?? (IsPortable ? Path.Combine(ProgramFolder, "Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IconChanger2026"));
}
