namespace Garvira.Desktop.Shared;

/// <summary>
/// One log file per session, &lt;directory&gt;/&lt;prefix&gt;-&lt;time&gt;-&lt;id&gt;.log, written line by line
/// and flushed at once so it can be read while the session runs. DisposeAsync may run more than
/// once, and lines written after it are dropped.
/// </summary>
public sealed class SessionLog : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly StreamWriter _writer;
    private bool _disposed;

    public SessionLog(string directory, string namePrefix)
    {
        Directory.CreateDirectory(directory);
        FilePath = Path.Combine(Path.GetFullPath(directory),
            $"{namePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.log");
        _writer = new StreamWriter(new FileStream(FilePath, FileMode.CreateNew, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
    }

    public string FilePath { get; }

    public async Task WriteAsync(string line)
    {
        await _gate.WaitAsync();
        try
        {
            if (!_disposed)
            {
                await _writer.WriteLineAsync(line);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            await _writer.DisposeAsync();
        }
        finally
        {
            _gate.Release();
        }
    }
}
