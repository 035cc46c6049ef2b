/*
 * Shows a still picture and, above it, an animated GIF that is decoded and composited on a
 * background thread, with each finished frame copied into a bitmap on the UI thread. Update
 * decides whether the animation should run. It runs only while the data context does not report
 * ClientRunning as true, and while the control and its window are loaded, visible and not
 * minimized. When play is first wanted, a 600 ms timer delays creating the player thread. After
 * that, pausing and resuming only reset and set the _run event that the thread waits on. _failed
 * ends the thread and disables Update for good.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Garvira.Launcher.Controls;

public sealed class LivingPicture : Grid
{
    /// <summary>
    /// Changing Still reloads the still image at once, resolved against the application folder.
    /// </summary>
    public static readonly DependencyProperty StillProperty = DependencyProperty.Register(nameof(Still), typeof(string),
        typeof(LivingPicture), new PropertyMetadata(null, (d, e) => ((LivingPicture)d).StillChanged((string?)e.NewValue)));

    private readonly Image _still = new() { Stretch = Stretch.Fill, IsHitTestVisible = false };
    private readonly Image _frame = new() { Stretch = Stretch.Fill, IsHitTestVisible = false, Opacity = 0 };
    /// <summary>
    /// Set while playing. The player thread blocks on it when paused, and it is also set on window
    /// close so a paused thread wakes and sees _failed.
    /// </summary>
    private readonly ManualResetEventSlim _run = new(initialState: false);
    /// <summary>
    /// Ticks once: the handler stops it, and Update stops it when play is no longer wanted, so a
    /// pause within 600 ms cancels the start.
    /// </summary>
    private readonly DispatcherTimer _start = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private WriteableBitmap? _bitmap;
    private Thread? _player;
    private Window? _window;
    /// <summary>
    /// Written by the player thread and the UI thread, and read in the player loop on every frame.
    /// </summary>
    private volatile bool _failed;

    public string Still { get => (string)GetValue(StillProperty); set => SetValue(StillProperty, value); }
    /// <summary>
    /// A plain property: setting it runs nothing, and Update returns while it is null, so it only
    /// takes effect at the next load, visibility or model change.
    /// </summary>
    public string? Animation { get; set; }
    internal bool Playing { get; private set; }
    internal int FramesShown { get; private set; }
    internal int CurrentFrame { get; private set; }
    internal double LoopSeconds { get; private set; }

    public LivingPicture()
    {
        IsHitTestVisible = false;
        Children.Add(_still);
        Children.Add(_frame);

        _start.Tick += (_, _) =>
        {
            _start.Stop();
            if (Playing) StartPlayer();
        };

        Loaded += (_, _) =>
        {
            // Handlers are attached once per window; the reference check keeps repeated Loaded
            // events from subscribing again.
            if (Window.GetWindow(this) is { } window && !ReferenceEquals(_window, window))
            {
                _window = window;
                window.StateChanged += (_, _) => Update();
                window.IsVisibleChanged += (_, _) => Update();
                // Closing the window stops the player permanently: _failed ends its loop and Set
                // wakes it if it is paused.
                window.Closed += (_, _) => { _failed = true; _run.Set(); };
            }
            Update();
        };
        Unloaded += (_, _) => Update();
        IsVisibleChanged += (_, _) => Update();
        DataContextChanged += (_, e) =>
        {
            // Moves the ClientRunning listener from the old model to the new one, so only the
            // current data context drives Update.
            if (e.OldValue is INotifyPropertyChanged old) old.PropertyChanged -= ModelChanged;
            if (e.NewValue is INotifyPropertyChanged @new) @new.PropertyChanged += ModelChanged;
            Update();
        };
    }

    private void StillChanged(string? path)
    {
        // A relative path is combined with the application folder; a missing file leaves the still
        // image empty.
        var full = path is null ? null : Path.Combine(AppContext.BaseDirectory, path);
        _still.Source = full is not null && File.Exists(full) ? new BitmapImage(new Uri(full)) : null;
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Update reads and writes UI state, so it is posted to the dispatcher rather than run on
        // the thread that raised the event.
        if (e.PropertyName == "ClientRunning") Dispatcher.BeginInvoke(Update);
    }

    private void Update()
    {
        if (_failed || Animation is null) return;
        // Read by reflection: a data context without the property, or with a value other than
        // true, counts as not running.
        var running = DataContext?.GetType().GetProperty("ClientRunning")?.GetValue(DataContext) is true;
        var playing = !running
            && IsLoaded && IsVisible && _window is { IsVisible: true, WindowState: not WindowState.Minimized };
        // Only a change between playing and not playing does anything.
        if (playing == Playing) return;
        Playing = playing;
        // Pausing cancels a pending start and resets _run; the thread stops before its next frame.
        if (!playing) { _start.Stop(); _run.Reset(); return; }
        // A thread already exists, so resuming only releases it.
        if (_player is not null) { _run.Set(); return; }
        _start.Stop();
        _start.Start();
    }

    private void StartPlayer()
    {
        var file = Path.Combine(AppContext.BaseDirectory, Animation!);
        // A missing animation file disables the control permanently, leaving only the still.
        if (!File.Exists(file)) { _failed = true; return; }
        _run.Set();
        _player = new Thread(() => Play(file)) { IsBackground = true, Name = "GARVIRA living picture", Priority = ThreadPriority.BelowNormal };
        _player.Start();
    }

    private void Play(string file)
    {
        try
        {
            // The using scope covers the whole play loop, so the stream stays open while frames
            // are read from the decoder.
            using var stream = new MemoryStream(File.ReadAllBytes(file), writable: false);
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
            var frames = decoder.Frames;
            // The canvas takes the GIF logical screen size, or the first frame's size when the
            // metadata has none.
            var width = Convert.ToInt32(decoder.Metadata?.GetQuery("/logscrdesc/Width") ?? frames[0].PixelWidth);
            var height = Convert.ToInt32(decoder.Metadata?.GetQuery("/logscrdesc/Height") ?? frames[0].PixelHeight);
            // The canvas survives between frames, so each frame paints over the previous picture
            // and its transparent pixels keep what was there.
            var canvas = new uint[width * height];
            var delays = frames.Select(Delay).ToArray();
            // Loop length in seconds; for example, 10 frames of 100 ms give 1.0.
            var loop = delays.Sum() / 1000.0;
            // Invoke blocks until the bitmap exists, so _bitmap is set before the first
            // WritePixels.
            Dispatcher.Invoke(() =>
            {
                _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                _frame.Source = _bitmap;
                LoopSeconds = loop;
            });

            var framePixels = Array.Empty<uint>();
            var clock = Stopwatch.StartNew();
            // Clock time in milliseconds at which the current frame is due.
            double due = 0;
            var index = 0;
            while (!_failed)
            {
                // While paused, the thread blocks. On resume, due restarts from now, so the paused
                // time is not caught up with a burst of frames.
                if (!_run.IsSet)
                {
                    _run.Wait();
                    if (_failed) break;
                    due = clock.ElapsedMilliseconds;
                }
                var source = frames[index];
                Composite(source, canvas, width, height, ref framePixels);
                // Sleeps until the frame is due. More than 500 ms behind, it resynchronises
                // instead of rushing: due 1000 with the clock at 1700 gives wait -700, so due
                // becomes 1700 and then 1700 plus the frame delay.
                var wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                else if (wait < -500) due = clock.ElapsedMilliseconds;
                due += delays[index];
                var shown = index;
                Dispatcher.Invoke(() =>
                {
                    // 32-bit pixels give a stride of width * 4. Invoke is synchronous, so the
                    // canvas is not changed while it is copied.
                    _bitmap!.WritePixels(new Int32Rect(0, 0, width, height), canvas, width * 4, 0);
                    // The first frame shown starts a 700 ms fade of the frame layer over the
                    // still.
                    if (FramesShown++ == 0) _frame.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(700)));
                    CurrentFrame = shown;
                }, DispatcherPriority.Render);
                index = (index + 1) % frames.Count;
            }
        }
        catch (Exception problem) when (problem is IOException or NotSupportedException or FileFormatException
            or InvalidOperationException or ArgumentException or COMException or TaskCanceledException)
        {
            // Any of these errors stops the animation for good. The still stays, and the frame
            // layer keeps whatever it last showed.
            _failed = true;
        }
    }

    /// <summary>
    /// Draws one GIF frame at its offset over the canvas of the logical screen; AvatarAnimation
    /// composites its frames the same way.
    /// </summary>
    internal static void Composite(BitmapFrame source, uint[] canvas, int width, int height, ref uint[] framePixels)
    {
        // Frame offset on the logical screen from the image descriptor, 0 when absent.
        var left = Convert.ToInt32(source.Metadata is BitmapMetadata leftMetadata ? leftMetadata.GetQuery("/imgdesc/Left") ?? 0 : 0);
        var top = Convert.ToInt32(source.Metadata is BitmapMetadata topMetadata ? topMetadata.GetQuery("/imgdesc/Top") ?? 0 : 0);
        // Converted to Bgra32 so each pixel is one uint with alpha in the top byte.
        var rgba = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var frameWidth = rgba.PixelWidth;
        var frameHeight = rgba.PixelHeight;
        // The frame buffer only grows and is reused across frames.
        if (framePixels.Length < frameWidth * frameHeight) framePixels = new uint[frameWidth * frameHeight];
        rgba.CopyPixels(framePixels, frameWidth * 4, 0);
        // Rows stop at the canvas bottom, and columns are clipped at the right edge: width 100,
        // left 90 and a 20-pixel frame copy 10 pixels per row.
        for (var y = 0; y < frameHeight && top + y < height; y++)
        {
            var from = framePixels.AsSpan(y * frameWidth, Math.Min(frameWidth, width - left));
            var to = canvas.AsSpan((top + y) * width + left, from.Length);
            // Only pixels with non-zero alpha overwrite the canvas; fully transparent ones keep
            // the picture beneath.
            for (var x = 0; x < from.Length; x++) if (from[x] >> 24 != 0) to[x] = from[x];
        }
    }

    /// <summary>
    /// The GIF delay is in hundredths of a second: a missing value counts as 5, and the result in
    /// milliseconds is at least 20, so 0 gives 20 ms and 7 gives 70 ms.
    /// </summary>
    internal static int Delay(BitmapFrame frame)
        => Math.Max(20, (frame.Metadata is BitmapMetadata metadata && metadata.GetQuery("/grctlext/Delay") is ushort delay ? delay : (ushort)5) * 10);
}
