/*
 * Drives the opacity fades and the small slide and scale entrances of launcher surfaces through
 * attached properties. Each element has a State in a weak table that holds the completion source
 * of its running fade and a callback that unhooks its Unloaded handler. Snap cancels whatever runs
 * and resolves the old task with false, and FadeAsync snaps to the current opacity before it
 * animates from there. Setting IsShown runs VisibilityChanged, which enables, reveals, fades and
 * then collapses or focuses the element, while changing ContentKey replays the entrance on an
 * element that is loaded and visible.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media.Effects;

namespace Garvira.Launcher.Controls
{
    /// <summary>
    /// Interruptible cubic transitions for programmatic panel and step changes. Every
    /// new target hands off from the current on-screen value, so rapidly switching
    /// panels never leaves a frozen or stale surface. Reduced motion and absent
    /// animations remain completely synchronous.
    /// </summary>
    public static class LauncherMotion
    {
        /// <summary>
        /// Keys are held weakly, so an entry here does not keep a discarded element alive.
        /// </summary>
        private static readonly ConditionalWeakTable<UIElement, State> States = new();

        /// <summary>
        /// Each change of this value runs VisibilityChanged.
        /// </summary>
        public static readonly DependencyProperty IsShownProperty = DependencyProperty.RegisterAttached(
            "IsShown", typeof(bool), typeof(LauncherMotion), new PropertyMetadata(false, VisibilityChanged));

        /// <summary>
        /// A modal element stays hit-testable while hidden, gets a transparent background if it has
        /// none, darkens the pointer glow on show and takes focus after fading in.
        /// </summary>
        public static readonly DependencyProperty IsModalProperty = DependencyProperty.RegisterAttached(
            "IsModal", typeof(bool), typeof(LauncherMotion), new PropertyMetadata(false));

        /// <summary>
        /// Zero means the defaults of 220 ms to show and 160 ms to hide, and only then does showing
        /// also play the Settle scale pulse.
        /// </summary>
        public static readonly DependencyProperty FadeMillisecondsProperty = DependencyProperty.RegisterAttached(
            "FadeMilliseconds", typeof(int), typeof(LauncherMotion), new PropertyMetadata(0));

        /// <summary>
        /// Any change to this key replays EnterAsync on the element.
        /// </summary>
        public static readonly DependencyProperty ContentKeyProperty = DependencyProperty.RegisterAttached(
            "ContentKey", typeof(object), typeof(LauncherMotion), new PropertyMetadata(null, ContentChanged));

        public static int GetFadeMilliseconds(DependencyObject element) => (int)element.GetValue(FadeMillisecondsProperty);
        public static void SetFadeMilliseconds(DependencyObject element, int value) => element.SetValue(FadeMillisecondsProperty, value);
        public static bool GetIsShown(DependencyObject element) => (bool)element.GetValue(IsShownProperty);
        public static void SetIsShown(DependencyObject element, bool value) => element.SetValue(IsShownProperty, value);
        public static bool GetIsModal(DependencyObject element) => (bool)element.GetValue(IsModalProperty);
        public static void SetIsModal(DependencyObject element, bool value) => element.SetValue(IsModalProperty, value);
        public static object GetContentKey(DependencyObject element) => element.GetValue(ContentKeyProperty);
        public static void SetContentKey(DependencyObject element, object value) => element.SetValue(ContentKeyProperty, value);

        /// <summary>
        /// Gives a completed task when no fade is running; otherwise the fade's task yields true
        /// when it finishes and false when it is superseded or snapped.
        /// </summary>
        public static Task Pending(UIElement element)
        {
            return States.TryGetValue(element, out State? state) && state.Active is { } active ? active.Task : Task.CompletedTask;
        }

        /// <summary>
        /// Active is cleared before the old task is resolved, so code that continues from that task
        /// sees no fade in progress.
        /// </summary>
        public static void Snap(UIElement element, double opacity)
        {
            State state = States.GetOrCreateValue(element);
            TaskCompletionSource<bool>? old = state.Active;
            state.Active = null;
            state.Detach?.Invoke();
            state.Detach = null;
            // Removing the animation first is required, because an animated value would override
            // the value set next.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.SetCurrentValue(UIElement.OpacityProperty, opacity);
            old?.TrySetResult(false);
        }

        /// <summary>
        /// The start value is read before Snap: during an animation Opacity returns the animated
        /// value, so a fade to 1 interrupted at 0.4 and then sent to 0 runs from 0.4 to 0 with no
        /// jump.
        /// </summary>
        public static Task<bool> FadeAsync(UIElement element, double opacity, int milliseconds, bool animate = true)
        {
            double start = element.Opacity;
            Snap(element, start);
            // Without animation the target is applied at once and a completed true task is
            // returned, so callers never wait.
            if (!animate || !SystemParameters.ClientAreaAnimation || element is not FrameworkElement { IsLoaded: true })
            {
                Snap(element, opacity);
                return Task.FromResult(true);
            }

            State state = States.GetOrCreateValue(element);
            // Continuations run asynchronously, so awaiting code never runs inside the Completed
            // handler or inside Snap.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            state.Active = completion;
            var animation = new DoubleAnimation(start, opacity, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            };
            if (element is FrameworkElement framework)
            {
                // If the element unloads while this fade is still current, it jumps to the target
                // opacity and the task resolves with false.
                RoutedEventHandler unloaded = (_, _) =>
                {
                    if (ReferenceEquals(state.Active, completion))
                        Snap(element, opacity);
                };
                framework.Unloaded += unloaded;
                state.Detach = () => framework.Unloaded -= unloaded;
            }
            // A superseded animation can still raise Completed; the reference check makes such a
            // late event do nothing.
            animation.Completed += (_, _) =>
            {
                if (!ReferenceEquals(state.Active, completion))
                    return;
                state.Active = null;
                state.Detach?.Invoke();
                state.Detach = null;
                // FillBehavior.Stop drops the animation, so the final value is set locally to keep
                // it without locking the property.
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.SetCurrentValue(UIElement.OpacityProperty, opacity);
                completion.TrySetResult(true);
            };
            // SnapshotAndReplace makes the new animation start from the value currently on screen.
            element.BeginAnimation(UIElement.OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
            return completion.Task;
        }

        /// <summary>
        /// Opacity snaps to 0, the element slides up 14 px over 320 ms and fades in over 260 ms;
        /// the returned task follows only the fade, not the slide.
        /// </summary>
        public static Task<bool> EnterAsync(UIElement element)
        {
            Snap(element, 0);
            if (SystemParameters.ClientAreaAnimation && element.RenderTransform is not TranslateTransform)
                element.RenderTransform = new TranslateTransform();
            if (element.RenderTransform is TranslateTransform transform && SystemParameters.ClientAreaAnimation)
            {
                transform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(320))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
            }
            return FadeAsync(element, 1, 260);
        }

        /// <summary>
        /// Plays a scale from 1.025 to 1 around the centre, replacing any transform that is not a
        /// ScaleTransform.
        /// </summary>
        private static void Settle(UIElement element)
        {
            if (!SystemParameters.ClientAreaAnimation)
                return;
            if (element.RenderTransform is not ScaleTransform)
            {
                element.RenderTransformOrigin = new Point(.5, .5);
                element.RenderTransform = new ScaleTransform();
            }
            var animation = new DoubleAnimation(1.025, 1, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            ((ScaleTransform)element.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            ((ScaleTransform)element.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }

        /// <summary>
        /// Runs as async void from the property callback; toggling IsShown again during the fade
        /// makes the stale call stop after its await.
        /// </summary>
        private static async void VisibilityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is not UIElement element)
                return;
            bool shown = (bool)args.NewValue;
            // Input is turned off at once, so a panel that is fading out takes no clicks or keys.
            element.IsEnabled = shown;
            element.IsHitTestVisible = shown || GetIsModal(element);
            // A transparent background makes empty areas hit-testable, so a modal panel catches
            // clicks in its blank space.
            if (GetIsModal(element) && element is Panel panel && panel.Background is null)
                panel.Background = System.Windows.Media.Brushes.Transparent;
            if (shown)
            {
                if (GetIsModal(element))
                    PointerGlow.DarkenAll();
                // A collapsed element starts its fade-in from 0 rather than from an old opacity.
                if (element.Visibility != Visibility.Visible)
                    Snap(element, 0);
                element.Visibility = Visibility.Visible;
                if (GetFadeMilliseconds(element) == 0)
                    Settle(element);
            }
            int duration = GetFadeMilliseconds(element);
            // False from a superseded fade, or an IsShown that changed meanwhile, leaves
            // collapsing and focusing to the newer transition.
            if (!await FadeAsync(element, shown ? 1 : 0,
                duration > 0 ? duration : shown ? 220 : 160) || GetIsShown(element) != shown)
            {
                return;
            }
            if (!shown)
                element.Visibility = Visibility.Collapsed;
            else if (GetIsModal(element) && element is FrameworkElement framework && element.IsVisible &&
                     !element.IsKeyboardFocusWithin)
            {
                // Focus moves to the first focusable child only when focus is not already inside
                // the panel.
                framework.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }

        /// <summary>
        /// Key changes on an element that is not loaded or not visible play no entrance.
        /// </summary>
        private static void ContentChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is FrameworkElement element && element.IsLoaded && element.IsVisible)
                _ = EnterAsync(element);
        }

        private sealed class State
        {
            public TaskCompletionSource<bool>? Active;
            public Action? Detach;
        }
    }
}
