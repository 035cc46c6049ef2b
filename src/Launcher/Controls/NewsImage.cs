/*
 * Shows a remotely loaded picture, filling a clipped grey frame, with a frozen 1×1 grey
 * placeholder until it arrives. A SourceUri change or Loaded starts a refresh that bumps a
 * generation counter and cancels the previous load. A result is therefore applied only if no later
 * refresh or unload happened. Unloaded bumps the counter and cancels without starting a new load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvira.Launcher.Services;

namespace Garvira.Launcher.Controls;

/// <summary>
/// A remote news picture, filling its frame; a flat grey placeholder stands in
/// until the picture has arrived.
/// </summary>
public sealed class NewsImage : Border
{
    public static readonly DependencyProperty SourceUriProperty = DependencyProperty.Register(nameof(SourceUri), typeof(string),
        typeof(NewsImage), new FrameworkPropertyMetadata(null, (owner, args) => { _ = ((NewsImage)owner).RefreshAsync(); }));

    private readonly Image _image = new() { Stretch = Stretch.UniformToFill, Source = Placeholder };
    private CancellationTokenSource? _loading;
    /// <summary>
    /// Incremented on every refresh and on unload; a finished load is shown only if its captured
    /// value is still current.
    /// </summary>
    private int _generation;

    public string? SourceUri { get => (string?)GetValue(SourceUriProperty); set => SetValue(SourceUriProperty, value); }

    /// <summary>
    /// Can be replaced, for example by a stub loader.
    /// </summary>
    internal Func<string, CancellationToken, Task<BitmapSource>> Loader { get; set; } = LauncherNewsImage.LoadAsync;

    internal static BitmapSource Placeholder { get; } = CreatePlaceholder();

    public NewsImage()
    {
        Background = new SolidColorBrush(Color.FromRgb(59, 59, 59));
        Child = _image;
        ClipToBounds = true;
        IsHitTestVisible = false;

        Loaded += (_, _) => _ = RefreshAsync();
        Unloaded += (_, _) =>
        {
            _generation++;
            _loading?.Cancel();
            _loading?.Dispose();
            _loading = null;
        };
    }

    private static BitmapSource CreatePlaceholder()
    {
        // One opaque pixel of the same grey as the background, frozen so every instance can share
        // it.
        var placeholder = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 59, 59, 59, 255 }, 4);
        placeholder.Freeze();
        return placeholder;
    }

    internal async Task RefreshAsync()
    {
        var generation = ++_generation;
        _loading?.Cancel();
        _loading?.Dispose();
        _loading = null;
        // The placeholder replaces the old picture at once, so a stale image does not stay up
        // while the new one loads.
        _image.Source = Placeholder;
        // Not loaded or no source: the placeholder stays, and the Loaded handler refreshes again
        // later.
        if (!IsLoaded || SourceUri is null) return;

        var cancellation = new CancellationTokenSource();
        _loading = cancellation;
        try
        {
            var picture = await Loader(SourceUri, cancellation.Token);
            // Dropped if a newer refresh or an unload came meanwhile, or if this load was
            // cancelled; a null result shows the placeholder.
            if (generation == _generation && IsLoaded && !cancellation.IsCancellationRequested)
                _image.Source = picture ?? Placeholder;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }
}
