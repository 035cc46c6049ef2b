using System.Diagnostics;

namespace Garvira.Launcher.Services;

internal static class StartupTrace
{
    private static readonly long Started = Stopwatch.GetTimestamp();
    private static readonly List<string> Marks = [];
    private static bool _written;

    /// <summary>
    /// Records milliseconds since Started for each stage. Once _written is set, later marks are
    /// dropped.
    /// </summary>
    internal static void Mark(string stage)
    {
        lock (Marks)
            if (!_written)
                Marks.Add($"{stage}={Stopwatch.GetElapsedTime(Started).TotalMilliseconds:0}");
    }

    /// <summary>
    /// Appends the collected marks as one line to startup-trace.log in the logs folder, once per
    /// run. A log that cannot be written is skipped; the trace is only a diagnostic.
    /// </summary>
    internal static void Write(string logsDirectory, string version)
    {
        string line;
        lock (Marks)
        {
            if (_written) return;
            _written = true;
            line = $"{DateTimeOffset.Now:O} {version} {string.Join(' ', Marks)}{Environment.NewLine}";
        }
        try
        {
            Directory.CreateDirectory(logsDirectory);
            File.AppendAllText(Path.Combine(logsDirectory, "startup-trace.log"), line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
