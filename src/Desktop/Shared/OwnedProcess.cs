/*
 * Launches a child process and ties its lifetime to this object; on Windows the process is placed
 * in a ProcessJob, which receives the command's kill-on-owner-exit flag. Start builds the process
 * and, if setup fails, kills and disposes what it created before rethrowing. The constructor
 * starts a background observer at once: it pumps redirected output into the SessionLog and the
 * progress callback, records the exit code, raises Exited and disposes the log. StopAsync
 * terminates the job or process tree and waits for that observer. DisposeAsync stops the process
 * unless Detach was called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Garvira.Desktop.Shared;

public sealed class OwnedProcess : IAsyncDisposable
{
    private readonly Process _process;
    private readonly ProcessJob? _job;
    private readonly SessionLog _log;
    private readonly IProgress<string>? _progress;
    private int? _exitCode;
    private bool _detached;
    private bool _disposed;

    private OwnedProcess(
        Process process,
        ProcessJob? job,
        SessionLog log,
        IProgress<string>? progress,
        bool captureOutput)
    {
        _process = process;
        _job = job;
        _log = log;
        _progress = progress;
        ProcessId = process.Id;
        // Every field the observer reads is assigned before it is started on the thread pool here.
        Completion = Task.Run(() => ObserveAsync(captureOutput));
    }

    public int ProcessId { get; }

    public string LogPath => _log.FilePath;

    public int? ExitCode => _exitCode;

    public Task Completion { get; }

    public event EventHandler? Exited;

    public bool OwnsProcess(int processId)
    {
        // A job answers for every process it holds, including children; without a job only the
        // root process id matches.
        return _job?.Contains(processId) ?? processId == ProcessId;
    }

    public bool HasRunningProcess
    {
        get
        {
            if (_disposed)
            {
                return false;
            }

            try
            {
                // Stays true after the root exits while the job still holds active processes, for
                // example a launcher that left a child running.
                return !_process.HasExited || (_job?.ActiveProcessCount ?? 0) > 0;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    public static OwnedProcess Start(
        ProcessCommand command,
        SessionLog log,
        IProgress<string>? progress = null)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = command.FileName,
            WorkingDirectory = command.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = command.CaptureOutput,
            RedirectStandardError = command.CaptureOutput,
            CreateNoWindow = true
        };
        foreach (string argument in command.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (command.Environment is not null)
        {
            foreach (KeyValuePair<string, string> pair in command.Environment)
            {
                startInfo.Environment[pair.Key] = pair.Value;
            }
        }

        Process process = new() { StartInfo = startInfo };
        ProcessJob? job = null;
        try
        {
            // Only Windows gets a job, so elsewhere StopAsync falls back to killing the process
            // tree directly.
            if (OperatingSystem.IsWindows())
            {
                job = new ProcessJob(command.KillOnOwnerExit);
            }

            if (!process.Start())
            {
                throw new IOException("Не удалось создать процесс.");
            }

            job?.Assign(process);
            return new OwnedProcess(process, job, log, progress, command.CaptureOutput);
        }
        catch
        {
            // If Start never produced a process, reading Id throws InvalidOperationException,
            // which is swallowed so the original exception is rethrown.
            try
            {
                if (process.Id != 0 && !process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
                // The process has already exited.
            }

            job?.Dispose();
            process.Dispose();
            throw;
        }
    }

    public async Task StopAsync(TimeSpan? timeout = null)
    {
        if (_disposed || _detached)
        {
            return;
        }

        if (HasRunningProcess)
        {
            if (_job is not null)
            {
                _job.Terminate();
            }
            else if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }

        // Waits 8 seconds by default; WaitAsync throws TimeoutException if the observer has not
        // finished by then.
        await Completion.WaitAsync(timeout ?? TimeSpan.FromSeconds(8));
        if (HasRunningProcess)
        {
            throw new IOException("Процесс не завершился после остановки.");
        }
    }

    /// <summary>
    /// After this, DisposeAsync leaves the process running instead of stopping it.
    /// </summary>
    public void Detach()
    {
        _detached = true;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        if (!_detached)
        {
            await StopAsync();
        }

        _disposed = true;
        _job?.Dispose();
        _process.Dispose();
        // A detached process whose observer is still waiting keeps the log open; the observer's
        // finally block disposes it once the process exits.
        if (!_detached || Completion.IsCompleted)
        {
            await _log.DisposeAsync();
        }
    }

    private async Task ObserveAsync(bool captureOutput)
    {
        Task stdout = captureOutput ? PumpAsync(_process.StandardOutput, "OUT") : Task.CompletedTask;
        Task stderr = captureOutput ? PumpAsync(_process.StandardError, "ERR") : Task.CompletedTask;
        try
        {
            await _process.WaitForExitAsync();
            _exitCode = _process.ExitCode;
            // Exited fires before the output pumps are drained, so handlers can run before the
            // last lines reach the log.
            Exited?.Invoke(this, EventArgs.Empty);
            await Task.WhenAll(stdout, stderr);
            await _log.WriteAsync($"Exit code: {_exitCode}");
        }
        finally
        {
            // Runs even if waiting for exit fails, so the log is always released by the observer.
            await _log.DisposeAsync();
        }
    }

    private async Task PumpAsync(StreamReader reader, string source)
    {
        while (true)
        {
            string? line = await reader.ReadLineAsync();
            // A null line marks the end of the redirected stream.
            if (line is null)
            {
                break;
            }

            await _log.WriteAsync($"[{DateTime.Now:HH:mm:ss.fff}][{source}] {line}");
            // The progress callback gets the raw line, without the timestamp and source tag
            // written to the log.
            _progress?.Report(line);
        }
    }
}
