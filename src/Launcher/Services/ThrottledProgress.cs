/*
 * Forwards at most one report per interval to the wrapped target. The lock serializes callers, and
 * the target is invoked while the lock is held.
 */
using System.Diagnostics;

namespace Garvira.Launcher.Services;

/// <summary>Drops progress reports that arrive sooner than the interval after the last forwarded one.</summary>
public sealed class ThrottledProgress<T> : IProgress<T>
{
    private IProgress<T> _target;
    private readonly Stopwatch _clock;
    private readonly object _gate;
    private readonly TimeSpan _interval;
    private TimeSpan _last;

    public ThrottledProgress(IProgress<T> target, TimeSpan? interval = null)
    {
        _target = target;
        _clock = Stopwatch.StartNew();
        _gate = new();
        _interval = interval ?? TimeSpan.FromMilliseconds(100);
        _last = TimeSpan.MinValue;
    }

    public void Report(T value)
    {
        lock (_gate)
        {
            // A report inside the interval is dropped, not queued, so the last value may never
            // arrive. The MinValue sentinel lets the first report through.
            var now = _clock.Elapsed; if (_last != TimeSpan.MinValue && now - _last < _interval) return; _last = now;
            _target.Report(value);
        }
    }
}
