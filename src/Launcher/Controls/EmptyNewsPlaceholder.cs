/*
 * Paints one image, loaded once and shared by every instance, stretched to fill the element's full
 * render size. If the image cannot be read or parsed, a transparent brush stands in, so rendering
 * goes on but shows nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvira.Launcher.Controls;

public sealed class EmptyNewsPlaceholder : FrameworkElement
{
    private static readonly Brush Artwork = CreateArtwork();

    public EmptyNewsPlaceholder()
    {
        // Decorative only: mouse clicks pass through it and it never takes keyboard focus.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
    }

    private static Brush CreateArtwork()
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://siteoforigin:,,,/Assets/garvira-news-empty-v3.png");
            // OnLoad decodes the whole image at EndInit, so read and format errors are thrown
            // inside the try.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();

            var brush = new ImageBrush(image)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center,
            };
            brush.Freeze();
            return brush;
        }
        catch (Exception ex)
        when (ex is IOException or NotSupportedException or UriFormatException)
        {
            return Brushes.Transparent;
        }
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);

        // A collapsed or sliver-sized element, under 2 units in either direction, draws nothing.
        if (ActualWidth < 2 || ActualHeight < 2) return;

        drawing.DrawRectangle(Artwork, null, new Rect(RenderSize));
    }
}
