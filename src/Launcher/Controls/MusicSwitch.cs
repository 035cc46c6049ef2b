using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Garvira.Launcher.Services;

namespace Garvira.Launcher.Controls;

/// <summary>
/// The speaker button and its volume flyout.
/// </summary>
public static class MusicSwitch
{
    public static void Wire(FrameworkElement controls, ButtonBase speaker, Popup popup, FrameworkElement plate, LauncherMusic music)
    {
        controls.DataContext = music;
        controls.Visibility = Visibility.Visible;

        // Centred under the speaker, 8 px (scaled) below it, less the plate's top margin.
        popup.CustomPopupPlacementCallback = (size, target, _) =>
        {
            // Converts speaker units into target pixels: a 40-wide speaker with a 60-pixel target
            // gives 1.5.
            var scale = speaker.ActualWidth > 0 ? target.Width / speaker.ActualWidth : 1d;
            // Falls back to the speaker's scale until the plate has been measured.
            var widthScale = plate.ActualWidth > 0 ? size.Width / (plate.ActualWidth + plate.Margin.Left + plate.Margin.Right) : scale;
            return
            [
                new CustomPopupPlacement(
                    new Point((target.Width - size.Width) / 2d, target.Height + 8d * scale - plate.Margin.Top * widthScale),
                    PopupPrimaryAxis.Horizontal),
            ];
        };

        // Leaving either the speaker or the flyout starts a one-second countdown; if the
        // pointer is back over either by then, the flyout stays open.
        var linger = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        speaker.Click += (_, _) =>
        {
            // Clicking at zero volume brings the volume back to 0.35 instead of toggling mute.
            if (music.Volume <= 0.001) music.Volume = 0.35;
            else music.Muted = !music.Muted;
        };
        MouseWheelEventHandler wheel = (_, e) =>
        {
            // Each wheel notch moves the volume by 0.05. Marking the event handled keeps the wheel
            // from also scrolling what lies beneath.
            music.Volume += e.Delta > 0 ? 0.05 : -0.05;
            e.Handled = true;
        };
        speaker.MouseWheel += wheel;
        plate.MouseWheel += wheel;

        // Entering the speaker opens the flyout at once and cancels any pending close.
        speaker.MouseEnter += (_, _) => { linger.Stop(); popup.IsOpen = true; };
        speaker.MouseLeave += (_, _) => linger.Start();

        plate.MouseEnter += (_, _) => linger.Stop();
        plate.MouseLeave += (_, _) => linger.Start();

        speaker.IsVisibleChanged += (_, _) => { if (!speaker.IsVisible) popup.IsOpen = false; };
        linger.Tick += (_, _) =>
        {
            linger.Stop();
            // Stays open while any element holds mouse capture, such as during a drag.
            if (!speaker.IsMouseOver && !plate.IsMouseOver && Mouse.Captured is null) popup.IsOpen = false;
        };
    }
}
