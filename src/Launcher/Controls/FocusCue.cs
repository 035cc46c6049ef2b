using System;
using System.Windows;
using System.Windows.Input;

namespace Garvira.Launcher.Controls;

/// <summary>
/// Marks the element that took keyboard focus through keyboard navigation,
/// so styles can draw a focus cue for it. Tab, Home, End and the arrow keys
/// count as keyboard navigation.
/// </summary>
public static class FocusCue
{
    /// <summary>True while the element holds focus that came from the keyboard.</summary>
    public static readonly DependencyProperty IsShownProperty =
        DependencyProperty.RegisterAttached("IsShown", typeof(bool), typeof(FocusCue),
            new PropertyMetadata(false));

    // The latest keystroke and when it happened. Long after that keystroke a
    // focus change is a stray, not navigation.
    private static Key _lastKey;
    /// <summary>
    /// Environment.TickCount64 milliseconds; GotFocus only counts keys under 500 ms old.
    /// </summary>
    private static long _lastKeyAt;

    static FocusCue()
    {
        // With handledEventsToo, keys that a control has already handled still get recorded.
        EventManager.RegisterClassHandler(typeof(UIElement),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler((_, e) => { _lastKey = e.Key; _lastKeyAt = Environment.TickCount64; }),
            handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(UIElement),
            Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(GotFocus), handledEventsToo: true);
        // Only the element that itself lost focus is cleared, not the ancestors the event routes
        // through.
        EventManager.RegisterClassHandler(typeof(UIElement),
            Keyboard.LostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((sender, e) =>
            { if (ReferenceEquals(sender, e.OldFocus)) SetIsShown((UIElement)sender, false); }),
            handledEventsToo: true);
        // A mouse press clears the cue on whatever element holds focus.
        EventManager.RegisterClassHandler(typeof(UIElement),
            Mouse.PreviewMouseDownEvent,
            new MouseButtonEventHandler((_, _) =>
            { if (Keyboard.FocusedElement is UIElement f) SetIsShown(f, false); }),
            handledEventsToo: true);
    }

    public static bool GetIsShown(DependencyObject element) => (bool)element.GetValue(IsShownProperty);
    public static void SetIsShown(DependencyObject element, bool value) => element.SetValue(IsShownProperty, value);

    // Only the element that actually receives focus, not the ancestors the
    // event passes through.
    private static void GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, e.NewFocus)) return;
        // All three must hold: keyboard is the latest device, the key is under 500 ms old, and it
        // is one of the listed keys. Tab pressed 300 ms earlier shows the cue; Enter does not.
        bool keyboard = InputManager.Current.MostRecentInputDevice is KeyboardDevice
            && Environment.TickCount64 - _lastKeyAt < 500
            && _lastKey is Key.Tab or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down;
        SetIsShown((UIElement)sender, keyboard);
    }
}
