/*
 * Checks installed game files, turns the account's ban, join and download permissions into status
 * text and command availability, and picks which signed client package to offer.
 * RefreshClientAccessAsync and RefreshClientManifestAsync update `_accounts.ClientAccess` and
 * `_playerClientPackage`, with throttling. They then call NotifyClientAccess, which re-raises
 * change notifications for every computed property and command that reads that state.
 * VerifyClientAsync sets and clears IsBusy, and both refresh methods skip their network reads
 * while it is set. The constructor chooses default services and player-installation settings, and
 * InitializeAsync runs startup only once.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Shell;
using Garvira.Desktop.Shared;
using Garvira.Desktop.UI;
using Garvira.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Returns without touching any state when downloads are paused or another operation is
    /// running. The linked source is cancelled by `_closing` as well as by its own timer. The
    /// 10-minute limit applies while the session is checked and in the developer path; the player
    /// path replaces it once the manifest is verified.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanVerifyClient))]
    private async Task VerifyClientAsync()
    {
        if (!GameDownloadsEnabled)
        {
            Notice = GameDownloadsPausedMessage;
            return;
        }
        if (IsBusy)
        {
            return;
        }
        using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        cancellation.CancelAfter(TimeSpan.FromMinutes(10));
        // Storing this run's source lets the progress callback below tell its own reports apart
        // from those of an earlier or later run; the finally block clears it again.
        _verificationCancellation = cancellation;
        IsVerifying = true;
        IsBusy = true;
        TransferPercent = 0;
        UpdateProgress = "Подготовка проверки файлов...";
        Logs.Append("Начата проверка файлов игры.");
        try
        {
            // A false result returns through the finally block, so the busy and verifying flags
            // are still reset.
            if (!await EnsureSessionAsync())
            {
                return;
            }
            SignedArtifact envelope = CatalogClientPackage
                ?? throw new InvalidOperationException("Подписанный пакет игры недоступен.");
            string source = _updates.Source;
            string clientRoot = _paths.ClientRoot;
            // Reports are dropped once this run's source is no longer the current one or has been
            // cancelled. This stops a late throttled report from overwriting the final or
            // cancellation message written below.
            ThrottledProgress<VerificationStatus> progress = new(new Progress<VerificationStatus>(status =>
            {
                if (!ReferenceEquals(_verificationCancellation, cancellation) ||
                    cancellation.IsCancellationRequested)
                {
                    return;
                }
                TransferPercent = status.Percent;
                UpdateProgress = status.Message;
            }));
            // Developer installs verify against the profile workspace and the update source on a
            // worker thread. Player installs first check the envelope's signature against the
            // embedded string and then verify only the installed files.
            if (IsDeveloperInstallation)
            {
                await Task.Run(() => ClientVerificationService.VerifyAsync(
                    _paths.Profiles.WorkspaceRoot,
                    envelope,
                    source,
                    clientRoot,
                    progress,
                    cancellation.Token), cancellation.Token);
            }
            else
            {
                UpdateArtifact manifest = SignedUpdate.Verify(
                    envelope,
                    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==");
                // CancelAfter on a live source reschedules its timer, so the budget derived from
                // the manifest now counts from this point instead of the 10-minute limit.
                cancellation.CancelAfter(GamePackageBudget.VerificationTimeout(manifest));
                await ClientVerificationService.VerifyInstalledAsync(
                    envelope,
                    clientRoot,
                    progress,
                    cancellation.Token);
            }
            UpdateProgress = "Файлы игры проверены.";
            TransferPercent = 100;
            Logs.Append(UpdateProgress);
        }
        catch (OperationCanceledException)
        {
            TransferPercent = 0;
            // Cancellation caused by `_closing` leaves the message empty. A timeout also arrives
            // here as OperationCanceledException, so it shows the same retry text as a user
            // cancel.
            UpdateProgress = _closing.IsCancellationRequested ? "" : "Проверка отменена. Можно играть или повторить проверку.";
            Logs.Append("Проверка файлов отменена.");
        }
        catch (Exception exception)
        {
            // Any other failure, including a bad signature or a missing package, shows its
            // exception message as the progress text and in the log.
            TransferPercent = 0;
            UpdateProgress = exception.Message;
            Logs.Append("Проверка файлов: " + exception.Message);
        }
        finally
        {
            _verificationCancellation = null;
            IsVerifying = false;
            IsBusy = false;
        }
    }
    /// <summary>
    /// Computed from `_joinRefusedAt`, not a stored flag. Setting it true stamps the current UTC
    /// time, and reading it gives true only for the next minute. For example, a refusal set at time
    /// t reads true until t+60s and then expires without any reset.
    /// </summary>
    private bool _joinRefusedBySite
    {
        get => _joinRefusedAt is { } at && DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(1);
        set => _joinRefusedAt = value ? DateTimeOffset.UtcNow : null;
    }

    /// <summary>
    /// Banned is a nullable bool compared with true, so an unknown value counts as not banned;
    /// developer installs are never treated as banned.
    /// </summary>
    private bool AccountBanned => !IsDeveloperInstallation && _accounts.ClientAccess.Banned == true;

    /// <summary>
    /// Only an explicit JoinAllowed of false closes joining; null (not yet known) leaves it open
    /// unless a ban or a recent site refusal applies.
    /// </summary>
    private bool JoinClosed => !IsDeveloperInstallation &&
        (AccountBanned || _accounts.ClientAccess.JoinAllowed == false || _joinRefusedBySite);

    private string JoinClosedMessage => AccountBanned
        ? "Ваш аккаунт заблокирован в игре. Обратитесь к администрации."
        : "Вход в игру для вашего аккаунта пока закрыт. Обратитесь к администрации.";

    /// <summary>
    /// The order of checks sets priority. A ban message shows even with no files installed, but a
    /// closed join is reported only once files exist, because before that the download notices
    /// matter more. Installed files with open joining give no notice. Otherwise paused downloads
    /// outrank the per-permission text, and Allowed with a published build falls to the default
    /// null.
    /// </summary>
    public string AccessNotice
    {
        get
        {
            if (IsDeveloperInstallation || !HasSession)
            {
                return null;
            }
            if (AccountBanned || HasClientFiles && JoinClosed)
            {
                return JoinClosedMessage;
            }
            if (HasClientFiles)
            {
                return null;
            }
            if (!GameDownloadsEnabled)
            {
                return GameDownloadsPausedMessage;
            }
            return _accounts.ClientAccess is { } access
                ? access.Permission switch
            {
                ClientDownloadPermission.Denied => "Скачивание игры для вашего аккаунта закрыто. Обратитесь к администрации.",
                ClientDownloadPermission.Unavailable => "Не удалось связаться с сайтом. Проверяем ещё раз…",
                ClientDownloadPermission.Unconfirmed => "Проверяем доступ вашего аккаунта…",
                ClientDownloadPermission.Allowed when !access.PublicationAvailable => "Скачать игру пока нельзя: её ещё не выложили на сайт.",
                _ => null
            }
            : null;
        }
    }

    /// <summary>
    /// A ban outranks every permission. Unconfirmed, and a missing access record, fall through to
    /// the session-based text at the end. An Allowed account whose build is published but whose
    /// downloads are disabled takes the second Allowed arm.
    /// </summary>
    public string ClientDownloadStatus
    {
        get
        {
            if (IsDeveloperInstallation)
            {
                return "";
            }
            if (_accounts.ClientAccess is { } access)
            {
                if (access.Banned == true)
                {
                    return "Аккаунт заблокирован в игре";
                }
                string? status = access.Permission switch
                {
                    ClientDownloadPermission.Denied => "Скачивание игры для вашего аккаунта закрыто",
                    ClientDownloadPermission.Unavailable => "Не удалось связаться с сайтом, проверяем ещё раз",
                    ClientDownloadPermission.Allowed when access.PublicationAvailable && GameDownloadsEnabled => "Скачивание игры разрешено",
                    ClientDownloadPermission.Allowed => "Скачивание разрешено, но игра ещё не выложена на сайт",
                    _ => null
                };
                if (status is not null)
                {
                    return status;
                }
            }

            return HasSession ? "Проверяем доступ вашего аккаунта" : "Войдите в аккаунт GARVIRA";
        }
    }

    /// <summary>
    /// Reads LastClientAccess, not ClientAccess, and yields only the strings "Allowed", "Denied" or
    /// "Unknown", since nameof gives the enum member names. Unavailable and Unconfirmed both map to
    /// "Unknown".
    /// </summary>
    public string DownloadAccessState =>
        IsDeveloperInstallation ? nameof(ClientDownloadPermission.Allowed) :
        !HasSession ? "Unknown" :
        _accounts.LastClientAccess is not { } access ? "Unknown" :
        access.Banned == true || access.Permission == ClientDownloadPermission.Denied
            ? nameof(ClientDownloadPermission.Denied)
            : access.Permission == ClientDownloadPermission.Allowed
                ? nameof(ClientDownloadPermission.Allowed)
                : "Unknown";

    /// <summary>
    /// Like DownloadAccessState, but driven by the three-state JoinAllowed: false gives Denied,
    /// true gives Allowed, and null gives Unknown unless the account is banned.
    /// </summary>
    public string GameAccessState =>
        IsDeveloperInstallation ? nameof(ClientDownloadPermission.Allowed) :
        !HasSession ? "Unknown" :
        _accounts.LastClientAccess is not { } access ? "Unknown" :
        access.Banned == true || access.JoinAllowed == false
            ? nameof(ClientDownloadPermission.Denied)
            : access.JoinAllowed == true
                ? nameof(ClientDownloadPermission.Allowed)
                : "Unknown";

    /// <summary>
    /// The Denied text comes from JoinClosedMessage, which reads the current ClientAccess to choose
    /// between the ban and the closed-join wording.
    /// </summary>
    public string GameAccessHint =>
        GameAccessState switch
        {
            nameof(ClientDownloadPermission.Allowed) => "Вход в игру для вашего аккаунта открыт",
            nameof(ClientDownloadPermission.Denied) => JoinClosedMessage,
            _ => "Проверяем доступ к игре"
        };

    private bool CanUseClientDownloads => IsDeveloperInstallation || _accounts.ClientAccess.CanDownload;

    /// <summary>
    /// Developer installs take the package from the update checker's catalog; player installs use
    /// the manifest read from the site, which is null until RefreshClientManifestAsync succeeds.
    /// </summary>
    private SignedArtifact? CatalogClientPackage =>
        IsDeveloperInstallation ? _updates.CatalogClientPackage : _playerClientPackage;

    /// <summary>
    /// For players a package is offered when no files are installed, when ClientVersion does not
    /// parse, or when the signed manifest's version is higher. For example, local 1.2.0 against
    /// manifest 1.3.0 returns the package, while 1.2.0 against 1.2.0 returns null. The signature is
    /// verified again on every read of this property.
    /// </summary>
    private SignedArtifact? ClientUpdatePackage
    {
        get
        {
            if (!IsDeveloperInstallation)
            {
                return _playerClientPackage is { } envelope
                    && (!HasClientFiles || !Version.TryParse(ClientVersion, out Version? local)
                        || Version.Parse(SignedUpdate.Verify(envelope,
                            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==").Version) > local)
                        ? _playerClientPackage
                        : null;
            }
            return _updates.ClientPackage;
        }
    }

    /// <summary>
    /// The access properties are computed on read and not stored, so every one that depends on the
    /// access state or the package must be re-announced here, along with the primary state and the
    /// install and play commands.
    /// </summary>
    private void NotifyClientAccess()
    {
        OnPropertyChanged(nameof(ClientDownloadStatus));
        OnPropertyChanged(nameof(DownloadAccessState));
        OnPropertyChanged(nameof(GameAccessState));
        OnPropertyChanged(nameof(GameAccessHint));
        OnPropertyChanged(nameof(AccessNotice));
        OnPropertyChanged(nameof(TransferStageCaption));
        NotifyPrimaryState();
        NotifyInstallCommands();
        PlayCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// MinValue makes the next RefreshClientAccessAsync call bypass its 10-second throttle;
    /// dropping the package forces the manifest to be read again.
    /// </summary>
    private void ResetClientAccess()
    {
        _lastClientAccessCheck = DateTimeOffset.MinValue;
        _playerClientPackage = null;
        NotifyClientAccess();
    }

    /// <summary>
    /// Skips the network read for developer installs, with no session, while busy, or within 10
    /// seconds of the last check, but still re-announces state. The timestamp is written before the
    /// await, so calls that overlap inside that window are skipped.
    /// </summary>
    private async Task RefreshClientAccessAsync()
    {
        if (IsDeveloperInstallation || !HasSession || IsBusy ||
            DateTimeOffset.UtcNow - _lastClientAccessCheck < TimeSpan.FromSeconds(10))
        {
            NotifyClientAccess();
            return;
        }

        _lastClientAccessCheck = DateTimeOffset.UtcNow;
        await _accounts.ReadClientAccessAsync(_closing.Token);
        // Revoked download permission discards any cached manifest so no stale package stays
        // installable.
        if (!_accounts.ClientAccess.CanDownload)
        {
            _playerClientPackage = null;
        }

        // An explicit site confirmation ends the one-minute refusal window early.
        if (_accounts.ClientAccess.JoinAllowed == true)
        {
            _joinRefusedBySite = false;
        }
        NotifyClientAccess();
    }

    /// <summary>
    /// The one-minute throttle applies only while a package is cached, so a missing package is
    /// retried on every call. Cancellation from `_closing` propagates to the caller. Any other
    /// failure, including other cancellations, clears the package.
    /// </summary>
    private async Task RefreshClientManifestAsync()
    {
        if (IsDeveloperInstallation)
        {
            return;
        }
        if (!GameDownloadsEnabled || !HasSession)
        {
            _playerClientPackage = null;
            NotifyClientAccess();
            return;
        }
        if (IsBusy)
        {
            NotifyClientAccess();
            return;
        }
        if (_playerClientPackage is not null &&
            DateTimeOffset.UtcNow - _lastManifestCheck < TimeSpan.FromMinutes(1))
        {
            NotifyClientAccess();
            return;
        }

        _lastManifestCheck = DateTimeOffset.UtcNow;
        try
        {
            _playerClientPackage = await _accounts.ReadClientManifestAsync(_closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            _playerClientPackage = null;
            // The message appears only when no game files are installed, so an existing install is
            // not shown a download warning.
            UpdateProgress = HasClientFiles
                ? ""
                : "Скачивание игры с сайта пока не открыто.";
        }
        NotifyClientAccess();
    }

    [ObservableProperty] private string _loginName = "";
    [ObservableProperty] private string _twoFactorCode = "";
    [ObservableProperty] private bool _trustDevice = true;
    [ObservableProperty] private string _accountName = "";
    [ObservableProperty] private string _authMessage = "";
    [ObservableProperty] private string _clientPackageSize = "-";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameUpdateNotice))]
    [NotifyPropertyChangedFor(nameof(TransferStageCaption))]
    private string _availableClientVersion = "-";
    [ObservableProperty] private string _downloadCaption = "СКАЧАТЬ";
    /// <summary>
    /// Its token is passed to the account reads and linked into verification; the catch blocks
    /// treat its cancellation as the launcher closing.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    public OperationViewModel Operation { get; } = new();
    public LogViewModel Logs { get; } = new();
    private string _installingProduct = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferStageCaption))]
    private string _updateProgress = "";
    [ObservableProperty] private string _launcherInstallMessage = "";
    [ObservableProperty] private string _endpoint = "127.0.0.1:7777";
    [ObservableProperty] private string _serverStatus = "Проверка сервера";
    [ObservableProperty] private string _serverResponse = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerStateCaption))]
    [NotifyPropertyChangedFor(nameof(WorldStateWord))]
    [NotifyPropertyChangedFor(nameof(WorldStateLine))]
    [NotifyPropertyChangedFor(nameof(OnlineCaption))]
    private string _serverState = "Unknown";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferStageCaption))]
    private string _clientStatus = "Проверка клиента";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameVersionCaption))]
    [NotifyPropertyChangedFor(nameof(FooterDetailCaption))]
    private string _clientVersion = "-";
    [ObservableProperty] private string _updateStatus = "Проверка обновлений";
    [ObservableProperty] private string _latestVersion = "-";
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _lastCheck = "-";
    [ObservableProperty] private string _diagnostics = "";
    [ObservableProperty] private string[] _releaseNotes = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameActionCaption))]
    private string _playCaption = "ИГРАТЬ";
    [ObservableProperty] private string _profileCaption = "Локальный тест";
    public bool AutomaticLocalClientUpdatesEnabled { get; set; } = true;
    [ObservableProperty] private string _moveGameProgress = "";
    [ObservableProperty] private string _gameDirectoryChoice = "";
    [ObservableProperty] private string _gameDirectoryError = "";
    public ObservableCollection<LauncherNewsItem> NewsItems { get; } = [];
    [ObservableProperty] private string _newsStatus = "Загрузка новостей…";
    [ObservableProperty] private string _transferSizeCaption = "";
    [ObservableProperty] private string _transferSpeedCaption = "";
    private string _transferVersion = "";
    private string _installStageCaption = "";
    private string _launchStage = "";
    public bool AutomaticSelfUpdateEnabled { get; set; } = true;
    [ObservableProperty] private string _selfUpdateCaption = "";
    [ObservableProperty] private string _gameDiskCaption = "";
    [ObservableProperty] private string _gameFilesCaption = "Файлы ещё не проверялись";
    [ObservableProperty] private string _gameFilesDetails = "";
    [ObservableProperty] private string _gameFilesState = "";
    [ObservableProperty] private string _supportLogMessage = "";
    [ObservableProperty] private string _sharingFooterState = "Unknown";
    [ObservableProperty] private string _sharingFooterText = "ждёт скачивающих";
    [ObservableProperty] private string _sharingFooterTip = "Раздаёте одновременно: 0 игрокам\nОтдано за сеанс: 0 МБ";
    private readonly Queue<(long, long)> _sharingSamples = new();
    [ObservableProperty] private string _sharingState = "Раздача выключена.";
    /// <summary>
    /// Ordinal comparison makes the keys case-sensitive and independent of culture.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _snoozedOffers = new(StringComparer.Ordinal);
    [ObservableProperty] private string _updateOfferTitle = "";
    [ObservableProperty] private string _updateOfferText = "";
    [ObservableProperty] private string[] _updateOfferNotes = [];
    [ObservableProperty] private string _updateOfferCurrent = "";
    [ObservableProperty] private string _updateOfferNext = "";
    [ObservableProperty] private string _updateOfferAccept = "ОБНОВИТЬ";
    /// <summary>
    /// Every optional dependency falls back to a default implementation, which lets callers
    /// substitute their own. Player installations also get an admission client and a public server
    /// monitor, and their endpoint and profile caption are replaced.
    /// </summary>
    public LauncherViewModel(LauncherPaths paths, LauncherAccountService? accounts = null,
        Func<OwnedProcess, CancellationToken, Task>? waitForGameWindow = null,
        PublicAdmissionClient? publicAdmission = null,
        Func<CancellationToken, IProgress<OperationUpdate>, IProgress<string>?, Task>? prepareLocalClient = null,
        TimeProvider? localUpdateClock = null)
    {
        _paths = paths;
        Logs.FilePath = Path.Combine(paths.LogsDirectory, "launcher.log");
        Logs.Append("GARVIRA Launcher " + paths.CurrentVersion + " запущен.");
        _prepareLocalClient = prepareLocalClient
            ?? new CurrentGameBuildService(paths).EnsureLatestAsync;
        _localUpdateClock = localUpdateClock ?? TimeProvider.System;
        _probe = new LocalServerProbe(paths.Profiles);
        if (paths.Settings.PlayerInstallation)
        {
            _publicAdmission = publicAdmission ?? new PublicAdmissionClient();
            _publicServer = new PublicServerMonitor(_publicAdmission);
            Endpoint = "https://play.example";
            ProfileCaption = "GARVIRA Online";
        }
        _updates = new LauncherUpdateChecker(paths);
        // Captures the dispatcher of the thread that constructs the view model.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _waitForGameWindow = waitForGameWindow ?? ((client, token) =>
            GameWindowWaiter.WaitAsync(client, TimeSpan.FromSeconds(60), token));
        _accounts = accounts ?? new LauncherAccountService(paths.Settings.Authentication,
            Path.Combine(paths.LauncherRoot, "user-state"), null, new LauncherPresenceService(null, null), null, null);
        _publicGame = new PublicGameLaunchService(paths, _accounts);
        LoginName = _accounts.SavedNickname;
        RememberAccount = _accounts.SavedRemember;
        Settings = new ProfileEditor(paths.Profiles);
        if (!paths.GameDownloadsEnabled)
        {
            DownloadCaption = "СКАЧАТЬ";
        }
        LauncherVersion = paths.CurrentVersion;
        // The settings warning takes precedence over the profile recovery warning; with neither,
        // the notice is empty.
        Notice = paths.SettingsWarning ?? paths.Profiles.RecoveryWarning ?? "";
        // A change of operation stage marks the status text as older than the operation, so the
        // transfer caption is recomputed.
        Operation.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OperationViewModel.Stage))
            {
                _statusNewerThanOperation = false;
                OnPropertyChanged(nameof(TransferStageCaption));
            }
        };
        RequestGameDirectoryIfMissing();
    }

    public ProfileEditor Settings { get; }
    public string LauncherVersion { get; }
    public string ClientRoot => _paths.ClientRoot;
    public string LogsDirectory => _paths.LogsDirectory;

    public event Action? MinimizeRequested;
    public event Action? UpdateExitRequested;
    public event Action<string, string>? ToastRequested;

    public bool CanInstallLauncher => !IsBusy && _updates.LauncherPackage is not null;

    public bool CanInstallPanel => !IsBusy && _updates.ServerPanelPackage is not null;
    public bool GameDownloadsEnabled => _paths.GameDownloadsEnabled;
    /// <summary>
    /// Developer installs also require the local server not to be ready. Either an update package
    /// must exist, or the game must be absent with a catalog package available.
    /// </summary>
    public bool CanInstallClient => GameDownloadsEnabled && CanUseClientDownloads && HasSession && _accounts.Current is not null && !IsBusy && !ClientRunning &&
        (IsDeveloperInstallation ? !ServerReady : true) &&
        (ClientUpdatePackage is not null || (!HasClientFiles && CatalogClientPackage is not null));

    public string ServerStateCaption => "Игровой мир: " + WorldStateWord;

    public string WorldStateWord => ServerState switch
    {
        "Online" => "Онлайн",
        "Offline" => "Офлайн",
        _ => "проверка…"
    };

    public string WorldStateLine => ServerState switch
    {
        "Online" => "Онлайн",
        "Offline" => "Офлайн",
        _ => "Проверка…"
    };

    /// <summary>
    /// When a player count is known it is combined with its plural form; for example, 21 gives "21
    /// игрок".
    /// </summary>
    public string OnlineCaption => ServerState switch
    {
        "Online" when WorldPlayers is { } players => players + " " + PlayersWord(players),
        "Online" => "мир работает",
        "Offline" => "мир выключен",
        _ => "проверка…"
    };

    /// <summary>
    /// Applies the Russian plural rule to `count`. Endings 11–14 always take the genitive plural;
    /// otherwise a last digit of 1 is singular, 2–4 the paucal form, and the rest plural. For
    /// example, 112 gives lastTwo 12 and "игроков", while 3 gives "игрока". Negative counts have
    /// negative remainders in C# and fall to "игроков".
    /// </summary>
    internal static string PlayersWord(int count)
    {
        int lastTwo = count % 100;
        if (lastTwo >= 11 && lastTwo <= 14)
        {
            return "игроков";
        }
        return (count % 10) switch
        {
            1 => "игрок",
            2 or 3 or 4 => "игрока",
            _ => "игроков"
        };
    }

    /// <summary>
    /// Shows the version only when files are present and the version is neither "-" nor empty.
    /// </summary>
    public string GameVersionCaption =>
        !HasClientFiles || ClientVersion is "-" or "" ? "не установлена" : ClientVersion;

    /// <summary>
    /// An executable without a recognised client is reported as damaged. A recognised client
    /// without the release marker file counts as unverified. With no client, the text depends on
    /// whether downloads are enabled.
    /// </summary>
    private string PlayerClientStatus(bool executableExists, string root)
    {
        if (executableExists && !_hasClient)
        {
            return "Файлы игры повреждены. Установите игру заново.";
        }
        return !_hasClient || File.Exists(Path.Combine(root, "garvira-release.json"))
            ? _hasClient ? "Игра готова к запуску"
                : GameDownloadsEnabled ? "Игра готова к скачиванию" : "Игра пока недоступна для скачивания"
            : "Эта копия игры не проверена. Установите игру через лаунчер.";
    }

    /// <summary>
    /// Player installs also need the release marker file, which is checked on disk each time this
    /// is evaluated; developer installs skip that check.
    /// </summary>
    public bool CanPlay() => HasSession && _accounts.Current is not null && _hasClient && !ClientRunning && !IsBusy && !JoinClosed &&
        (IsDeveloperInstallation ? true : File.Exists(Path.Combine(_paths.ClientRoot, "garvira-release.json")));
    public int? ClientProcessId => _client?.ProcessId;
    public bool IsClientAlive => _client?.HasRunningProcess == true;

    /// <summary>
    /// The ??= stores the first task, so repeated calls share one run, and its result or fault
    /// stays cached.
    /// </summary>
    public Task InitializeAsync()
    {
        return _initialization ??= InitializeCoreAsync();
    }

    private async Task InitializeCoreAsync()
    {
        // When the game directory still has to be chosen, startup ends here and account
        // initialization is not run by this cached task.
        if (RequestGameDirectoryIfMissing())
        {
            return;
        }

        await InitializeAccountCoreAsync();
    }
}
