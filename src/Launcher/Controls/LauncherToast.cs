/*
 * Shows a borderless, topmost notification window that does not take activation, at the bottom
 * right of the work area, with a logo, title, detail text and a close button. The static _current
 * keeps at most one live toast: Show fades out the previous one before opening the next. A 6.5
 * second timer, paused while the pointer is over the toast, triggers Leave, which fades the window
 * out and closes it, and a click on the body runs the open callback before leaving. While Muted is
 * set, Show only records the text and opens no window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Garvira.Launcher.Controls
{
    /// <summary>
    /// A system tray-style notification in the C28 visual language: brushed anthracite
    /// plate, gold hairline, serif title. One transient notification is shown at a
    /// time; a newer event replaces the previous one.
    /// </summary>
    public sealed class LauncherToast : Window
    {
        /// <summary>
        /// Leave clears this only when the leaving toast is still the current one, so an older
        /// toast fading out never drops a newer one.
        /// </summary>
        private static LauncherToast? _current;
        private readonly DispatcherTimer _life = new() { Interval = TimeSpan.FromSeconds(6.5) };
        private bool _leaving;

        /// <summary>
        /// Each entry has the form "title | detail"; access is locked.
        /// </summary>
        internal static readonly List<string> Shown = new();
        internal static bool Muted;

        public static void Show(string title, string detail, Action? open)
        {
            if (Muted)
            {
                lock (Shown) Shown.Add($"{title} | {detail}");
                return;
            }
            // The old toast starts its fade and clears _current before the new toast replaces it.
            _current?.Leave();
            _current = new LauncherToast(title, detail, open);
            _current.Show();
        }

        /// <summary>
        /// Builds the toast without showing it, then detaches its content from the window so the
        /// returned tree can be placed in another parent.
        /// </summary>
        internal static FrameworkElement Preview(string title, string detail)
        {
            var toast = new LauncherToast(title, detail, null);
            var content = (FrameworkElement)toast.Content;
            toast.Content = null;
            toast.Close();
            return content;
        }

        private LauncherToast(string title, string detail, Action? open)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Together with Focusable being false, showing the toast does not pull focus from the
            // window the user is working in.
            ShowActivated = false;
            Topmost = true;
            Focusable = false;
            // Window size follows content: the 480 by 120 board plus the 14 px margin on each side
            // gives 508 by 148.
            SizeToContent = SizeToContent.WidthAndHeight;
            Title = "GARVIRA";

            var mark = new Image
            {
                Width = 54, Height = 54, Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Source = LoadBitmap("garvira-logo-silver-v1.png")
            };
            RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // FindResource throws when the named resource is missing, so building a toast needs
            // that application resource.
            text.Children.Add(new TextBlock
            {
                Text = title, FontFamily = new FontFamily("Georgia"), FontSize = 21,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)Application.Current.FindResource("C28GoldText")
            });
            // The detail text wraps but its height is capped at 40, and longer text is trimmed
            // with an ellipsis.
            text.Children.Add(new TextBlock
            {
                Text = detail, FontFamily = new FontFamily("Segoe UI"), FontSize = 14,
                Margin = new Thickness(1, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
                MaxHeight = 40, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(216, 211, 196))
            });
            var dismiss = new Button
            {
                Width = 28, Height = 28, Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                Style = (Style)Application.Current.FindResource("C28IconButton"),
                Focusable = false, ToolTip = "Закрыть"
            };
            // When this file is absent the button stays empty but still closes the toast.
            var close = LoadBitmap("launcher-ui-v2", "hdr_close.png");
            if (close != null)
                dismiss.Content = new Image { Source = close, Width = 16, Height = 16, Opacity = .85 };
            // The Click is marked handled so it stops bubbling from the button.
            dismiss.Click += (_, e) => { e.Handled = true; Leave(); };

            // Dismiss and mark are added before the text, so with LastChildFill the text takes the
            // width that is left.
            var row = new DockPanel { Margin = new Thickness(26, 20, 18, 18), LastChildFill = true };
            DockPanel.SetDock(dismiss, Dock.Right);
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(dismiss);
            row.Children.Add(mark);
            row.Children.Add(text);

            var board = new Grid { Width = 480, Height = 120 };
            // Without the plate image a dark, nearly opaque border serves as the background.
            var plate = LoadBitmap("launcher-ui-v2", "toast_plate.png");
            if (plate != null)
                board.Children.Add(new Image { Source = plate, Stretch = Stretch.Fill });
            else
                board.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(242, 16, 19, 22)) });
            board.Children.Add(row);
            var content = new Border
            {
                Child = board, Margin = new Thickness(14), Background = Brushes.Transparent,
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = .6, Color = Colors.Black }
            };
            // A click anywhere on the toast runs the optional open action and then dismisses the
            // toast.
            content.MouseLeftButtonUp += (_, _) => { open?.Invoke(); Leave(); };
            Content = content;

            // The window starts invisible and is faded in only once Loaded has placed it.
            Opacity = 0;
            Loaded += (_, _) =>
            {
                // Anchored above the notification area: bottom-right of the work area.
                var work = SystemParameters.WorkArea;
                // Uses the measured size, so with a 508 px wide toast on a work area ending at
                // x=1920 the left edge lands at 1412.
                Left = work.Right - ActualWidth;
                Top = work.Bottom - ActualHeight;
                // Slides in from the right edge and fades up together.
                var offset = new TranslateTransform(40, 0);
                content.RenderTransform = offset;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                offset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
                // This fade holds its final value, and the fade-out in Leave replaces it on the
                // same property.
                BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(260)));
                _life.Start();
            };
            // Hovering stops the timer, and leaving restarts it with the full interval unless the
            // toast is already leaving.
            MouseEnter += (_, _) => _life.Stop();
            MouseLeave += (_, _) => { if (!_leaving) _life.Start(); };
            _life.Tick += (_, _) => Leave();
        }

        /// <summary>
        /// Repeat calls from the timer, the button or a click do nothing once the first has started
        /// the fade.
        /// </summary>
        private void Leave()
        {
            if (_leaving)
                return;
            _leaving = true;
            _life.Stop();
            if (ReferenceEquals(_current, this))
                _current = null;
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>Loads an image from the Assets folder beside the executable, or
        /// returns null when the file is missing.</summary>
        internal static BitmapImage? LoadBitmap(params string[] parts)
        {
            // The given parts are appended as path segments below the Assets folder.
            string path = Path.Combine(new[] { AppContext.BaseDirectory, "Assets" }.Concat(parts).ToArray());
            return File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
        }

    }
}
