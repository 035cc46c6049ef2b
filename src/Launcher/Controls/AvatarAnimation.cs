using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Garvira.Launcher.Controls;

/// <summary>
/// Turns an animated GIF avatar into a looping animation of ImageBrush.ImageSource. Frames are
/// composited as LivingPicture does, cropped to the round avatar's square and scaled to at most
/// 128 px like the still avatar. Everything is frozen, so the animation can be built off the UI
/// thread and played on it.
/// </summary>
public static class AvatarAnimation
{
    private const int MaxSide = 128;

    /// <summary>
    /// X and Y are the crop's left and top edges as fractions of the image width and height; side
    /// is a fraction of the shorter image side. Returns null for a GIF that cannot be decoded.
    /// </summary>
    public static ObjectAnimationUsingKeyFrames? Decode(byte[] gif, double x, double y, double side)
    {
        try
        {
            using var stream = new MemoryStream(gif, writable: false);
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frames = decoder.Frames;
            if (frames.Count == 0) return null;
            var width = Convert.ToInt32(decoder.Metadata?.GetQuery("/logscrdesc/Width") ?? frames[0].PixelWidth);
            var height = Convert.ToInt32(decoder.Metadata?.GetQuery("/logscrdesc/Height") ?? frames[0].PixelHeight);
            var shorter = Math.Min(width, height);
            var cropSide = Math.Clamp((int)Math.Round(side * shorter), 1, shorter);
            var cropLeft = Math.Clamp((int)Math.Round(x * width), 0, width - cropSide);
            var cropTop = Math.Clamp((int)Math.Round(y * height), 0, height - cropSide);
            var scale = Math.Min(1.0, (double)MaxSide / cropSide);
            var canvas = new uint[width * height];
            var square = new uint[cropSide * cropSide];
            var framePixels = Array.Empty<uint>();
            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            var at = TimeSpan.Zero;
            foreach (var source in frames)
            {
                LivingPicture.Composite(source, canvas, width, height, ref framePixels);
                for (var line = 0; line < cropSide; line++)
                    canvas.AsSpan((cropTop + line) * width + cropLeft, cropSide).CopyTo(square.AsSpan(line * cropSide));
                BitmapSource frame = BitmapSource.Create(cropSide, cropSide, 96, 96, PixelFormats.Bgra32, null, square, cropSide * 4);
                if (scale < 1) frame = new WriteableBitmap(new TransformedBitmap(frame, new ScaleTransform(scale, scale)));
                frame.Freeze();
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(at)));
                at += TimeSpan.FromMilliseconds(LivingPicture.Delay(source));
            }
            animation.Duration = at;
            animation.Freeze();
            return animation;
        }
        catch (Exception problem) when (problem is IOException or NotSupportedException or InvalidOperationException
            or ArgumentException or COMException or OverflowException or InvalidCastException)
        {
            return null;
        }
    }
}
