/*
 * Tracks the progress of one operation at a time and turns it into bindable stage, percent and
 * time captions. Start begins a session and returns a progress object. Reports made through it
 * only store the latest update, using atomic exchanges. Tick applies that update to the properties
 * and rebuilds the time caption. Finish ends the session, but only when it is passed the progress
 * object from the current Start. Progress objects from earlier sessions stop forwarding once a
 * newer Start replaces _session.
 */
using System.Diagnostics;
using System.Threading;
using Garvira.Desktop.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Garvira.Desktop.UI;
public partial class OperationViewModel : ObservableObject
{
    private readonly Stopwatch _elapsed = new();
    private readonly Stopwatch _phase = new();
    private OperationUpdate? _pending;
    private string? _pendingLogPath;
    /// <summary>
    /// Marks the current session. Wrappers handed out by earlier Start calls compare against it and
    /// go silent.
    /// </summary>
    private IProgress<OperationUpdate>? _session;
    /// <summary>
    /// Byte counts and stage limit from the last applied update. They drive the time caption.
    /// </summary>
    private long _completed, _total;
    private int _limit;
    [ObservableProperty] private bool _isIndeterminate = true;
    [ObservableProperty] private bool _hasOperation;
    [ObservableProperty] private bool _isActive;
    private sealed class InlineProgress : IProgress<OperationUpdate>
    {
        private readonly Action<OperationUpdate> callback;
        public InlineProgress(Action<OperationUpdate> callback) => this.callback = callback;
        public void Report(OperationUpdate value) => callback(value);
    }
    private sealed class SessionProgress : IProgress<OperationUpdate>
    {
        private readonly OperationViewModel owner;
        public SessionProgress(OperationViewModel owner, IProgress<OperationUpdate> session)
        {
            this.owner = owner;
            Session = session;
        }
        public IProgress<OperationUpdate> Session { get; }
        public void Report(OperationUpdate value)
        {
            // The volatile read picks up a newer Start, so reports from a replaced session are
            // dropped.
            if (ReferenceEquals(Volatile.Read(ref owner._session), Session))
                Session.Report(value);
        }
    }
    [ObservableProperty] private string _stage = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private string _timeCaption = "";
    [ObservableProperty] private string _progressCaption = "";
    [ObservableProperty] private string _logPath = "";
    [ObservableProperty] private double _percent;
    public IProgress<OperationUpdate> Start(string stage, int limitSeconds = 0)
    {
        var inline = new InlineProgress(value =>
        {
            if (!IsActive) return;
            // The log path is kept apart from the update, so a later update without a path cannot
            // overwrite it before the next Tick.
            if (!string.IsNullOrWhiteSpace(value.LogPath)) Interlocked.Exchange(ref _pendingLogPath, value.LogPath);
            // Only the newest update survives. Any updates reported between two ticks are lost.
            Interlocked.Exchange(ref _pending, value);
        });
        _session = inline;
        // Clears anything left over from the previous session.
        Interlocked.Exchange(ref _pending, null);
        Interlocked.Exchange(ref _pendingLogPath, null);
        _completed = _total = 0;
        _limit = limitSeconds;
        Stage = stage;
        ProgressCaption = LogPath = Detail = "";
        Percent = 0;
        IsIndeterminate = HasOperation = IsActive = true;
        _elapsed.Restart();
        _phase.Restart();
        // Shows the starting caption "Прошло 00:00" right away.
        Tick();
        return new SessionProgress(this, inline);
    }
    public void Finish(IProgress<OperationUpdate> session, string result)
    {
        // A stale or foreign progress object cannot end a newer session.
        if (session is not SessionProgress progress || !ReferenceEquals(_session, progress.Session)) return;
        // Applies the last pending update before the stopwatches stop.
        Tick();
        _elapsed.Stop();
        _phase.Stop();
        IsActive = IsIndeterminate = false;
        if (Percent < 100) ProgressCaption = "";
        Stage = result;
        Detail = "";
        TimeCaption = "Время: " + FormatTime(_elapsed.Elapsed);
    }
    public void Tick()
    {
        if (!IsActive) return;
        var update = Interlocked.Exchange(ref _pending, null);
        if (Interlocked.Exchange(ref _pendingLogPath, null) is { } path) LogPath = path;
        if (update is not null)
        {
            if (Stage != update.Stage)
            {
                Stage = update.Stage;
                // The phase stopwatch restarts with each new stage, so the remaining-time estimate
                // measures speed within the current stage.
                _phase.Restart();
            }
            Detail = update.Detail;
            if (!string.IsNullOrWhiteSpace(update.LogPath)) LogPath = update.LogPath;
            // Overall-percent mode clears the byte counts and the limit, so the caption shows
            // elapsed time only. A NaN or infinite value keeps the previous Percent. Example: 42.7
            // gives "42% · осталось 58%".
            if (update.OverallPercent is { } overall)
            {
                _completed = _total = 0;
                _limit = 0;
                IsIndeterminate = false;
                if (double.IsFinite(overall)) Percent = Math.Clamp(overall, 0, 100);
                var done = (int)Math.Floor(Percent);
                ProgressCaption = $"{done}% · осталось {100 - done}%";
            }
            else
            {
                _completed = update.CompletedBytes;
                _total = update.TotalBytes;
                _limit = update.LimitSeconds;
                // A total of zero or less means the progress bar is indeterminate.
                IsIndeterminate = _total <= 0;
                Percent = _total <= 0 ? 0 : Math.Clamp(_completed * 100.0 / _total, 0, 100);
                ProgressCaption = "";
            }
        }
        var caption = "Прошло " + FormatTime(_elapsed.Elapsed);
        if (_total > 0)
        {
            caption += $"  ·  {_completed / 1_048_576.0:0.0} / {_total / 1_048_576.0:0.0} МБ";
            // The estimate starts once the stage has run for 2 seconds. Example: 50 MB of 200 MB
            // done in 10 s is 5 MB/s, so 150 MB remain at 30 s, shown as "00:30". The estimate is
            // capped at 86400 s.
            if (_completed > 0 && _completed < _total && _phase.Elapsed.TotalSeconds >= 2)
            {
                var remaining = (_total - _completed) / (_completed / _phase.Elapsed.TotalSeconds);
                if (double.IsFinite(remaining)) caption += "  ·  осталось примерно " + FormatTime(TimeSpan.FromSeconds(Math.Min(remaining, 86400)));
            }
        }
        else if (_limit > 0)
        {
            caption += "  ·  предел этапа " + FormatTime(TimeSpan.FromSeconds(_limit));
        }
        TimeCaption = caption;
    }
    /// <summary>
    /// Minutes do not wrap at an hour: 3725 s is shown as "62:05".
    /// </summary>
    private static string FormatTime(TimeSpan value) => ((int)value.TotalMinutes).ToString("00") + ":" + value.Seconds.ToString("00");
}
