/*
 * Hosts the launcher's single window and connects its view model to the three mutually exclusive
 * pages (game folder, sign-in, library), the settings overlay, the tray, music and native window
 * behaviour. The constructor wires model events to UI reactions. Window_Loaded initializes the
 * model before starting three polling timers. Account changes run a curtain fade that is guarded
 * by a generation counter. Closing either hides the window to the tray or performs a two-pass
 * shutdown that waits for the model's presence shutdown before the window really closes.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Garvira.Desktop.UI;
using Garvira.Launcher;
using Garvira.Launcher.Controls;
using Garvira.Launcher.Services;
using Garvira.Launcher.ViewModels;
using Microsoft.Win32;

namespace Garvira.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Style bits OR-ed into the native window style by KeepWindowsAnimations; internal, so other
    /// code can compare them against WindowStyleBits.
    /// </summary>
    internal const long CaptionStyle = 0x00C00000L;
    internal const long MinimizeBoxStyle = 0x00020000L;
    private const int GwlStyle = -16;
    private const int NcMouseMove = 0x00A0;
    private const int NcMouseLeave = 0x02A2;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    /// <summary>
    /// _refresh polls the model every two seconds. _updates has no initializer because its interval
    /// comes from the discovered paths, so the constructor assigns it.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(2) }, _updates;
    /// <summary>
    /// The 100 ms tick advances the operation display and flushes buffered log lines. It runs from
    /// Window_Loaded until closing.
    /// </summary>
    private readonly DispatcherTimer _logs = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Incremented by every page transition and by closing. A running TransitionPageAsync whose
    /// captured value no longer matches stops at its next await.
    /// </summary>
    private int _pageGeneration;
    /// <summary>
    /// _closing marks that shutdown has begun. _presenceShutdownComplete lets the second Closing
    /// pass go through. _syncingPassword suppresses VisiblePassword_Changed while code itself
    /// rewrites the password boxes.
    /// </summary>
    private bool _closing, _presenceShutdownComplete, _syncingPassword;
    private LauncherTray? _tray;
    private bool _exitRequested, _trayHintShown;
    public LauncherViewModel Model { get; }
    /// <summary>
    /// Forces the static initializers of FocusCue, PointerGlow and HoverMotion to run once, before
    /// any window instance exists, rather than lazily on first member access.
    /// </summary>
    static MainWindow()
    {
        RuntimeHelpers.RunClassConstructor(typeof(FocusCue).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(PointerGlow).TypeHandle);
        RuntimeHelpers.RunClassConstructor(typeof(HoverMotion).TypeHandle);
    }
    /// <summary>
    /// Completed by default; replaced with the running transition each time the model reports an
    /// account page change, so Login_Click can await it.
    /// </summary>
    public Task PageTransition { get; private set; } = Task.CompletedTask;
    public MainWindow(LauncherPaths? overridePaths = null, LauncherAccountService? accounts = null, PublicAdmissionClient? publicAdmission = null)
    {
        InitializeComponent();
        // Re-clamps the window to the visible work area after a DPI change. It is deferred so the
        // new size has been applied first.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(() => WindowViewport.Clamp(this));
        SourceInitialized += (_, _) => KeepWindowsAnimations();
        // Hooks the native message loop once the handle exists, so pointer movement over the
        // non-client area can resync WPF's mouse state.
        SourceInitialized += (_, _) => (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(NonClientPointerHook);
        Deactivated += (_, _) =>
        {
            PointerGlow.DarkenAll();
            Dispatcher.BeginInvoke(Mouse.Synchronize, System.Windows.Threading.DispatcherPriority.Input);
        };
        // Renders the cached auth view at its on-screen scale. For example, AuthScale 640 wide,
        // AuthViewport 1280 wide and DPI scale 1.5 give 0.5 × 1.5 = 0.75. The 0.1 floor keeps a
        // collapsed or zero width from producing a zero scale.
        AuthScale.SizeChanged += (_, _) => AuthCache.RenderAtScale =
            Math.Max(.1, AuthScale.ActualWidth / AuthViewport.Width)
            * VisualTreeHelper.GetDpi(this).DpiScaleX;
        var paths = overridePaths ?? LauncherPaths.Discover();
        Model = new LauncherViewModel(paths, accounts, null, publicAdmission);
        DataContext = Model;
        ApplyPageVisibility();
        SettingsTabs.SelectionChanged += (_, args) =>
        {
            // SelectionChanged bubbles up from selectors nested inside tab content, so only the
            // tab control's own changes animate content in.
            if (!ReferenceEquals(args.Source, SettingsTabs)) return;
            if (SettingsTabs.SelectedItem is TabItem { Content: UIElement content })
                _ = LauncherMotion.EnterAsync(content);
        };
        _updates = new DispatcherTimer { Interval = paths.UpdateCheckInterval };
        _refresh.Tick += async (_, _) => { await Model.RefreshAsync(); await Model.PrepareLocalClientIfNeededAsync(); };
        _updates.Tick += async (_, _) => await Model.CheckUpdatesCommand.ExecuteAsync(null);
        _logs.Tick += (_, _) => { Model.Operation.Tick(); Model.Logs.Flush(); };
        Model.UpdateExitRequested += ExitLauncher;
        Model.MinimizeRequested += () => WindowState = WindowState.Minimized;
        // Ignored while no game folder is chosen. Otherwise it opens settings and jumps to the tab
        // tagged "share" if one exists.
        Model.SharingSettingsRequested += () =>
        {
            if (Model.NeedsGameDirectory) return;
            Model.OpenSettings();
            if (SettingsTabs.Items.OfType<TabItem>().FirstOrDefault(tab => Equals(tab.Tag, "share")) is TabItem sharing)
                SettingsTabs.SelectedItem = sharing;
        };
        Model.RestoreRequested += () =>
        {
            if (_closing) return;
            ShowFromTray();
        };
        // Clicking a toast restores the window only when tray mode is on; otherwise the toast has
        // no click action.
        Model.ToastRequested += (title, detail) =>
            LauncherToast.Show(title, detail, TrayEnabled ? ShowFromTray : null);
        Model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LauncherViewModel.SettingsOpen))
                _ = LibraryPage.FadeScene(!Model.SettingsOpen);
        };
        Closed += (_, _) => { _tray?.Dispose(); _tray = null; };
        Model.UpdateOfferShown += FlashIfInactive;
        Model.AccountPageChanged += () => PageTransition = TransitionPageAsync();
        Model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(LauncherViewModel.IsSigningIn))
                LoginButton.IsEnabled = !Model.IsSigningIn;
            if (args.PropertyName is nameof(LauncherViewModel.UpdateOfferOpen)
                or nameof(LauncherViewModel.IsUpdatingLauncher))
                UpdateBackdrop();
        };
    }

    /// <summary>
    /// Model initialization is awaited before the timers start, so polling never runs against an
    /// uninitialized model. News loading is started without awaiting, so it proceeds alongside
    /// initialization.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        WindowViewport.CenterOnPointerMonitor(this);
        StartupTrace.Mark("loaded");
        Model.RefreshNewsAsync();
        await Model.InitializeAsync();
        StartupTrace.Write(Model.LogsDirectory, Model.LauncherVersion);
        if (Model.AutomaticLocalClientUpdatesEnabled)
            Model.StartLocalClientUpdates();
        _refresh.Start(); _updates.Start(); _logs.Start();
        // Initial focus follows the same page priority as ApplyPageVisibility: folder input first,
        // then login name if there is no session.
        if (Model.NeedsGameDirectory) GameDirectoryInput.Focus();
        else if (!Model.HasSession) LoginNameInput.Focus();
    }

    /// <summary>
    /// Disables all pages and shows the curtain, fades it to opaque over 180 ms, swaps page
    /// visibility, then fades it out over 240 ms. After each await it bails out if the window is
    /// closing or a newer transition has started, so only the latest transition restores
    /// interactivity and focus.
    /// </summary>
    private async Task TransitionPageAsync()
    {
        int generation = ++_pageGeneration;
        GameDirectoryPage.IsEnabled = AuthPage.IsEnabled = LibraryPage.IsEnabled = false;
        LibraryPage.CloseAccountMenu();
        ClearPasswordPresentation();
        PageCurtain.Visibility = Visibility.Visible;
        // Lets pending data binding settle before the curtain starts fading in.
        await Dispatcher.Yield(DispatcherPriority.DataBind);
        if (_closing || generation != _pageGeneration) return;
        if (!await LauncherMotion.FadeAsync(PageCurtain, 1, 180)
            || _closing || generation != _pageGeneration)
            return;
        ApplyPageVisibility();
        if (!await LauncherMotion.FadeAsync(PageCurtain, 0, 240)
            || _closing || generation != _pageGeneration)
            return;
        PageCurtain.Visibility = Visibility.Collapsed;
        GameDirectoryPage.IsEnabled = AuthPage.IsEnabled = LibraryPage.IsEnabled = true;
        if (Model.NeedsGameDirectory)
            GameDirectoryInput.Focus();
        else if (Model.HasSession)
            LibraryPage.FocusPrimaryAction();
        else LoginNameInput.Focus();
    }

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Guards against the event arriving before the named element is connected.
        if (LibraryPage == null) return;
        LibraryPage.SetViewport(RootGrid.ActualWidth, RootGrid.ActualHeight);
    }

    /// <summary>
    /// Blurs every scene with a fresh effect while the update offer or launcher update is shown,
    /// and removes the blur otherwise.
    /// </summary>
    private void UpdateBackdrop()
    {
        bool blurred = Model.UpdateOfferOpen || Model.IsUpdatingLauncher;
        foreach (UIElement scene in new UIElement[] { GameDirectoryPage, AuthPage, LibraryPage, SettingsOverlay })
            scene.Effect = blurred
                ? new BlurEffect { Radius = 10, KernelType = KernelType.Gaussian }
                : null;
    }

    /// <summary>
    /// Clears typed password text after any sign-in attempt that doesn't ask for a second factor;
    /// otherwise the password is kept and focus moves to the code input. Awaiting PageTransition
    /// covers a transition the sign-in may have triggered; if none was triggered, it is an
    /// already-completed task.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await Model.SignInAsync(LoginPasswordInput.Password);
        if (!Model.RequiresTwoFactor) ClearPasswordPresentation();
        else TwoFactorInput.Focus();
        await PageTransition;
    }

    public bool TrayEnabled { get; private set; }
    /// <summary>
    /// Repeated calls do nothing. With icon false, closing still hides the window instead of
    /// exiting, but no tray icon is created.
    /// </summary>
    public void EnableTray(bool icon = true)
    {
        if (TrayEnabled) return;
        TrayEnabled = true;
        if (icon) _tray = new LauncherTray(ShowFromTray, ExitLauncher);
    }

    private LauncherMusic? _music;
    /// <summary>
    /// Only the first call creates the player. It re-evaluates audibility whenever window state,
    /// visibility or the game's running state changes, and disposes the player when the window
    /// closes.
    /// </summary>
    public void EnableMusic(string stateDirectory)
    {
        if (_music != null) return;
        _music = new LauncherMusic(stateDirectory);
        AttachMusic(_music);
        StateChanged += (_, _) => SyncMusic();
        IsVisibleChanged += (_, _) => SyncMusic();
        Model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(LauncherViewModel.ClientRunning)) SyncMusic();
        };
        Closed += (_, _) => { _music?.Dispose(); _music = null; };
        SyncMusic();
    }
    /// <summary>
    /// Shares one player between the library page and the sign-in page's sound controls.
    /// </summary>
    public void AttachMusic(LauncherMusic music)
    {
        LibraryPage.AttachMusic(music);
        MusicSwitch.Wire(AuthSoundControls, AuthSoundButton, AuthVolumePopup, AuthVolumePlate, music);
    }
    /// <summary>Heard only while the window is on screen and the game isn't running.</summary>
    private void SyncMusic() => _music?.SetAudible(
        IsVisible && WindowState != WindowState.Minimized && !Model.ClientRunning && !_closing);
    public void ShowFromTray()
    {
        if (_closing) return;
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Setting _exitRequested before Close makes Window_Closing skip the hide-to-tray path.
    /// </summary>
    public void ExitLauncher()
    {
        _exitRequested = true;
        if (!IsVisible) Show();
        Close();
    }
    /// <summary>
    /// Runs from SourceInitialized, when the handle exists; with no handle it changes nothing. It
    /// only adds bits to the existing style and never clears any.
    /// </summary>
    private void KeepWindowsAnimations()
    {
        var window = new WindowInteropHelper(this).Handle;
        if (window == IntPtr.Zero) return;
        long styleBits = GetWindowLongPtr(window, GwlStyle);
        SetWindowLongPtr(window,
            GwlStyle, (IntPtr)(styleBits | CaptionStyle | MinimizeBoxStyle));
    }
    internal long WindowStyleBits => GetWindowLongPtr(new WindowInteropHelper(this).Handle, GwlStyle);

    /// <summary>
    /// Never marks messages handled and always returns zero, so normal processing continues. It
    /// only queues a mouse resync at input priority.
    /// </summary>
    private IntPtr NonClientPointerHook(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message is NcMouseMove or NcMouseLeave)
            Dispatcher.BeginInvoke(Mouse.Synchronize, DispatcherPriority.Input);
        return IntPtr.Zero;
    }

    /// <summary>
    /// When the system minimize animation is on, it minimizes first and waits 320 ms so the
    /// animation can play. If the user restored the window or closing began during the wait, it
    /// doesn't hide. The background hint toast appears once per window instance.
    /// </summary>
    private async void HideToTray()
    {
        LibraryPage.CloseAccountMenu();
        if (WindowState != WindowState.Minimized && SystemParameters.MinimizeAnimation)
        {
            WindowState = WindowState.Minimized;
            await Task.Delay(320);
            if (_closing || _exitRequested || WindowState != WindowState.Minimized) return;
        }
        Hide();
        if (_trayHintShown) return;
        _trayHintShown = true;
        LauncherToast.Show("GARVIRA работает в фоне", "Значок лаунчера — рядом с часами",
            ShowFromTray);
    }

    /// <summary>
    /// Runs up to twice. The first pass stops timers, shuts the model down and, if presence
    /// shutdown is still pending, cancels the close and awaits it. Afterwards Close is queued
    /// again, and the second pass lets it proceed because _presenceShutdownComplete is now true.
    /// Failures in the awaited shutdown are swallowed, so the window still closes.
    /// </summary>
    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // In tray mode, an ordinary close (title bar, Alt+F4) hides the window instead; only
        // ExitLauncher gets past this check.
        if (TrayEnabled && !_exitRequested && !_closing)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        if (_closing)
        {
            e.Cancel = !_presenceShutdownComplete;
            return;
        }
        _closing = true;
        // Invalidates any running page transition, and the curtain is snapped out of view
        // immediately.
        _pageGeneration++;
        LauncherMotion.Snap(PageCurtain, 0);
        _refresh.Stop(); _updates.Stop(); _logs.Stop();
        ClearPasswordPresentation();
        Model.Shutdown();
        Task shutdown = Model.WaitForPresenceShutdownAsync();
        if (shutdown.IsCompleted)
        {
            _presenceShutdownComplete = true;
            return;
        }
        e.Cancel = true;
        try { await shutdown; }
        catch { }
        finally
        {
            _presenceShutdownComplete = true;
            Dispatcher.BeginInvoke(Close);
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (Model.NeedsGameDirectory) return;
        Model.OpenSettings();
        // Focuses the selected tab's header after the dispatcher has processed the open, since the
        // container may not exist yet.
        Dispatcher.BeginInvoke(() =>
            (SettingsTabs.ItemContainerGenerator.ContainerFromIndex(SettingsTabs.SelectedIndex) as UIElement)
            ?.Focus());
    }

    /// <summary>
    /// Handled in strict priority order. While the curtain is visible every key is swallowed.
    /// During a launcher update every key is swallowed, and Escape postpones the update. With an
    /// update offer open only Escape is intercepted. On the folder page Enter confirms. Then Escape
    /// closes the delete prompt, settings or a news article, in that order, and finally Enter signs
    /// in from the auth page.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (PageCurtain.Visibility == Visibility.Visible)
        {
            e.Handled = true;
            return;
        }
        if (Model.IsUpdatingLauncher)
        {
            if (e.Key == Key.Escape) Model.PostponeLauncherUpdateCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (Model.UpdateOfferOpen)
        {
            if (e.Key == Key.Escape) { Model.PostponeUpdateOfferCommand.Execute(null); e.Handled = true; }
            return;
        }
        if (Model.NeedsGameDirectory)
        {
            if (e.Key == Key.Enter)
            {
                Model.ConfirmGameDirectoryCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }
        if (e.Key == Key.Escape && Model.DeleteGameOpen)
        {
            Model.CancelDeleteGameCommand.Execute(null); e.Handled = true; return;
        }
        if (e.Key == Key.Escape && Model.SettingsOpen)
        {
            Model.CancelSettingsCommand.Execute(null);
            if (Model.HasSession) LibraryPage.FocusSettings(); else LoginNameInput.Focus();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && Model.NewsArticleOpen)
        {
            Model.CloseNewsArticleCommand.Execute(null);
            LibraryPage.FocusPrimaryAction();
            e.Handled = true;
            return;
        }
        // Skipped while a sign-in is in progress, so holding Enter can't start overlapping
        // attempts.
        if (e.Key == Key.Enter && !Model.HasSession && !Model.SettingsOpen && !Model.IsSigningIn)
        {
            Login_Click(LoginButton, e);
            e.Handled = true;
        }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Exactly one page is visible: the folder page whenever a folder is needed, otherwise the
    /// sign-in page without a session or the library page with one.
    /// </summary>
    private void ApplyPageVisibility()
    {
        LibraryPage.CloseAccountMenu();
        GameDirectoryPage.Visibility = Model.NeedsGameDirectory ? Visibility.Visible : Visibility.Collapsed;
        AuthPage.Visibility = !Model.NeedsGameDirectory && !Model.HasSession ? Visibility.Visible : Visibility.Collapsed;
        LibraryPage.Visibility = !Model.NeedsGameDirectory && Model.HasSession ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BrowseGameDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Папка для игры GARVIRA",
            Multiselect = false
        };
        // The dialog starts at the current choice only if that folder exists.
        if (Directory.Exists(Model.GameDirectoryChoice))
            dialog.InitialDirectory = Model.GameDirectoryChoice;
        // The picked folder is passed through the resolver, together with the current client root
        // only when the folder change can be cancelled.
        if (dialog.ShowDialog(this) == true)
            Model.GameDirectoryChoice =
                GameDirectoryService.ResolveInstallationDirectory(
                    dialog.FolderName,
                    Model.CanCancelGameDirectory ? Model.ClientRoot : null);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void ChangeGameFolder_Click(object sender, RoutedEventArgs e)
    {
        // Refuses while the folder can't be moved, telling the user to close the game if it is
        // running and otherwise to wait for the current operation.
        if (!Model.CanMoveGameDirectory())
        {
            Model.Notice = Model.ClientRunning
                ? "Закройте игру, чтобы сменить её папку."
                : "Дождитесь окончания текущей операции.";
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "Новая папка для игры GARVIRA",
            Multiselect = false
        };
        // Starts browsing from the current root's parent; a root without a parent yields null,
        // which fails the existence check and leaves the default location.
        var parent = Path.GetDirectoryName(Model.ClientRoot);
        if (Directory.Exists(parent)) dialog.InitialDirectory = parent;
        if (dialog.ShowDialog(this) != true) return;

        await Model.MoveGameDirectoryAsync(dialog.FolderName);
    }

    private void PasswordInput_Changed(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Copies the masked password into the plain text box when revealing and empties that box when
    /// hiding. The sync flag stops these writes from echoing back through VisiblePassword_Changed.
    /// </summary>
    private void RevealPassword_Click(object sender, RoutedEventArgs e)
    {
        _syncingPassword = true;
        try
        {
            bool reveal = RevealPasswordButton.IsChecked == true;
            VisiblePasswordInput.Text = reveal ? LoginPasswordInput.Password : "";
            VisiblePasswordInput.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed;
            LoginPasswordInput.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible;
            AutomationProperties.SetName(RevealPasswordButton, reveal ? "Скрыть пароль" : "Показать пароль");
            if (reveal)
            {
                VisiblePasswordInput.Focus();
                VisiblePasswordInput.CaretIndex = VisiblePasswordInput.Text.Length;
            }
            else LoginPasswordInput.Focus();
        }
        finally { _syncingPassword = false; }
    }

    /// <summary>
    /// While revealed, edits made in the plain box are mirrored into the password box, which stays
    /// the value Login_Click sends.
    /// </summary>
    private void VisiblePassword_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_syncingPassword && VisiblePasswordInput.Visibility == Visibility.Visible)
            LoginPasswordInput.Password = VisiblePasswordInput.Text;
    }

    /// <summary>
    /// Returns both inputs to the masked, empty state. The flag keeps clearing the plain box from
    /// writing back.
    /// </summary>
    private void ClearPasswordPresentation()
    {
        _syncingPassword = true;
        try
        {
            RevealPasswordButton.IsChecked = false;
            AutomationProperties.SetName(RevealPasswordButton, "Показать пароль");
            VisiblePasswordInput.Clear();
            LoginPasswordInput.Clear();
            VisiblePasswordInput.Visibility = Visibility.Collapsed;
            LoginPasswordInput.Visibility = Visibility.Visible;
        }
        finally { _syncingPassword = false; }
    }

    /// <summary>
    /// Does nothing while the window is active and not minimized, or before a handle exists.
    /// </summary>
    private void FlashIfInactive()
    {
        if (IsActive && WindowState != WindowState.Minimized) return;
        var window = new WindowInteropHelper(this).Handle;
        if (window == IntPtr.Zero) return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = window,
            Flags = 0x0000000E,
            Count = 0,
            Timeout = 0
        };
        FlashWindowEx(ref info);
    }

    /// <summary>
    /// Sequential layout keeps the field order identical to the native structure passed to
    /// FlashWindowEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public IntPtr Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }
}
