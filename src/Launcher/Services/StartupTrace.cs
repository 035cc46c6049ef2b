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
}
