namespace IconChanger2026.Tests;

/// <summary>
/// A temporary data root for one test: ICONCHANGER_TEST_ROOT points the stores at it. The folder is
/// the same for the whole test process (several stores read the variable once, in a static field)
/// and is emptied after each test. Tests that use it share one collection, so they never run at
/// the same time.
/// </summary>
public sealed class DataRoot : IDisposable
{
    public const string Name = "data root";
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ic26-test-" + Environment.ProcessId);

    public DataRoot()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", Path);
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch { }
    }
}

[Xunit.CollectionDefinition(DataRoot.Name)]
public sealed class DataRootCollection;
