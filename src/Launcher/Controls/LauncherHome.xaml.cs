using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Garvira.Launcher.Services;
using Garvira.Launcher.ViewModels;

namespace Garvira.Launcher.Controls;

public partial class LauncherHome : UserControl
{
    // Every itemized position in the home scene resolves through this fixed
    // design size, so the page scales as one object at window resize rather
    // than re-flowing.
    private const double SceneWidth = 1672;
    private const double SceneHeight = 941;

    private LauncherMusic? _music;

    private readonly DispatcherTimer _menuLinger = new() { Interval = TimeSpan.FromSeconds(2) };

    public LauncherHome()
    {
        InitializeComponent();
        _menuLinger.Tick += (_, _) =>
        {
            _menuLinger.Stop();
            // Rechecked on tick, since the pointer may have come back without a MouseEnter.
            if (!AccountMenuPlate.IsMouseOver && !AccountMenuButton.IsMouseOver)
                AccountMenu.IsOpen = false;
        };
        AccountMenu.Opened += (_, _) =>
        {
            // If the pointer is not on the trigger when the menu opens, it closes after the linger
            // unless the pointer reaches the plate.
            if (!AccountMenuButton.IsMouseOver)
                _menuLinger.Start();
        };
        AccountMenu.CustomPopupPlacementCallback = PlaceAccountMenu;
        AccountMenu.Closed += (_, _) => _menuLinger.Stop();
        AccountMenuPlate.MouseEnter += (_, _) => _menuLinger.Stop();
        AccountMenuPlate.MouseLeave += (_, _) => _menuLinger.Start();
        AccountMenuButton.MouseEnter += (_, _) => _menuLinger.Stop();
        AccountMenuButton.MouseLeave += (_, _) => { if (AccountMenu.IsOpen) _menuLinger.Start(); };
        // Switching to another window closes the menu.
        Loaded += (_, _) =>
        {
            var window = Window.GetWindow(this);
            if (window != null)
                window.Deactivated += (_, _) => AccountMenu.IsOpen = false;
        };
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is LauncherViewModel old)
                old.PropertyChanged -= AvatarChanged;
            if (e.NewValue is LauncherViewModel model)
            {
                model.PropertyChanged += AvatarChanged;
                // The model's current avatar raises no change event, so it is played here.
                PlayAvatar(model);
            }
        };
    }

    // Open below the trigger, offset by the plate's margin, however the
    // trigger has scaled.
    private CustomPopupPlacement[] PlaceAccountMenu(Size popup, Size target, Point offset)
    {
        // Ratio of the rendered trigger to its layout width; 1 until it has been measured. For
        // example, a 200-wide button shown at 150 gives 0.75, so the design offset (6, 90) lands
        // at (4.5, 67.5).
        var scale = AccountMenuButton.ActualWidth > 0
            ? target.Width / AccountMenuButton.ActualWidth
            : 1;
        // The popup's own scale, so the plate's margin is taken off in popup pixels.
        var innerScale = AccountMenuPlate.ActualWidth > 0
            ? popup.Width /
              (AccountMenuPlate.ActualWidth + AccountMenuPlate.Margin.Left + AccountMenuPlate.Margin.Right)
            : scale;
        return new[]
        {
            new CustomPopupPlacement(
            new Point(6 * scale - AccountMenuPlate.Margin.Left * innerScale,
                      90 * scale - AccountMenuPlate.Margin.Top * innerScale),
            PopupPrimaryAxis.Horizontal),
        };
    }

    public Task<bool> FadeScene(bool shown)
    {
        if (shown)
        {
            // The glow is kept dark and the scene's bitmap cache is refreshed
            // before the scene fades back in.
            PointerGlow.DarkenAll();
            // Clearing first makes the next line a real change; assigning the same cache instance
            // alone would not register as a change.
            SceneCanvas.CacheMode = null;
            SceneCanvas.CacheMode = SceneCache;
        }

        // The scene's live overlay paints beside the cache and rides the same
        // fade as the rest of the scene.
        LauncherMotion.FadeAsync(SceneLive, shown ? 1 : 0, 1500);

        BlurPicture(!shown);
        // Only the scene canvas signals completion; the live overlay's fade
        // runs unawaited.
        return LauncherMotion.FadeAsync(SceneCanvas, shown ? 1 : 0, 1500);
    }

    // Blurs the living picture while the scene is hidden and eases the blur
    // out again when the scene returns.
    private void BlurPicture(bool blurred)
    {
        // Without client-area animation the blur is set at once.
        if (!SystemParameters.ClientAreaAnimation)
        {
            LivingBackground.Effect = blurred ? new BlurEffect { Radius = 14 } : null;
            return;
        }

        // A frozen effect cannot be animated, so a fresh one is made. With nothing to ease out,
        // unblurring is a no-op.
        if (LivingBackground.Effect is not BlurEffect blur || blur.IsFrozen)
        {
            if (!blurred)
                return;
            blur = new BlurEffect { Radius = 0 };
            LivingBackground.Effect = blur;
        }

        // Same 1500 ms as the scene fade, so blur and fade finish together.
        var animation = new DoubleAnimation(blurred ? 14 : 0, TimeSpan.FromMilliseconds(1500));
        if (!blurred)
        {
            // An interrupted reversal retargets instead of meeting this
            // end-of-life clearing, so a stale completion finds a later target.
            animation.Completed += (_, _) =>
            {
                // Clears only if this blur is still in place and has reached about zero, so a blur
                // started later is kept.
                if (LivingBackground.Effect == blur && blur.Radius < 0.5)
                    LivingBackground.Effect = null;
            };
        }

        blur.BeginAnimation(BlurEffect.RadiusProperty, animation);
    }

    // The avatar animation restarts whenever the model hands a new one.
    private void AvatarChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LauncherViewModel.AccountAvatarAnimation) &&
            sender is LauncherViewModel model)
            PlayAvatar(model);
    }

    private void PlayAvatar(LauncherViewModel model)
    {
        AccountAvatarBrush.BeginAnimation(ImageBrush.ImageSourceProperty, model.AccountAvatarAnimation);
    }

    // The sound button and volume popup are wired to the theme music once.
    public void AttachMusic(LauncherMusic music)
    {
        // Later calls are ignored, even with a different music.
        if (_music != null)
            return;
        _music = music;
        MusicSwitch.Wire(SoundControls, SoundButton, VolumePopup, VolumePlate, music);
    }

    private void CloseAccountMenu_Click(object sender, RoutedEventArgs e)
    {
        // Both actions of the menu close it.
        AccountMenu.IsOpen = false;
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } window)
            window.WindowState = WindowState.Minimized;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();

    public void FocusPrimaryAction() => ClientButton.Focus();

    public void FocusSettings() => SettingsNav.Focus();

    public void CloseAccountMenu()
    {
        AccountMenu.IsOpen = false;
        VolumePopup.IsOpen = false;
    }

    // Scales the scene uniformly to fit and renders its cache at the matching
    // device scale.
    public void SetViewport(double width, double height)
    {
        // Skips zero or sub-pixel sizes seen during layout, which would collapse the scene.
        if (width < 1 || height < 1)
            return;
        // Uniform fit with the aspect kept. At 1920×941 the ratios are 1.148 and 1.0, so the scale
        // is 1.0 and the sides are left empty.
        var scale = Math.Min(width / SceneWidth, height / SceneHeight);
        SceneScale.ScaleX = SceneScale.ScaleY = scale;
        // Renders the cache in device pixels. At scale 0.5 and 150% DPI this is 0.75, which keeps
        // the cache from looking blurry or wasting memory.
        SceneCache.RenderAtScale = scale * VisualTreeHelper.GetDpi(this).DpiScaleX;
    }
}
