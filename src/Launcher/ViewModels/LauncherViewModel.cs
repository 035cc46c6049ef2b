/*
 * Drives the launcher's account panel. It restores, signs in, verifies and signs out a session
 * through the account service, and exposes captions, a role brush and an avatar for the account
 * card. Observable fields generated by the MVVM toolkit raise change notifications and refresh
 * command availability. Sign-in and sign-out increment _accountActionGeneration, so a restore or
 * verify that started earlier and finishes later is discarded instead of overwriting newer state.
 * Avatar loading protects itself the same way by re-checking _avatarUrl after each await. Link
 * commands open the system browser through shell execute.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
	public const string DiscordInviteUrl = "https://discord.gg/example";
	internal const string GameDownloadsPausedMessage = "Скачивание ещё не открыто";

	private readonly LauncherPaths _paths;
	private readonly LocalServerProbe _probe;
	private readonly PublicAdmissionClient _publicAdmission;
	private readonly PublicServerMonitor _publicServer;
	private readonly PublicGameLaunchService _publicGame;
	private readonly LauncherUpdateChecker _updates;
	private readonly Dispatcher _dispatcher;
	private readonly Func<OwnedProcess, CancellationToken, Task> _waitForGameWindow;
	private readonly Func<CancellationToken, IProgress<OperationUpdate>, IProgress<string>, Task> _prepareLocalClient;
	private readonly TimeProvider _localUpdateClock;
	private LauncherAccountService _accounts;
	/// <summary>
	/// Incremented by SignInAsync and SignOutAsync. Async account methods capture it before
	/// awaiting and drop their result if it has changed by the time they resume.
	/// </summary>
	private int _accountActionGeneration;
	private OwnedProcess? _client;
	private bool _clientPreparationFailed;
	private CancellationTokenSource? _preparationCancellation;
	private Task? _refreshTask;
	private Task? _initialization;
	private bool _checkingUpdates;
	private bool _hasClient;
	private string? _lastUpdateKey;
	private Task<(bool Online, int Players)?>? _worldStatus;
	private DateTimeOffset _worldNextCheck;
	private CancellationTokenSource? _verificationCancellation;
	private DateTimeOffset _lastSessionCheck;
	private DateTimeOffset _lastManifestCheck;
	private DateTimeOffset _lastClientAccessCheck;
	private SignedArtifact? _playerClientPackage;
	private DateTimeOffset? _joinRefusedAt;
	private LocalClientUpdateMonitor? _localUpdates;
	private int _newsGeneration;
	private ClientTransferControl? _clientTransfer;
	private CancellationTokenSource? _clientTransferCancellation;
	private int _clientTransferGeneration;
	private bool _transferIsUpdate;
	private bool _statusNewerThanOperation;
	private bool _installingGame;
	private double? _installPercent;
	private CancellationTokenSource? _installWatch;
	private double? _launchCheckPercent;
	private Task? _selfUpdateTask;
	private CancellationTokenSource? _selfUpdateCancellation;
	private bool _selfUpdateDeferred;
	private Services.Sharing.PeerSeeder? _seeder;
	private DispatcherTimer? _sharingTicker;
	private Services.Sharing.PeerSeeder? _sampledSeeder;
	private long _sharedBefore;
	private long _sharedLast;
	private bool _sharingStopped;
	private string? _offerKey;
	private bool _offerIsLauncher;
	private SignedArtifact? _fullDownloadOffer;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(PlayCommand))]
	[NotifyPropertyChangedFor(nameof(TransferStageCaption))]
	[NotifyPropertyChangedFor(nameof(ShowHomeProgress))]
	private bool _isBusy;
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(PlayCommand))]
	private bool _serverReady;
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(PlayCommand))]
	private bool _clientRunning;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(OnlineCaption))]
	private int? _worldPlayers;
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(CancelVerificationCommand))]
	private bool _isVerifying;
	[ObservableProperty]
	private bool _isPreparingLaunch;
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(PlayCommand), nameof(InstallClientCommand))]
	private bool _hasSession;
	[ObservableProperty]
	private bool _isSigningIn;
	[ObservableProperty]
	private bool _requiresTwoFactor;
	[ObservableProperty]
	private bool _rememberAccount;
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(CheckUpdatesNowCommand))]
	private bool _updateAvailable;
	[ObservableProperty]
	private bool _settingsOpen;
	[ObservableProperty]
	private System.Windows.Media.ImageSource? _accountAvatar;
	[ObservableProperty]
	private System.Windows.Media.Animation.ObjectAnimationUsingKeyFrames? _accountAvatarAnimation;
	/// <summary>
	/// URL of the avatar currently shown or being loaded, or null with no session.
	/// UpdateAvatarAsync compares it after every await to detect that a newer load or a sign-out
	/// has superseded it.
	/// </summary>
	private string? _avatarUrl;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TransferPercentCaption))]
	[NotifyPropertyChangedFor(nameof(HomeProgressPercent))]
	private double _transferPercent;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(DeleteGameOpen), nameof(DeleteGameTitle), nameof(DeleteGameText), nameof(DeleteGameAccept), nameof(DeleteGameDeleting))]
	private int _deleteGameStep;
	[ObservableProperty]
	private bool _needsGameDirectory;
	[ObservableProperty]
	private bool _isChoosingGameDirectory;
	[ObservableProperty]
	private LauncherNewsItem? _featuredNews;
	[ObservableProperty]
	private LauncherNewsItem? _openedNews;
	[ObservableProperty]
	private bool _newsArticleOpen;
	[ObservableProperty]
	private bool _isClientTransferActive;
	[ObservableProperty]
	private bool _isTransferPaused;
	[ObservableProperty]
	private bool _isUpdatingLauncher;
	[ObservableProperty]
	private bool _selfUpdateCancellable;
	[ObservableProperty]
	private bool _selfUpdateFailed;
	[ObservableProperty]
	private double _selfUpdatePercent;
	[ObservableProperty]
	private bool _sharingFooterVisible;
	[ObservableProperty]
	private bool _sharingActive;
	[ObservableProperty]
	private bool _updateOfferOpen;
	[ObservableProperty]
	private bool _updateOfferIsFailure;

	public event Action? AccountPageChanged;
	/// <summary>
	/// An ID appears only for a backend-verified account outside local preview. In every other case
	/// the caption is empty, so the card shows nothing rather than unconfirmed data.
	/// </summary>
	public string AccountIdCaption => HasSession && !_accounts.IsLocalPreview && _accounts.Current is { BackendVerified: true } current
		? $"ID: {current.Id}"
		: "";
	// Карточка показывает только подтверждённые данные своего аккаунта.
	private Models.LauncherAccount? CardAccount => HasSession && !_accounts.IsLocalPreview && _accounts.Current is { BackendVerified: true } current
		? current : null;
	public string AccountRoleCaption => CardAccount?.RoleName ?? "";
	// Цвет роли задаётся HEX; невалидный даёт бежевый.
	public System.Windows.Media.Brush AccountRoleBrush => RoleBrush(CardAccount?.RoleColor);

	private static System.Windows.Media.Brush RoleBrush(string? colour)
	{
		// Only a seven-character string such as "#1A2B3C" is passed to the converter. A null or
		// any other length goes straight to the fallback colour.
		var color = colour is { Length: 7 }
			&& System.Windows.Media.ColorConverter.ConvertFromString(colour) is System.Windows.Media.Color c
				? c
				: System.Windows.Media.Color.FromRgb(0xD9, 0xBE, 0x84);
		var brush = new System.Windows.Media.SolidColorBrush(color);
		// Freezing makes the brush immutable, so WPF can share it without change tracking. A new
		// brush is built on every property read.
		brush.Freeze();
		return brush;
	}
	/// <summary>
	/// The invariant culture keeps the day.month.year layout fixed regardless of the user's
	/// regional settings.
	/// </summary>
	public string AccountSinceCaption => CardAccount?.Since is { } since
		? $"В GARVIRA с {since.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)}"
		: "";

	/// <summary>
	/// The card properties are computed and have no backing fields, so their bindings only refresh
	/// when these notifications are raised explicitly.
	/// </summary>
	private void NotifyAccountCard()
	{
		OnPropertyChanged(nameof(AccountIdCaption));
		OnPropertyChanged(nameof(AccountRoleCaption));
		OnPropertyChanged(nameof(AccountRoleBrush));
		OnPropertyChanged(nameof(AccountSinceCaption));
	}

	/// <summary>
	/// Refreshes the card captions, then reloads the avatar only when the URL has changed. The
	/// animation is cleared first so that an old GIF never plays over a new still image.
	/// </summary>
	private async Task UpdateAvatarAsync()
	{
		NotifyAccountCard();
		var url = HasSession ? _accounts.Current?.AvatarUrl : null;
		if (url == _avatarUrl)
			return;
		_avatarUrl = url;
		AccountAvatarAnimation = null;
		if (url is null)
		{
			AccountAvatar = null;
			return;
		}
		var bytes = await _accounts.ReadAvatarAsync(url, _closing.Token);
		// Another update or a sign-out may have replaced _avatarUrl while the bytes were
		// downloading. In that case the stale image is dropped.
		if (_avatarUrl != url)
			return;
		AccountAvatar = bytes is null ? null : DecodeAvatar(bytes);
		// The animated avatar is fetched only after the still image decoded successfully and only
		// when the account has an animated URL.
		if (AccountAvatar is null || _accounts.Current is not { AnimatedAvatarUrl: { } animatedUrl } account)
			return;
		var crop = account.AvatarCrop;
		var gif = await _accounts.ReadAvatarAsync(animatedUrl, _closing.Token);
		if (gif is null || _avatarUrl != url)
			return;
		// Without a stored crop, a crop at 0,0 with side 1 is passed to the decoder.
		var square = crop ?? new Models.AvatarCrop(0d, 0d, 1d);
		// GIF decoding runs on the thread pool to keep the UI responsive. Its result is assigned
		// only if the URL is still current when it returns.
		var animation = await Task.Run(() => Controls.AvatarAnimation.Decode(gif, square.X, square.Y, square.Side));
		if (_avatarUrl == url)
			AccountAvatarAnimation = animation;
	}

	/// <summary>
	/// With OnLoad caching, the whole stream is read during EndInit, so the MemoryStream is not
	/// needed afterwards. DecodePixelWidth 128 limits memory, and the height scales proportionally.
	/// The method returns null for an image of zero width or for any of the listed decode
	/// exceptions.
	/// </summary>
	internal static System.Windows.Media.Imaging.BitmapImage? DecodeAvatar(byte[] png)
	{
		try
		{
			var image = new System.Windows.Media.Imaging.BitmapImage();
			image.BeginInit();
			image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
			image.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
			image.DecodePixelWidth = 128;
			image.StreamSource = new MemoryStream(png, writable: false);
			image.EndInit();
			image.Freeze();
			return image.PixelWidth > 0 ? image : null;
		}
		catch (Exception exception) when (exception is NotSupportedException or FileFormatException or InvalidOperationException or IOException or ArgumentException)
		{
			return null;
		}
	}

	public string AccountModeLabel => _accounts.ModeLabel;
	public string LoginLabel => _accounts.IsLocalPreview ? "Никнейм" : "Логин или email";
	public string RememberLabel => _accounts.IsLocalPreview ? "Запомнить никнейм" : "Запомнить вход";
	public bool IsLocalPreview => _accounts.IsLocalPreview;
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(GameActionCaption))]
	[NotifyPropertyChangedFor(nameof(GameVersionCaption))]
	private bool _hasClientFiles;
	/// <summary>
	/// A developer installation always shows the play caption, even without client files.
	/// </summary>
	public string GameActionCaption => IsDeveloperInstallation || HasClientFiles ? PlayCaption : "СКАЧАТЬ";

	/// <summary>
	/// Verification requires downloads to be allowed, a signed-in account, installed files, a known
	/// catalog package, no busy operation and no running client. If any one condition fails, the
	/// command is disabled.
	/// </summary>
	public bool CanVerifyClient => GameDownloadsEnabled && CanUseClientDownloads && HasSession
		&& _accounts.Current is not null && HasClientFiles && !IsBusy && CatalogClientPackage is not null && !ClientRunning;

	private async Task RestoreAccountAsync()
	{
		// The generation is captured before the await; if a sign-in or sign-out happens meanwhile,
		// the restored result is ignored.
		var generation = _accountActionGeneration;
		var result = await _accounts.RestoreAsync(_closing.Token);
		if (generation != _accountActionGeneration)
			return;
		HasSession = result.Success;
		AccountName = result.Account?.Name ?? "";
		AuthMessage = result.Message;
		_lastSessionCheck = DateTimeOffset.UtcNow;
		await UpdateAvatarAsync();
	}

	/// <summary>
	/// The command is enabled only while verification runs. The NotifyCanExecuteChangedFor
	/// attribute on _isVerifying keeps it in step.
	/// </summary>
	[RelayCommand(CanExecute = nameof(IsVerifying))]
	private void CancelVerification()
	{
		_verificationCancellation?.Cancel();
	}

	public async Task SignInAsync(string password)
	{
		// This guard rejects a second sign-in while one is in flight, during another busy
		// operation, or before a game directory is chosen.
		if (IsSigningIn || IsBusy || NeedsGameDirectory)
			return;
		_accountActionGeneration++;
		ResetClientAccess();
		IsSigningIn = true;
		AuthMessage = "";
		try
		{
			var result = await _accounts.SignInAsync(
				LoginName, password, TwoFactorCode, RememberAccount,
				_closing.Token, TrustDevice);
			HasSession = result.Success;
			if (result.Success)
			{
				AccountName = result.Account!.Name;
				// The avatar load is not awaited, so the refresh and update check do not wait on
				// image downloads.
				_ = UpdateAvatarAsync();
				RequiresTwoFactor = false;
				TwoFactorCode = "";
				_lastSessionCheck = DateTimeOffset.UtcNow;
				await RefreshAsync();
				await CheckUpdatesAsync();
			}
			else
			{
				// The code prompt stays visible when the server asks for it, or when it was
				// already shown and a code was entered. A wrong code therefore keeps the field
				// open; if no code was entered and the server does not ask, the prompt closes.
				RequiresTwoFactor = result.RequiresTwoFactor || (RequiresTwoFactor && !string.IsNullOrEmpty(TwoFactorCode));
				AuthMessage = result.Message;
			}
		}
		catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
		catch (Exception)
		{
			HasSession = false;
			AuthMessage = "Вход не подтверждён. Повторите попытку.";
		}
		finally
		{
			IsSigningIn = false;
		}
	}

	/// <summary>
	/// Returns false both when verification fails and when a newer account action has superseded
	/// it. In the superseded case the state is left untouched.
	/// </summary>
	private async Task<bool> EnsureSessionAsync()
	{
		var generation = _accountActionGeneration;
		var result = await _accounts.VerifyAsync(_closing.Token);
		if (generation != _accountActionGeneration)
			return false;
		_lastSessionCheck = DateTimeOffset.UtcNow;
		HasSession = result.Success;
		if (!result.Success)
			AuthMessage = result.Message;
		await UpdateAvatarAsync();
		return result.Success;
	}

	[RelayCommand]
	private async Task SignOutAsync()
	{
		var generation = ++_accountActionGeneration;
		// The logout request is started before local state is cleared, so the UI empties
		// immediately while the network call runs. It is awaited only at the end.
		var logout = _accounts.SignOutAsync(_closing.Token);
		ResetClientAccess();
		HasSession = false;
		AccountName = "";
		_avatarUrl = null;
		AccountAvatar = null;
		AccountAvatarAnimation = null;
		RequiresTwoFactor = false;
		TwoFactorCode = "";
		AuthMessage = "";
		// The warning appears only if server-side logout failed, no newer account action has
		// started and the launcher is not closing.
		if (!await logout && generation == _accountActionGeneration && !_closing.IsCancellationRequested)
			AuthMessage = "На этом компьютере выход выполнен. Отзыв сессии на сайте не подтверждён: проверьте соединение.";
	}

	[RelayCommand]
	private void OpenSite()
	{
		OpenAccountLink("");
	}

	[RelayCommand]
	private void OpenDiscord()
	{
		try
		{
			// UseShellExecute is required on .NET to hand a URL to the default browser instead of
			// treating it as an executable.
			Process.Start(new ProcessStartInfo(DiscordInviteUrl) { UseShellExecute = true });
		}
		catch (Exception)
		{
			// The message is assigned to both AuthMessage and Notice so that it is visible on both
			// pages.
			AuthMessage = Notice = "Не удалось открыть Discord. Попробуйте ещё раз.";
		}
	}

	[RelayCommand]
	private void OpenRegistration()
	{
		OpenAccountLink("/user/register");
	}

	[RelayCommand]
	private void OpenPasswordRecovery()
	{
		OpenAccountLink("/user/forgot-password");
	}

	// Ссылка строится относительно подтверждённого origin; прочее не открывается.
	private void OpenAccountLink(string path)
	{
		try
		{
			// A missing or malformed origin throws here and falls into the catch below.
			var origin = new Uri(_paths.Settings.Authentication.ApiOrigin);
			// Because the path starts with "/", it replaces any path on the origin. An empty path
			// yields the origin itself.
			var uri = new Uri(origin, path);
			// A non-HTTPS scheme or embedded credentials are turned into an exception, so they
			// reach the same failure message as a bad origin.
			if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
				throw new ArgumentException();
			Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
		}
		catch (Exception)
		{
			AuthMessage = "Ссылка сайта недоступна.";
		}
	}
}
