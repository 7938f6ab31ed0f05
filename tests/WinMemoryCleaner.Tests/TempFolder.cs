namespace WinMemoryCleaner.Tests;

/// <summary>A folder of the test's own, removed afterwards, with helpers to lay files in it.</summary>
public sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        // A fixed /tmp rather than Path.GetTempPath, because tests change TMPDIR, which
        // GetTempPath reads on Unix; the GUID keeps each folder unique.
        Path = System.IO.Path.Combine("/tmp", "wmc-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    /// <summary>Writes a file of <paramref name="size"/> bytes last written <paramref name="age"/> ago.</summary>
    public string File(string relativePath, TimeSpan age, int size = 100)
    {
        string path = System.IO.Path.Combine(Path, relativePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[size]);
        // The write time is set after writing, since the write itself stamps it with now.
        System.IO.File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    public void Dispose()
    {
        // Errors are swallowed so cleanup can never fail a test.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

/// <summary>Sets an environment variable for the test and puts its old value back afterwards.</summary>
public sealed class ScopedVariable : IDisposable
{
    private readonly string _name;
    private readonly string? _previous;

    public ScopedVariable(string name, string value)
    {
        _name = name;
        // A null previous value means the variable was unset; restoring null removes it again.
        _previous = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose() => Environment.SetEnvironmentVariable(_name, _previous);
}
