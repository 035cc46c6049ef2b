/*
 * Starts launcher commands as owned processes whose output goes to a new session log in the logs
 * directory. RunAsync waits and returns the exit code, log path and duration. RunCaptureOnlyAsync
 * returns the first non-blank output line. StartLongRunning hands the process to the caller as a
 * ManagedProcess.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Garvira.Desktop.Shared;
namespace Garvira.Launcher.Services;
public sealed class ProcessRunner {
    private readonly LauncherPaths _paths;
    public ProcessRunner(LauncherPaths paths) => _paths = paths;
    public async Task<CommandResult> RunAsync(LauncherCommand command, TimeSpan timeout, IProgress<string>? progress = null, CancellationToken cancellationToken = default, Action<string>? logCreated = null, Func<TimeSpan, bool>? deadlineExpired = null) {
        var started = DateTimeOffset.UtcNow; var log = new SessionLog(_paths.LogsDirectory, command.LogNamePrefix); logCreated?.Invoke(log.FilePath); OwnedProcess process;
        // If the start fails, the log is disposed here before rethrowing.
        try { process = OwnedProcess.Start(ToShared(command), log, progress); } catch { await log.DisposeAsync(); throw; }
        await using (process) {
            try {
                // When a deadlineExpired callback is given, the fixed timeout is ignored. The
                // callback is asked with the elapsed time about every 250 ms, so the caller
                // decides when to give up.
                if (deadlineExpired is null) await process.Completion.WaitAsync(timeout, cancellationToken);
                else { var clock = Stopwatch.StartNew(); while (!process.Completion.IsCompleted) { cancellationToken.ThrowIfCancellationRequested(); if (deadlineExpired(clock.Elapsed)) throw new TimeoutException(); await Task.WhenAny(process.Completion, Task.Delay(250, cancellationToken)); } await process.Completion; }
            } catch (TimeoutException) { await process.StopAsync(); progress?.Report("Превышено время ожидания команды."); return new CommandResult(-1, log.FilePath, DateTimeOffset.UtcNow - started); }
            catch (OperationCanceledException) { await process.StopAsync(); throw; }
            // A timeout stops the process and returns exit code -1 instead of throwing, while
            // cancellation stops it and rethrows. A missing exit code also maps to -1.
            return new CommandResult(process.ExitCode ?? -1, log.FilePath, DateTimeOffset.UtcNow - started);
        }
    }
    public async Task<(string Output, int ExitCode)> RunCaptureOnlyAsync(LauncherCommand command, TimeSpan timeout, CancellationToken cancellationToken = default) {
        // Lines are queued in arrival order; the result is the first non-blank line trimmed, or
        // empty.
        var lines=new ConcurrentQueue<string>(); var result=await RunAsync(command,timeout,new InlineLogProgress(lines.Enqueue),cancellationToken); return (lines.FirstOrDefault(line=>!string.IsNullOrWhiteSpace(line))?.Trim()??string.Empty,result.ExitCode);
    }
    /// <summary>
    /// On a start failure the log is disposed synchronously, since this method is not async, before
    /// rethrowing.
    /// </summary>
    public ManagedProcess StartLongRunning(LauncherCommand command, IProgress<string>? progress = null) { var log=new SessionLog(_paths.LogsDirectory, command.LogNamePrefix); try { return new ManagedProcess(OwnedProcess.Start(ToShared(command), log, progress)); } catch { log.DisposeAsync().AsTask().GetAwaiter().GetResult(); throw; } }
    private static ProcessCommand ToShared(LauncherCommand command) => new(command.FileName, command.Arguments, command.WorkingDirectory, true, true, null);
    private sealed class InlineProgress(Action<string> callback) : IProgress<string> { public void Report(string value) => callback(value); }
}
