using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Threading;
using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Services;

/// Background theme music. It fades in and out over a toggle. Starting mid playback (leaving and
/// coming back) resumes where it was. The volume lives in the launcher's own state directory.
/// Every failure is swallowed: a missing file is silence, not an error.
public sealed class LauncherMusic : INotifyPropertyChanged, IDisposable
{
    public const string File = "Assets/launcher-theme.mp3";
    private const double DefaultVolume = 0.35;

    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _fade = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly string _settingsPath;
    private double _volume = DefaultVolume, _level, _fadeStep = 0.004;
    private bool _muted, _audible, _opened, _failed;

    public event PropertyChangedEventHandler? PropertyChanged;

    public LauncherMusic(string stateDirectory)
    {
        _settingsPath = Path.Combine(stateDirectory, "music.json");
        try
        {
            // A missing, unreadable or literal null file keeps the defaults.
            if (System.IO.File.Exists(_settingsPath)
                && JsonSerializer.Deserialize<Saved>(System.IO.File.ReadAllText(_settingsPath)) is { } saved)
            {
                // Clamped because the file can be edited by hand.
                _volume = Math.Clamp(saved.Volume, 0, 1);
                _muted = saved.Muted;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        // Loops the theme by rewinding when it ends.
        _player.MediaEnded += (_, _) => { _player.Position = TimeSpan.Zero; _player.Play(); };
        // After a failure Apply returns at once, so the player stays silent for the life of this
        // object.
        _player.MediaFailed += (_, _) => { _failed = true; _fade.Stop(); };
        _player.Volume = 0;                             // the first rise fades in like every other one
        _fade.Tick += (_, _) => Step();
    }

    /// 0 to 1.
    public double Volume
    {
        get => _volume;
        set
        {
            value = Math.Clamp(value, 0, 1);
            // The tolerance keeps tiny slider jitter from saving and notifying.
            if (Math.Abs(value - _volume) < 0.0001) return;
            _volume = value;
            // Raising the volume above zero also unmutes.
            if (value > 0 && _muted) { _muted = false; Changed(nameof(Muted)); }
            Changed(); Changed(nameof(Percent)); Changed(nameof(Silent));
            Save();     // a setting the user asked to keep, not session state
            Apply();
        }
    }

    public bool Muted
    {
        get => _muted;
        set
        {
            if (_muted == value) return;
            _muted = value;
            Changed(); Changed(nameof(Silent));
            Save(); Apply();
        }
    }

    public bool Silent => _muted || _volume <= 0.001;
    public string Percent => $"{Math.Round(_volume * 100)} %";

    /// The launcher became audible or not.
    public void SetAudible(bool audible)
    {
        if (_audible == audible) return;
        _audible = audible;
        Apply();
    }

    /// Where the sound is heading: the set volume, or silence while inaudible or muted.
    /// Squared on the way out, because ears hear loudness exponentially: pushing a linear value
    /// straight into the player muffles all of the first half.
    private double Target => _audible && !Silent ? _volume * _volume : 0;

    private void Apply()
    {
        if (_failed) return;
        // The file is opened only once something should be heard, so a muted or hidden launcher
        // never loads it.
        if (Target > 0 && !_opened)
        {
            var path = Path.Combine(AppContext.BaseDirectory, File); // the release's own file
            // Marking failure here means later calls never check the path again.
            if (!System.IO.File.Exists(path)) { _failed = true; return; }
            _player.Open(new Uri(path));
            _opened = true;
        }
        if (Target > 0) _player.Play();     // resumes exactly where it rested
        // Target is the volume squared, so 0.35 becomes 0.1225. A fade from silence then steps
        // 0.006125 per 40 ms tick and takes 20 ticks. Below a distance of 0.08 the 0.004 floor
        // makes it shorter.
        _fadeStep = Math.Max(0.004, Math.Abs(Target - _level) / 20);    // about half a second across
        _fade.Start();
    }

    private void Step()
    {
        var target = Target;
        // Clamps to the target, so the level lands on it exactly and never overshoots.
        _level = _level < target ? Math.Min(target, _level + _fadeStep)
                                 : Math.Max(target, _level - _fadeStep);
        _player.Volume = _level;
        if (Math.Abs(_level - target) <= 0.0001)
        {
            _fade.Stop();
            // Pausing only after the level reaches zero lets the fade-out be heard.
            if (target <= 0 && _opened) _player.Pause(); // rests, position held
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            DesktopProfileStore.AtomicWrite(_settingsPath,
                JsonSerializer.Serialize(new Saved(_volume, _muted)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal bool Playing => _opened && _level > 0;
    internal double Level => _level;

    public void Dispose()
    {
        _fade.Stop();
        _player.Close();
    }

    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private sealed record Saved(double Volume, bool Muted);
}
