/*
 * Drives the launcher's home screen from the view model: derived captions and progress values for
 * the primary button, the client download shown as one progress bar, watching the game install,
 * news carousel commands, the public game launch, launcher self-update and the local file check.
 * Most state lives in observable properties and private fields shared across the class, and each
 * helper that changes them raises change notifications for the derived properties that read them.
 * Background work (install watching, transfer progress, launch progress, news loading) uses
 * generation counters or token checks so that late results from an older run are dropped. Long
 * operations set IsBusy for their whole run, and many guards here and in the command CanExecute
 * methods key on it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garvira.Desktop.Shared;
using System.Buffers;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Threading;
using Garvira.Launcher.Services;
namespace Garvira.Launcher.ViewModels;
public partial class LauncherViewModel : ObservableObject
{
    //статус входа
    public string AccountConnectionLabel => HasSession
                                          ? "В сети"
                                          : "Не в сети";

    //иконки кнопок
    public string PauseTransferIcon => IsTransferPaused
                                      ? "\uE768"
                                      : "\uE769";
    public string PauseTransferHint => IsTransferPaused ? "Продолжить загрузку" : "Приостановить загрузку";
    //0-100 шкала
    public double HomeProgressPercent => IsBusy || IsClientTransferActive ? TransferPercent: (HasClientFiles && ClientUpdatePackage == null ? 100 : 0);
    public bool ShowHomeProgress => IsBusy || IsClientTransferActive;
    /// <summary>
    /// True only while busy with no measurable percent: not a client transfer, not verifying, not
    /// an install with a read percent, and not a launch file check that reports a percent.
    /// </summary>
    public bool TransferIndeterminate => IsBusy && !IsClientTransferActive && !IsVerifying && (!_installingGame || _installPercent == null) && _launchCheckPercent == null;
    //есть ли причины блокировки
    public string PrimaryDisabledReason => IsDeveloperInstallation ? null
        : !HasSession ? "Войдите в аккаунт GARVIRA." : ClientRunning ? "Игра уже запущена."
        : IsBusy ? "Подождите: лаунчер выполняет текущую операцию."
        : AccessNotice is { } accessNotice ? accessNotice
        : !HasClientFiles ? "Игра пока не установлена." : null;
    /// <summary>
    /// Raises change notifications for the computed properties that depend on busy, transfer and
    /// access state, because they have no backing fields of their own to raise them.
    /// </summary>
    private void NotifyPrimaryState()
    {
        OnPropertyChanged(nameof(HomeProgressPercent));
        OnPropertyChanged(nameof(TransferIndeterminate)); OnPropertyChanged(nameof(PrimaryDisabledReason));
        OnPropertyChanged(nameof(FooterDetailCaption)); OnPropertyChanged(nameof(ShowHomeProgress)); NotifyHomeMessage(); UpdateSharing();
    }
    //единая шкала игрового клиента:
    //скачать | установить | проверить
    public string TransferStageCaption => IsTransferPaused
        ? (_transferIsUpdate ? "Обновление приостановлено" : "Скачивание приостановлено")
        : IsClientTransferActive ? (_transferIsUpdate ? "Обновление игрового клиента до " + _transferVersion : "Скачивание игрового клиента")
        : IsBusy ? UpdateProgress
        : AccessNotice ?? GameUpdateNotice
        ?? (Operation.HasOperation && !_statusNewerThanOperation ? Operation.Stage : ClientStatus);
    /// <summary>
    /// Null unless downloads are enabled, the game is installed, an update package exists and the
    /// available version is known; a version of "-" counts as unknown.
    /// </summary>
    public string GameUpdateNotice => GameDownloadsEnabled && HasClientFiles && ClientUpdatePackage != null
                                      && AvailableClientVersion != "-"
        ? "Вышло обновление игры " + AvailableClientVersion
        : null;
    //строка под шкалой на главной
    public string FooterDetailCaption =>
             IsClientTransferActive
        ? string.Join(" · ", new[] { TransferSizeCaption, TransferSpeedCaption }.Where(p => p.Length > 0))
        : _installingGame
        ? "Шаг 2 из 2: установка" + (_installStageCaption.Length == 0
            ? "" : " · " + _installStageCaption)
          + ". Можно закрыть лаунчер — скачанное не пропадёт."
        : !HasClientFiles ? "Игра не установлена"
        : GameUpdateNotice != null
            ? "Установлена " + ClientVersion + " · нажмите «Обновить»" : "";

    //ход установки считывается из файла, а не изображается по часам
    private void SetInstallingGame(bool value, string version = null)
    {
        // Resetting the caption and percent on every call keeps a new install, or the idle state,
        // from showing the previous install's last reading.
        _installingGame = value;
        _installStageCaption = "";
        _installPercent = null;
        // Any earlier watcher is cancelled before a new one starts, so at most one loop polls the
        // progress file.
        _installWatch?.Cancel(); _installWatch?.Dispose(); _installWatch = null;
        if (value)
        {
            // Linked to _closing, so the watcher also stops when the launcher closes.
            _installWatch = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            // Fire-and-forget: the loop runs until SetInstallingGame(false) or shutdown cancels
            // its token.
            _ = WatchInstallationAsync(version ?? "", _installWatch.Token);
        }
        OnPropertyChanged(nameof(FooterDetailCaption));
        OnPropertyChanged(nameof(TransferIndeterminate));
    }
    private async Task WatchInstallationAsync(string version, CancellationToken token)
    {
        var path = GameInstallationLayout.ProgressPath(_paths.LauncherRoot, _paths.ClientRoot);
        // A stale progress file from an earlier install is removed first, so the first reading
        // belongs to this install. A locked or denied delete is ignored.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The file is read on a pool thread once a second. A null report (no file yet, or
                // nothing readable) leaves the current values unchanged.
                var report = await Task.Run(() => InstallProgressReport.Read(path), token);
                if (report != null && !token.IsCancellationRequested)
                {
                    _installStageCaption = report.Caption;
                    _installPercent = report.OverallPercent;
                    TransferPercent = report.OverallPercent;
                    // For example, OverallPercent 42.6 with version "1.4" gives "Установка игры
                    // 1.4… (43%)", since the "0" format rounds.
                    UpdateProgress = "Установка игры " + version + "… (" + report.OverallPercent.ToString("0") + "%)";
                    OnPropertyChanged(nameof(FooterDetailCaption));
                    OnPropertyChanged(nameof(TransferIndeterminate));
                }
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
            catch (OperationCanceledException) { break; }
        }
    }
    /// <summary>
    /// Called when the installed or available client version changes, since all four properties
    /// read those versions.
    /// </summary>
    private void NotifyGameVersionState()
    {
        OnPropertyChanged(nameof(GameUpdateNotice)); OnPropertyChanged(nameof(HomeProgressPercent));
        OnPropertyChanged(nameof(TransferStageCaption)); OnPropertyChanged(nameof(FooterDetailCaption));
    }
    //пауза: не стираем то, что уже скачано
    [RelayCommand(CanExecute = nameof(IsClientTransferActive))]
    private void ToggleTransferPause()
    {
        // The command can fire with no control object, so that case is ignored.
        if (_clientTransfer == null) return;
        if (_clientTransfer.IsPaused) _clientTransfer.Resume(); else _clientTransfer.Pause();
        // The flag is read back from the control rather than toggled locally, so it cannot drift
        // from the real state.
        IsTransferPaused = _clientTransfer.IsPaused;
        // The progress callback leaves the speed empty while paused, but the last caption shown
        // would otherwise stay on screen.
        if (IsTransferPaused) TransferSpeedCaption = "";
    }
    [RelayCommand(CanExecute = nameof(IsClientTransferActive))]
    private void CancelClientTransfer() => _clientTransferCancellation?.Cancel();
    [RelayCommand]
    private void ShowPresentationSettings() => OpenSettings();
    [RelayCommand]
    private void OpenAccountProfile() => OpenPresentationUrl("/profile/");
    /// <summary>
    /// The target goes through LauncherNewsClient.SafeDestination and is opened by the shell. Any
    /// failure, including from that method, becomes a notice instead of an exception.
    /// </summary>
    private void OpenPresentationUrl(string value)
    {
        try
        {
            Process.Start(new ProcessStartInfo(
                LauncherNewsClient.SafeDestination(value).AbsoluteUri)
            { UseShellExecute = true });
        }
        catch (Exception) { Notice = "Не удалось открыть страницу. Повторите попытку."; }
    }
    /// <summary>
    /// Only items now in the carousel qualify, so an item held from before a refresh is refused.
    /// </summary>
    private bool CanOpenNews(LauncherNewsItem item) => item != null && NewsItems.Contains(item);
    // Launcher release articles open inside the launcher. Any other link
    // uses the default browser.
    [RelayCommand(CanExecute = nameof(CanOpenNews))]
    private void OpenNews(LauncherNewsItem item)
    {
        if (!CanOpenNews(item)) return;
        // Launcher release items open in the in-app article view; every other item goes to the
        // browser through OpenPresentationUrl.
        if (item.News.IsLauncherRelease) { OpenedNews = item; NewsArticleOpen = true; return; }
        OpenPresentationUrl(item.News.Url.AbsoluteUri);
    }
    [RelayCommand]
    private void CloseNewsArticle() => NewsArticleOpen = false;
    [RelayCommand]
    private void SelectNews(LauncherNewsItem item)
    {
        if (item == null || !NewsItems.Contains(item)) return;
        FeaturedNews = item;
        // Exactly one item ends up marked Selected, matched by reference, so items with equal
        // content are still told apart.
        foreach (var news in NewsItems) news.Selected = ReferenceEquals(news, item);
    }
    [RelayCommand]
    private void NextNews()
    {
        if (NewsItems.Count == 0) return;
        // Wraps around. IndexOf gives -1 when nothing is featured, so the first item is chosen;
        // from the last of 4 items, (3 + 1) % 4 = 0.
        SelectNews(NewsItems[(NewsItems.IndexOf(FeaturedNews) + 1) % NewsItems.Count]);
    }
    [RelayCommand]
    private void PreviousNews()
    {
        if (NewsItems.Count == 0) return;
        // Count is added before subtracting 1 so the index never goes negative. From index 0 of 4
        // items, (0 + 4 - 1) % 4 = 3, the last item.
        SelectNews(NewsItems[(NewsItems.IndexOf(FeaturedNews) + NewsItems.Count - 1)
            % NewsItems.Count]);
    }
    public async Task RefreshNewsAsync(LauncherNewsClient client = null)
    {
        // Each call takes a new generation number and keeps it, so later code can tell whether a
        // newer call has started since.
        int generation = ++_newsGeneration;
        try
        {
            var news = await (client
                ?? new LauncherNewsClient(NewsHttp))
                .ReadAsync(_closing.Token);
            // A read that finished just as the launcher closed still stops here, before the UI
            // collections are touched.
            _closing.Token.ThrowIfCancellationRequested();
            // Manual refresh and automatic startup can overlap. Only the newest request
            // is allowed to replace the carousel, which prevents an older slow response
            // from displacing the refreshed content.
            if (generation != _newsGeneration) return;
            NewsItems.Clear();
            foreach (var item in news) NewsItems.Add(new LauncherNewsItem(item));
            // The featured item and any open article belonged to the old list, so both are reset
            // before the new first item is selected.
            FeaturedNews = null; CloseNewsArticle();
            SelectNews(NewsItems.FirstOrDefault());
            NewsStatus = NewsItems.Count == 0 ? "Новости скоро появятся" : "";
            OnPropertyChanged(nameof(NewsRows)); OnPropertyChanged(nameof(HasNews));
            // CanOpenNews depends on membership in NewsItems, which has just changed.
            OpenNewsCommand.NotifyCanExecuteChanged();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception)
        {
            // A failed stale request must not overwrite the status of a newer one.
            if (generation == _newsGeneration) NewsStatus = "Не удалось загрузить новости";
        }
    }
    private void BeginClientTransfer(string version, CancellationToken token)
    {
        // Progress<T> callbacks can arrive after the transfer has ended. The captured generation
        // lets them tell that they belong to a finished transfer.
        int generation = ++_clientTransferGeneration;
        // The install state at start decides the wording: installed files mean an update,
        // otherwise a first download.
        _transferVersion = version; _transferIsUpdate = HasClientFiles;
        _clientTransferCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        _clientTransfer = new ClientTransferControl(new Progress<ClientTransferProgress>(p =>
        {
            if (generation != _clientTransferGeneration || !IsClientTransferActive) return;
            // Received is shown without a unit and Total with one, and both use the unit picked by
            // total, for example "512,0 из 800,0 МБ".
            TransferSizeCaption = SizeCaption(p.Received, p.Total, false) + " из " + SizeCaption(p.Total, p.Total);
            TransferSpeedCaption = IsTransferPaused ? "" : SpeedCaption(p.BytesPerSecond) + RemainingCaption(p.Total - p.Received, p.BytesPerSecond);
        }));
        // Captions from any earlier transfer are cleared before the new one reports.
        TransferSizeCaption = TransferSpeedCaption = "";
        IsTransferPaused = false; IsClientTransferActive = true;
    }
    // How long the rest takes at the current speed. Nothing is shown while the
    // speed is below 1 KB/s or nothing is left
    internal static string RemainingCaption(long bytes, double bytesPerSecond)
    {
        // Below 1024 bytes per second, or with nothing left, no estimate is shown.
        if (bytesPerSecond < 1024 || bytes <= 0) return "";
        // Capped at 30 days so that a very slow but allowed speed still yields a TimeSpan the
        // formatting below can handle.
        var left = TimeSpan.FromSeconds(Math.Min(bytes / bytesPerSecond,
            TimeSpan.FromDays(30).TotalSeconds));
        // For example, 3 GiB left at 10 MiB/s is 307.2 s, which is 5.12 minutes, so "5 мин". 5400
        // s gives "1 ч 30 мин".
        var text = left.TotalHours >= 1 ? $"{(int)left.TotalHours} ч {left.Minutes} мин"
            : left.TotalMinutes >= 1 ? $"{(int)left.TotalMinutes} мин" : "меньше минуты";
        return " · осталось ≈ " + text;
    }
    private static readonly System.Globalization.CultureInfo Russian = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// Like LauncherNewsImage's client: no redirects, no cookies. LauncherNewsClient sets its own
    /// five-second limit per read.
    /// </summary>
    private static readonly HttpClient NewsHttp = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    /// <summary>
    /// «Позже» hides an offer for this long; the offer comes back with the next check after it.
    /// </summary>
    private static readonly TimeSpan UpdateOfferSnooze = TimeSpan.FromHours(24);
    /// <summary>
    /// What the player sees for each stage of a public launch. A stage not listed is shown as is.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PublicLaunchSteps = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Проверка установленного выпуска"] = "Шаг 1 из 4: проверка файлов игры",
        ["Проверка учётной записи и разрешения на вход"] = "Шаг 2 из 4: проверка доступа к игре",
        ["Запуск клиента"] = "Шаг 3 из 4: запуск игры",
        ["Ожидание окна игры"] = "Шаг 4 из 4: ожидание окна игры",
    };
    /// <summary>
    /// The unit comes from total, not bytes, so both halves of "x из y" share it. Values use ru-RU
    /// formatting with a comma, so 500 MiB gives "500,0 МБ".
    /// </summary>
    internal static string SizeCaption(long bytes, long total, bool withUnit = true)
        => total < 1024L * 1024 * 1024
            ? (bytes / 1048576.0).ToString("0.0", Russian) + (withUnit ? " МБ" : "")
            : (bytes / 1073741824.0).ToString("0.0", Russian) + (withUnit ? " ГБ" : "");
    /// <summary>
    /// One decimal below 10 MiB/s and whole numbers above: 2.5 MiB/s gives "2,5 МБ/с", and 15.4
    /// MiB/s gives "15 МБ/с".
    /// </summary>
    internal static string SpeedCaption(double bytesPerSecond)
    { double mb = bytesPerSecond / 1048576; return mb.ToString(mb >= 10 ? "0" : "0.0", Russian) + " МБ/с"; }
    private void EndClientTransfer()
    {
        // The generation is bumped first, so any progress callback still queued is ignored once
        // the transfer has ended.
        _clientTransferGeneration++; IsClientTransferActive = false; IsTransferPaused = false;
        // A paused transfer is resumed before the reference is dropped, since nothing will be able
        // to resume it afterwards.
        _clientTransfer?.Resume();
        _clientTransfer = null; _clientTransferCancellation?.Dispose();
        _clientTransferCancellation = null; TransferSpeedCaption = "";
    }
    private async Task PlayPublicAsync()
    {
        // Also re-checked here because the method can be reached while another operation or a
        // running client would conflict.
        if (IsBusy || IsClientAlive || !CanPlay()) return;
        // Linked to _closing and stored in _preparationCancellation, so both shutdown and the
        // cancel-preparation command stop the launch.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        var operation = Operation.Start("Подготовка входа в GARVIRA", 0);
        var launch = new LaunchProgress(operation);
        IProgress<OperationUpdate> progress = new Progress<OperationUpdate>(update =>
        {
            _launchStage = update.Stage;
            // A percent exists only for the file check stage with a known total. For example, 250
            // of 1000 bytes gives 25; other stages give null and make the bar indeterminate.
            _launchCheckPercent = update.Stage == "Проверка установленного выпуска" && update.TotalBytes > 0
                ? Math.Clamp(100.0 * update.CompletedBytes / update.TotalBytes, 0, 100) : (double?)null;
            if (_launchCheckPercent is { } percent) TransferPercent = percent;
            // Known stages are shown by their step label from PublicLaunchSteps, and unknown ones
            // as given. The floor keeps 99.7 from showing as 100%.
            UpdateProgress = PublicLaunchSteps.GetValueOrDefault(update.Stage, update.Stage)
                + (_launchCheckPercent is { } checkPercent
                    ? " (" + Math.Floor(checkPercent).ToString("0") + "%)"
                    : "");
            OnPropertyChanged(nameof(TransferIndeterminate));
            launch.Report(update);
        });
        var result = "Запуск не завершён";
        UpdateProgress = "Проверяем файлы игры…"; _launchStage = "Проверка установленного выпуска";
        _preparationCancellation = cancellation; IsBusy = true; PlayCaption = "ЗАПУСК…";
        IsPreparingLaunch = true; Notice = ""; CancelPreparationCommand.NotifyCanExecuteChanged();
        try
        {
            // A previous client handle is disposed before a new one replaces it.
            if (_client != null) { await _client.DisposeAsync(); _client = null; }
            _client = await _publicGame.StartAsync(cancellation.Token, progress);
            var launched = _client; ClientRunning = true; ClientStatus = "Игра запущена";
            // Exited can be raised off the UI thread, so the handler goes through the dispatcher
            // and is skipped once shutdown has begun.
            launched.Exited += (_, _) =>
            {
                if (!_dispatcher.HasShutdownStarted) _dispatcher.BeginInvoke(() =>
                {
                    // If a newer launch has replaced _client, this older exit must not reset its
                    // state.
                    if (_client != launched) return;
                    ClientRunning = false;
                    ClientStatus = launched.ExitCode == 0 ? "Игра закрыта" : "Игра закрылась с ошибкой";
                    PlayCaption = "ИГРАТЬ"; RequestRestoreAfterGame();
                });
            };
            // The final stage is reported by hand, as StartAsync returns before the game window
            // exists.
            progress.Report(new OperationUpdate("Ожидание окна игры", "", 0, 0, 60));
            await _waitForGameWindow(launched, cancellation.Token);
            result = "Окно игры открыто"; ClientStatus = "Игра открыта"; Logs.Append(result);
            if (_paths.Profile.MinimizeLauncherOnPlay) MinimizeRequested?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // The game may already be running when only the wait for its window was cancelled, so
            // the message tells the two cases apart.
            result = IsClientAlive ? "Игра запущена, ожидание окна отменено" : "Запуск отменён или занял слишком много времени";
            Notice = result;
        }
        catch (PublicGameTicketUnavailableException exception)
        {
            if (exception.StatusCode == System.Net.HttpStatusCode.Forbidden)
                _joinRefusedBySite = true;
            Notice = exception.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "Войдите в аккаунт GARVIRA заново и попробуйте ещё раз.",
                System.Net.HttpStatusCode.Forbidden => JoinClosedMessage,
                System.Net.HttpStatusCode.Conflict => "Игра или сервер обновились. Обновите игру и попробуйте снова.",
                _ => "Сервер входа сейчас не отвечает. Попробуйте ещё раз через минуту."
            };
            result = "Вход не разрешён"; NotifyClientAccess();
        }
        catch (Exception exception)
        {
            // A failed join notification must not pretend the already-open window is absent.
            result = IsClientAlive ? "Игра запускается, окно ещё не появилось" : "Запуск не завершён";
            Logs.Append($"Запуск не удался на шаге «{_launchStage}»: {exception.GetType().Name}: {exception.Message}");
            // Which failure text is shown depends on the stage reached, as recorded by the
            // progress callback.
            Notice = IsClientAlive ? result : _launchStage == "Проверка установленного выпуска"
                ? "Не удалось проверить файлы игры. Игра не запущена. Попробуйте ещё раз."
                : "Не удалось подтвердить вход в игру. Игра не запущена. Попробуйте ещё раз.";
        }
        finally
        {
            // Set from whether the process is actually alive, so every exit path, including
            // failures after start, leaves the flag accurate.
            ClientRunning = IsClientAlive;
            _launchCheckPercent = null;
            IsPreparingLaunch = false; IsBusy = false; _preparationCancellation = null;
            Operation.Finish(operation, result); CancelPreparationCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Passed unchanged to the update helper when a self-update restarts the launcher.
    /// </summary>
    public string UpdateProbeDirectory { get; set; }
    public string UpdateProbeVersion { get; set; }
    private Task TryAutomaticSelfUpdateAsync()
    {
        // Automatic updates start only for player installations with the setting on, not deferred
        // this session, with nothing else in progress, a package available and no cooldown
        // recorded for this version.
        if (!_paths.Settings.PlayerInstallation || !AutomaticSelfUpdateEnabled ||
            _selfUpdateDeferred || IsUpdatingLauncher || IsBusy || ClientRunning || IsSigningIn ||
            IsChoosingGameDirectory || SettingsOpen || _updates.LauncherPackage == null ||
            new LauncherSelfUpdateService(_paths).IsCoolingDown(LatestVersion)) return Task.CompletedTask;
        return StartSelfUpdateAsync();
    }
    private Task StartSelfUpdateAsync()
    {
        var active = _selfUpdateTask;
        // A run that is still going is returned instead of starting a second one, so repeated
        // triggers share one update.
        if (active is { IsCompleted: false }) return _selfUpdateTask;
        return _selfUpdateTask = RunSelfUpdateAsync();
    }
    private async Task RunSelfUpdateAsync()
    {
        var package = _updates.LauncherPackage;
        // Checked again because this can be called outside the automatic path.
        if (package == null || IsBusy || ClientRunning) return;
        var service = new LauncherSelfUpdateService(_paths);
        _selfUpdateCancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        var token = _selfUpdateCancellation.Token;
        IsBusy = true; SettingsOpen = false; IsUpdatingLauncher = true; SelfUpdateFailed = false;
        SelfUpdateCancellable = true;
        SelfUpdatePercent = 0;
        SelfUpdateCaption = "Загрузка лаунчера " + LatestVersion;
        try
        {
            var prepared = await service.PrepareAsync(package, _updates.Source,
                new Progress<double>(value =>
                {
                    // Math.Max keeps the bar from going backwards if reports arrive out of order
                    // or restart lower.
                    SelfUpdatePercent = Math.Max(SelfUpdatePercent, Math.Clamp(value, 0, 100));
                }), token);
            SelfUpdatePercent = 100;
            // A five-second countdown during which PostponeLauncherUpdate can still cancel the
            // restart.
            for (int seconds = 5; seconds > 0; seconds--)
            {
                SelfUpdateCaption = "Лаунчер перезапустится через " + seconds + " с";
                await Task.Delay(1000, token);
            }
            token.ThrowIfCancellationRequested();
            // After this point the postpone command is a no-op, because the helper is about to
            // take over.
            SelfUpdateCancellable = false;
            SelfUpdateCaption = "Подготовка перезапуска";
            await service.StartHelperAsync(prepared, UpdateProbeDirectory, UpdateProbeVersion, token);
            // The helper takes over the replacement from here; this process exits.
            UpdateExitRequested?.Invoke();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The offer is snoozed under a "launcher|version" key and the automatic path is
            // blocked for the rest of this run.
            _selfUpdateDeferred = true; SnoozeOffer("launcher|" + LatestVersion); IsUpdatingLauncher = false;
            UpdateStatus = "Обновление лаунчера отложено.";
        }
        catch (Exception exception)
        {
            service.RecordFailure(LatestVersion, exception.Message);
            // Set back to cancellable so the user can dismiss the failure through
            // PostponeLauncherUpdate.
            SelfUpdateFailed = true; SelfUpdateCancellable = true;
            SelfUpdateCaption = "Обновление не установлено. " + exception.Message;
            UpdateStatus = "Обновление не удалось. Текущая версия сохранена.";
            Logs.Append(UpdateStatus + " " + exception.Message);
        }
        finally { _selfUpdateCancellation.Dispose(); _selfUpdateCancellation = null; IsBusy = false; }
    }
    [RelayCommand]
    private void PostponeLauncherUpdate()
    {
        if (!SelfUpdateCancellable) return;
        // After a failure the token source is already disposed and null, so only the flag and the
        // dismissal below take effect.
        _selfUpdateDeferred = true; _selfUpdateCancellation?.Cancel();
        if (SelfUpdateFailed) IsUpdatingLauncher = false;
    }
    public event Action RestoreRequested;
    public string LicensesDirectory => Path.Combine(_paths.LauncherRoot, "Licenses");
    /// <summary>
    /// Checked on disk each time it is read.
    /// </summary>
    public bool HasLicenses => Directory.Exists(LicensesDirectory);
    public bool CanCheckGameFiles() => HasClientFiles && !IsBusy && !ClientRunning;
    /// <summary>
    /// Needs a signed-in account, a catalog package to repair from, existing files and no other
    /// activity.
    /// </summary>
    private bool CanRepairClient() => !IsDeveloperInstallation && GameDownloadsEnabled && CanUseClientDownloads
        && HasSession && _accounts.Current != null && HasClientFiles && CatalogClientPackage != null
        && !IsBusy && !ClientRunning;
    /// <summary>
    /// Gives the first blocking reason in priority order, or null when none of these apply.
    /// </summary>
    public string RepairUnavailableReason =>
          IsDeveloperInstallation ? "Копию разработчика обновляет сборка проекта."
        : !GameDownloadsEnabled ? "Повреждённые файлы будут исправляться после открытия скачивания."
        : !HasClientFiles ? "Игра ещё не установлена."
        : !CanUseClientDownloads || CatalogClientPackage == null ? "Сайт пока не выдаёт файлы игры для вашего аккаунта."
        : ClientRunning ? "Закройте игру перед исправлением файлов."
        : IsBusy ? "Подождите: лаунчер выполняет текущую операцию."
        : null;
    /// <summary>
    /// Called from the dispatcher callback after the game exits.
    /// </summary>
    private void RequestRestoreAfterGame()
    {
        try
        {
            if (_paths.Profile.RestoreLauncherAfterGame) RestoreRequested?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The profile read can race a settings save; never throw from the exit hook.
        }
    }
    [RelayCommand(CanExecute = nameof(CanCheckGameFiles))]
    private async Task CheckGameFilesAsync()
    {
        // Guards against a second check while another operation holds IsBusy.
        if (IsBusy) return;
        bool damaged = false;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        // A stalled disk or antivirus must not keep the check running forever.
        cancellation.CancelAfter(TimeSpan.FromMinutes(30));
        // Stored so the progress callback can tell whether it still belongs to the current check.
        _verificationCancellation = cancellation;
        IsVerifying = true; IsBusy = true; TransferPercent = 0;
        GameFilesState = ""; GameFilesDetails = ""; GameFilesCaption = "Идёт проверка…";
        UpdateProgress = "Подготовка проверки файлов...";
        Logs.Append("Начата проверка файлов игры без загрузки.");
        try
        {
            // Updates are throttled before they reach the UI. Stale or cancelled updates are
            // dropped so they cannot move the bar after the check ends.
            var progress = new ThrottledProgress<VerificationStatus>(new Progress<VerificationStatus>(status =>
            {
                if (_verificationCancellation != cancellation || cancellation.IsCancellationRequested) return;
                TransferPercent = status.Percent; UpdateProgress = status.Message;
            }));
            var report = await ClientVerificationService.CheckLocalAsync(
                _paths.ClientRoot, progress, cancellation.Token);
            ShowGameFilesReport(report);
            // Recorded here but acted on only after the finally block has cleared IsBusy, since
            // CanRepairClient requires not busy.
            damaged = !report.Intact;
            // The repair's delta reuses installed files by size, so the changed ones are recorded
            // for it to fetch.
            if (CatalogClientPackage is { } target)
                ClientVerificationService.RecordChanged(SiteClientDownloadClient.DownloadsWorkspace(_paths.Profiles.WorkspaceRoot,
                    _paths.ClientRoot), target, _paths.ClientRoot, report.Changed);
            TransferPercent = report.Intact ? 100 : 0;
            UpdateProgress = ""; Logs.Append("Проверка файлов: " + GameFilesCaption);
        }
        catch (OperationCanceledException)
        {
            TransferPercent = 0; GameFilesCaption = "Проверка отменена";
            UpdateProgress = ""; Logs.Append("Проверка файлов отменена.");
        }
        catch (Exception exception)
        {
            TransferPercent = 0; GameFilesState = "Bad";
            GameFilesCaption = "Проверить файлы не удалось"; GameFilesDetails = exception.Message;
            UpdateProgress = ""; Logs.Append("Проверка файлов: " + exception.Message);
        }
        finally { _verificationCancellation = null; IsVerifying = false; IsBusy = false; }
        // Cancelled or failed checks leave damaged false, so no repair starts.
        if (!damaged) return;
        if (CanRepairClient())
        {
            Logs.Append("Проверка нашла повреждения: начато исправление файлов.");
            GameFilesDetails = "Исправляем: скачиваются только повреждённые и недостающие файлы.";
            // Runs through the command, so its CanExecute and busy state apply as for a manual
            // repair.
            await RepairClientCommand.ExecuteAsync(null);
        }
        else if (RepairUnavailableReason is { } why)
            GameFilesDetails += Environment.NewLine + why;
    }
    private void ShowGameFilesReport(GameFilesReport report)
    {
        GameFilesState = report.Intact ? "Ok" : "Bad";
        if (report.Intact)
        {
            GameFilesCaption = "Файлы в порядке";
            GameFilesDetails = "Проверено файлов: " + report.FileCount
                               + ". Все совпадают с выпуском.";
            return;
        }
        // Without a readable file list nothing can be compared, so the user is told to reinstall.
        if (!report.ListReadable)
        {
            GameFilesCaption = "Нет подписанного списка файлов";
            GameFilesDetails = "Эта копия игры установлена не через лаунчер или её описание " +
                               "повреждено. Установите игру заново.";
            return;
        }
        int total = report.Missing.Count + report.Changed.Count + report.Extra.Count;
        // A report that is not intact but lists no file problems means only the signature failed.
        GameFilesCaption = total == 0 ? "Файлы на месте, но подпись не подтверждена"
                                      : "Найдены проблемы: " + total;
        System.Text.StringBuilder details = new();
        // Lists up to three names per group with a remainder count, for example five changed files
        // give "Повреждены (5): a, b, c и ещё 2."
        void Add(string title, IReadOnlyList<string> names)
        {
            if (names.Count == 0) return;
            details.Append(title).Append(" (").Append(names.Count).Append("): ")
                   .Append(string.Join(", ", names.Take(3)));
            if (names.Count > 3) details.Append(" и ещё ").Append(names.Count - 3);
            details.AppendLine(".");
        }
        Add("Повреждены", report.Changed);
        Add("Отсутствуют", report.Missing);
        Add("Лишние", report.Extra);
        details.Append(total == 0 ? "Установите игру заново."
                       : "Лаунчер исправит их сам, когда скачивание открыто.");
        GameFilesDetails = details.ToString();
    }
    [RelayCommand(CanExecute = nameof(CanRepairClient))]
    private Task RepairClientAsync()
        => CatalogClientPackage is { } clientPackage ? InstallAsync(clientPackage, false)
            : Task.CompletedTask;
}
