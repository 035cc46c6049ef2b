/*
 * Lets a running transfer be paused and resumed from another thread, with the transfer loop
 * calling WaitAsync between steps to block while paused. A shared lock guards both the pending
 * resume signal and a stopwatch that runs only while unpaused, so the rate that Report computes
 * leaves paused time out. During a long pause, and once more after it ends, the caller's
 * permission check is rerun.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Garvira.Launcher.Services;

public sealed class ClientTransferControl(IProgress<ClientTransferProgress>? progress = null)
{
    private readonly object _gate = new();
    private readonly Stopwatch _active = Stopwatch.StartNew();
    /// <summary>
    /// Non-null exactly while paused; its task completes when Resume is called.
    /// </summary>
    private TaskCompletionSource? _resume;

    public bool IsPaused
    {
        get
        {
            lock (_gate) return _resume is not null;
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_resume is not null) return;
            // Asynchronous continuations keep waiters from running inside the thread that later
            // completes this source.
            _resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _active.Stop();
        }
    }

    public void Resume()
    {
        TaskCompletionSource? wait;
        lock (_gate)
        {
            wait = _resume;
            _resume = null;
            // Runs even when not paused; Start on a running stopwatch has no effect.
            _active.Start();
        }
        wait?.TrySetResult();
    }

    public async Task WaitAsync(Action checkSession, Func<CancellationToken, Task> recheckPermission,
        CancellationToken token)
    {
        var paused = false;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            checkSession();
            Task? wait;
            lock (_gate) wait = _resume?.Task;
            if (wait is null) break;
            paused = true;
            // Every 10 seconds of pause the permission is rechecked; the loop then rechecks the
            // token and session before waiting again.
            try { await wait.WaitAsync(TimeSpan.FromSeconds(10), token); }
            catch (TimeoutException) { await recheckPermission(token); }
        }
        // A resumed transfer rechecks permission once more before going on.
        if (paused) await recheckPermission(token);
        token.ThrowIfCancellationRequested();
        checkSession();
    }

    public void Report(long received, long total)
    {
        double seconds;
        lock (_gate) seconds = _active.Elapsed.TotalSeconds;
        // For example, 50,000,000 bytes received over 10 unpaused seconds reports 5,000,000 bytes
        // per second; with zero elapsed time the rate is 0.
        progress?.Report(new(received, total, seconds > 0 ? received / seconds : 0));
    }
}
