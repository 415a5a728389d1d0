namespace IconChanger2026.Tests;

/// <summary>
/// A temporary data root for one test: ICONCHANGER_TEST_ROOT points the stores at it. Tests that
/// use it share one collection, so they never run at the same time.
/// </summary>
public sealed class DataRoot : IDisposable
{
    public const string Name = "data root";
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ic26-test-" + Guid.NewGuid().ToString("N"));

    public DataRoot()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", Path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", null);
        try { Directory.Delete(Path, true); } catch { }
    }
}

[Xunit.CollectionDefinition(DataRoot.Name)]
public sealed class DataRootCollection;
