/*
 * Keeps the IsLit attached property of buttons in step with the real pointer position. Mouse move
 * and enter light a button only if a hit test at the cursor's screen position lands on it. Mouse
 * leave and mouse-initiated clicks darken it. Lit buttons are tracked through weak references in a
 * per-thread list. A per-thread 500 ms timer, started whenever a button lights, rechecks the list,
 * darkens buttons the pointer has left, and stops once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Garvira.Launcher.Controls;

/// <summary>
/// Lights a button while the pointer rests on it and darkens it when the pointer
/// leaves, when its window is no longer active, or after a mouse click.
/// </summary>
public static class PointerGlow
{
    public static readonly DependencyProperty IsLitProperty =
        DependencyProperty.RegisterAttached("IsLit", typeof(bool), typeof(PointerGlow),
            new PropertyMetadata(false, (sender, args) =>
            {
                // Only a change to true registers the button and plays HoverMotion. A button
                // darkened by leave or click stays in the list until the next tick drops it.
                if (args.NewValue is not true) return;
                Lit.Add(new WeakReference<ButtonBase>((ButtonBase)sender));
                Watch.Start();
                HoverMotion.Play((ButtonBase)sender);
            }));

    /// <summary>
    /// Each UI thread gets its own list and timer, since a DispatcherTimer runs on the dispatcher
    /// of the thread that creates it.
    /// </summary>
    [ThreadStatic]
    private static List<WeakReference<ButtonBase>>? lit;

    [ThreadStatic]
    private static DispatcherTimer? watch;

    /// <summary>
    /// Created lazily per thread, because a field initializer on a ThreadStatic field would run on
    /// only one thread.
    /// </summary>
    private static List<WeakReference<ButtonBase>> Lit => lit ??= [];

    private static DispatcherTimer Watch => watch ??= CreateWatch();

    static PointerGlow()
    {
        // The final true makes these handlers run even for events a button has already marked
        // handled.
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.MouseMoveEvent,
            new MouseEventHandler((sender, _) => Light((ButtonBase)sender)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.MouseEnterEvent,
            new MouseEventHandler((sender, _) => Light((ButtonBase)sender)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), UIElement.MouseLeaveEvent,
            new MouseEventHandler((sender, _) => SetIsLit((ButtonBase)sender, false)), true);
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Keyboard clicks leave the glow alone; only a mouse click darkens the button.
                if (InputManager.Current.MostRecentInputDevice is MouseDevice)
                    SetIsLit((ButtonBase)sender, false);
            }), true);
    }

    // The leave event cannot be trusted to arrive: losing mouse capture, a window that
    // deactivates, or the button going away each end the hover without one. So every
    // half second the lit buttons are checked, and those the pointer has left go dark.
    private static DispatcherTimer CreateWatch()
    {
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };

        timer.Tick += (_, _) =>
        {
            // Iterates over a copy because entries are removed inside the loop.
            foreach (var reference in Lit.ToArray())
            {
                // Collected buttons and those already darkened elsewhere are dropped.
                if (!reference.TryGetTarget(out var button) || !GetIsLit(button))
                {
                    Lit.Remove(reference);
                    continue;
                }

                if (CursorOver(button)) continue;

                SetIsLit(button, false);
                Lit.Remove(reference);
            }

            if (Lit.Count == 0) timer.Stop();
        };
        return timer;
    }

    private static bool CursorOver(ButtonBase button)
    {
        // An invisible or detached button, an inactive window or an unreadable cursor position all
        // count as not over.
        if (!button.IsVisible
            || PresentationSource.FromVisual(button) is not { RootVisual: UIElement root }
            || (Window.GetWindow(button) is { } window && !window.IsActive)
            || !GetCursorPos(out var point))
            return false;

        try
        {
            // Hit elements that are content elements, such as text runs, are walked up to their
            // parents so the ancestor test reaches a visual.
            DependencyObject? hit = root.InputHitTest(root.PointFromScreen(new Point(point.X, point.Y))) as DependencyObject;
            while (hit is FrameworkContentElement content) hit = content.Parent;
            // Over means the hit element is the button itself or inside it.
            return hit is not null && (ReferenceEquals(hit, button) || button.IsAncestorOf(hit));
        }
        catch (Exception problem) when (problem is System.InvalidOperationException or ArgumentException)
        {
            // PointFromScreen throws when the visual has no presentation source, which counts as
            // not over.
            return false;
        }
    }

    public static bool GetIsLit(DependencyObject element) => (bool)element.GetValue(IsLitProperty);

    public static void SetIsLit(DependencyObject element, bool value) => element.SetValue(IsLitProperty, value);

    private static void Light(ButtonBase button)
    {
        // Lighting needs both WPF's IsMouseOver and a real hit test, so stale mouse state cannot
        // light a button.
        if (GetIsLit(button) || !button.IsMouseOver || !CursorOver(button)) return;
        SetIsLit(button, true);
    }

    /// <summary>
    /// Darkens every button lit on this thread.
    /// </summary>
    public static void DarkenAll()
    {
        // Iterates over a copy because SetIsLit plays no part in the list, which is cleared
        // afterwards.
        foreach (var reference in Lit.ToArray())
        {
            if (reference.TryGetTarget(out var button)) SetIsLit(button, false);
        }
        Lit.Clear();
    }

    /// <summary>
    /// Same layout as the Win32 POINT structure: two 32-bit integers.
    /// </summary>
    private struct NativePoint { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);
}
