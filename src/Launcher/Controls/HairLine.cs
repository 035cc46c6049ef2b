using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Garvira.Launcher.Controls;

/// <summary>
/// A rule of <see cref="Thickness"/> framework units, drawn as a whole number
/// of device pixels with its top edge on a whole device pixel, in one flat
/// colour.
///
/// Sized in framework units, so it holds its weight at every DPI; it reads
/// the monitor's actual factor from the composition target.
/// </summary>
public sealed class HairLine : FrameworkElement
{
    /// <summary>
    /// Null draws nothing, not even the unaligned fallback.
    /// </summary>
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
        nameof(Fill), typeof(Brush), typeof(HairLine),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default of 2.2 units gives 2 device pixels at scale 1.0, 3 at 1.25 (2.75 rounds up) and
    /// 3 at 1.5 (3.3).
    /// </summary>
    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(HairLine),
        new FrameworkPropertyMetadata(2.2, FrameworkPropertyMetadataOptions.AffectsRender));

    // Layout passes trigger a redraw check; once the element has been loaded
    // or shown, check again after the window has settled.
    private readonly DispatcherTimer _settled =
        new() { Interval = TimeSpan.FromMilliseconds(450) };

    /// <summary>
    /// Both start at 0 and a valid scale is always above 0, so the first check after a placement
    /// exists always invalidates.
    /// </summary>
    private double _drawnScale, _drawnTop;

    public HairLine()
    {
        IsHitTestVisible = false;
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        // LayoutUpdated fires for layout anywhere in the tree; Redraw only invalidates when scale
        // or top moved.
        LayoutUpdated += (_, _) => Redraw();
        // Stopping inside Tick turns each start into a single delayed check.
        _settled.Tick += (_, _) => { _settled.Stop(); Redraw(); };
        IsVisibleChanged += (_, _) => _settled.Start();
        Loaded += (_, _) => _settled.Start();
        Unloaded += (_, _) => _settled.Stop();
    }

    private void Redraw()
    {
        if (Placement() is (double scale, double top)
            && (scale != _drawnScale || top != _drawnTop)) InvalidateVisual();
    }

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    // Device scale and the device y its top edge maps to.
    private (double Scale, double Top)? Placement()
    {
        // Null when the element is not in a presentation source or not under its root visual.
        var src = PresentationSource.FromVisual(this);
        var target = src?.CompositionTarget;
        if (target is null || src!.RootVisual is not Visual root
            || !root.IsAncestorOf(this)) return null;

        // Through the root, then to device pixels, so every transform on the
        // way is included.
        var toRoot = TransformToAncestor(root);
        double top = target.TransformToDevice.Transform(toRoot.Transform(new Point(0, 0))).Y;
        // One vertical unit measured in device pixels, so DPI and any scale on the way are
        // included; at 150% it is 1.5. A flip or collapse gives 0 or less, and then there is no
        // placement.
        double scale = target.TransformToDevice.Transform(toRoot.Transform(new Point(0, 1))).Y - top;
        return scale > 0 ? (scale, top) : null;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        if (Fill is null) return;
        if (Placement() is not var (scale, top))
        {
            // Without a placement the rule is drawn at plain Thickness with no alignment.
            drawing.DrawRectangle(Fill, null, new Rect(0, 0, ActualWidth, Thickness));
            return;
        }
        _drawnScale = scale;
        _drawnTop = top;

        // Height rounded to whole device pixels (at least one), top shifted
        // onto the nearest whole device pixel.
        double h = Math.Max(1, Math.Round(Thickness * scale));
        // At scale 1.5 and top 100.6, h is 3 and dy is (101 - 100.6) / 1.5, about 0.27 units, so
        // the rule covers device rows 101 to 103 and is 2 units tall.
        double dy = (Math.Round(top) - top) / scale;
        drawing.DrawRectangle(Fill, null, new Rect(0, dy, ActualWidth, h / scale));
    }
}

/// <summary>
/// A warm glow: an attached DropShadowEffect with no offset, shown at 65%
/// opacity. IsOn keeps it lit while set; Flash lights it briefly and then
/// fades it out unless IsOn is set.
/// </summary>
public static class HoverGlow
{
    private const double Shown = 0.65, Blur = 18;

    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.RegisterAttached("IsOn", typeof(bool), typeof(HoverGlow),
            new PropertyMetadata(false, (sender, _) => Update((UIElement)sender, flash: false)));

    public static readonly DependencyProperty FlashProperty =
        DependencyProperty.RegisterAttached("Flash", typeof(bool), typeof(HoverGlow),
            new PropertyMetadata(false, (sender, args) =>
            {   // Only setting it to true plays the flash.
                // The callback runs only on a change, so Flash must go back to false before it can
                // flash again.
                if ((bool)args.NewValue) Update((UIElement)sender, flash: true);
            }));

    public static bool GetIsOn(DependencyObject element) => (bool)element.GetValue(IsOnProperty);
    public static void SetIsOn(DependencyObject element, bool value) => element.SetValue(IsOnProperty, value);
    public static bool GetFlash(DependencyObject element) => (bool)element.GetValue(FlashProperty);
    public static void SetFlash(DependencyObject element, bool value) => element.SetValue(FlashProperty, value);

    private static void Update(UIElement element, bool flash)
    {
        bool on = GetIsOn(element) || flash;
        // A frozen effect cannot be animated, so it is replaced by a new glow, as is any other
        // effect; when the glow is off, the effect is just removed.
        if (element.Effect is not DropShadowEffect glow || glow.IsFrozen)
        {
            if (!on) { element.Effect = null; return; }
            glow = new DropShadowEffect
            {
                Color = System.Windows.Media.Color.FromRgb(0xF0, 0xC4, 0x6E),
                BlurRadius = Blur,
                ShadowDepth = 0,
                Opacity = 0,
            };
            element.Effect = glow;
        }

        if (flash)
        {
            // 450ms from full to 65%, the blur easing out to its resting size.
            // The animations stop at their end, leaving the base values set below.
            glow.BeginAnimation(DropShadowEffect.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(1, Shown, TimeSpan.FromMilliseconds(450))
                { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
            glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
                new System.Windows.Media.Animation.DoubleAnimation(34, Blur, TimeSpan.FromMilliseconds(450))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                  FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
            glow.Opacity = Shown;
            // Already lit - keep it.
            if (!GetIsOn(element)) FadeOut(element, glow, TimeSpan.FromMilliseconds(450));
        }
        else if (on)
        {
            // With no From value, the fade-in starts from whatever opacity is showing.
            glow.BeginAnimation(DropShadowEffect.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(Shown, TimeSpan.FromMilliseconds(200)));
        }
        else
        {
            FadeOut(element, glow, TimeSpan.Zero);
        }
    }

    private static void FadeOut(UIElement element, DropShadowEffect glow, TimeSpan delay)
    {
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(350))
        { BeginTime = delay };
        // Remove the effect only once the fade has finished.
        fade.Completed += (_, _) =>
        {
            // If IsOn was set again or the effect was replaced during the fade, the current effect
            // stays.
            if (!GetIsOn(element) && ReferenceEquals(element.Effect, glow))
                element.Effect = null;
        };
        // A delayed fade is composed after the running flash instead of replacing it.
        glow.BeginAnimation(DropShadowEffect.OpacityProperty, fade,
            delay > TimeSpan.Zero ? System.Windows.Media.Animation.HandoffBehavior.Compose
                : System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }
}
