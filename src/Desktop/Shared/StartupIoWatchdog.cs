using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Garvira.Desktop.Shared;

/// <summary>
/// Waits on a starting process while sampling its I/O counters: growth is reported and keeps the
/// wait going, a minute without I/O ends it as idle, and maximum ends it regardless.
/// </summary>
public static class StartupIoWatchdog
{
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(60), Sample = TimeSpan.FromMilliseconds(500);

    public static async Task<StartupIoResult> WaitAsync(Process process, TimeSpan maximum, Action<long> onBytes)
    {
        var clock = Stopwatch.StartNew();
        var lastGrowth = TimeSpan.Zero;
        long last = 0;
        var exit = process.WaitForExitAsync();
        while (true)
        {
            await Task.WhenAny(exit, Task.Delay(Sample));
            bool exited = exit.IsCompleted;
            long now = exited ? last : Math.Max(last, ReadCounters(process));
            if (now > last) { onBytes(now - last); last = now; lastGrowth = clock.Elapsed; }
            if (exited || clock.Elapsed >= maximum || clock.Elapsed - lastGrowth >= Idle)
                return new(!exited && clock.Elapsed - lastGrowth >= Idle, exited, last, clock.Elapsed.TotalSeconds);
        }
    }

    /// <summary>Bytes read and written so far; 0 when the counters can't be read.</summary>
    private static long ReadCounters(Process process)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return GetProcessIoCounters(process.Handle, out var counters) ? (long)(counters.ReadTransferCount + counters.WriteTransferCount + counters.OtherTransferCount) : 0;
            // Linux: rchar and wchar count every read and write call.
            return File.ReadLines($"/proc/{process.Id}/io").Where(line => line.StartsWith("rchar:") || line.StartsWith("wchar:"))
                .Sum(line => long.Parse(line[6..].Trim()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException) { return 0; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);
}
