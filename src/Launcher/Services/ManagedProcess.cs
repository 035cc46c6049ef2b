/*
 * Gives launcher code a narrow view of a long-running owned process: exit event, id, log path,
 * running state and stop, each forwarded to the wrapped instance.
 */
using Garvira.Desktop.Shared;
namespace Garvira.Launcher.Services;
public sealed class ManagedProcess {
    private readonly OwnedProcess _process; internal ManagedProcess(OwnedProcess process) => _process = process;
    public event EventHandler Exited { add => _process.Exited += value; remove => _process.Exited -= value; }
    public int ProcessId => _process.ProcessId;
    public string LogPath => _process.LogPath;
    public bool HasExited => !_process.HasRunningProcess;
    public Task StopAsync() => _process.StopAsync();
}
