using System.Diagnostics;
using System.IO;
using Garvira.Desktop.Shared;
namespace Garvira.Launcher.Services;

/// <summary>
/// Waits for the owned child itself to show a window, so a running client belonging to a developer's
/// godot.exe cannot be mistaken for this launcher's game.
/// </summary>
public static class GameWindowWaiter
{
    public static async Task WaitAsync(
        OwnedProcess client, TimeSpan timeout, CancellationToken token)
    {
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        Process process;
        // GetProcessById throws ArgumentException when no process has that id, meaning the client
        // already exited.
        try { process = Process.GetProcessById(client.ProcessId); }
        catch (ArgumentException error)
        {
            throw new IOException("Клиент завершился до открытия окна. Журнал: " + client.LogPath, error);
        }
        using (process)
        {
            var elapsed = Stopwatch.StartNew();
            while (elapsed.Elapsed < timeout)
            {
                token.ThrowIfCancellationRequested();
                // Refresh discards the cached process state, so exit and window handle are read
                // fresh on each 100 ms poll.
                process.Refresh();
                if (process.HasExited)
                    throw new IOException("Клиент завершился до открытия окна. Журнал: " + client.LogPath);
                if (process.MainWindowHandle != IntPtr.Zero) return;
                // Cancellation throws OperationCanceledException instead of a timeout.
                await Task.Delay(100, token);
            }
        }
        throw new TimeoutException("Окно игры не появилось за отведённое время. Журнал: " + client.LogPath);
    }
}
