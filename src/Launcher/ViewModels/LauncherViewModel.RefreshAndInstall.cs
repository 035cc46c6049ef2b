/*
 * Starts the account view, keeps the game, server and update state current, launches the
 * developer's game and installs signed packages. InitializeAccountCoreAsync recovers a pending
 * game update, restores the account, runs RefreshAsync and CheckUpdatesAsync together and then
 * offers updates. RefreshCoreAsync reads client files on a pool thread, then checks world and
 * public-server status on player installs or probes the local server on developer installs.
 * PlayAsync prepares the developer's client, waits for the local server, adds a join credential
 * when the server supports one and starts an owned process. InstallAsync verifies a package and
 * either runs the game updater on a delta or full download, or runs an external helper that
 * replaces the launcher after this process exits.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Garvira.Desktop.Shared;
using Garvira.Desktop.UI;
using Garvira.Launcher.Models;
using Garvira.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
    /// <summary>
    /// Each step waits for the one before it. Pending game-update recovery comes first, before
    /// anything reads the client files. Cancellation during shutdown ends the whole start-up, while
    /// any other recovery error only sets Notice and start-up continues.
    /// </summary>
    private async Task InitializeAccountCoreAsync()
    {
        try
        {
            await new PlayerGameUpdateService(_paths).RecoverPendingAsync(_closing.Token);
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Notice = "Восстановление установки: " + ex.Message;
        }
        // Self-update housekeeping runs only on player installs with automatic self-update on and
        // no update probe directory set.
        if (_paths.Settings.PlayerInstallation && AutomaticSelfUpdateEnabled && UpdateProbeDirectory is null)
        {
            // Сечём, что в ФОНЕ: лаунчер виден на экране, и каждая тяжёлая заметная
            // работа в его старте видна человеку как «фриз».
            long recovered = await Task.Run(new LauncherSelfUpdateService(_paths).RecoverGameDownloads);
            // The result is a byte count; only a positive value is logged, so zero logs nothing.
            if (recovered > 0)
                Logs.Append("Продолжение загрузки игры: возвращено " +
                    SizeCaption(recovered, recovered, true) + " из прошлой версии лаунчера.");
            // The task is discarded, so nothing here observes an exception thrown inside it;
            // start-up goes on without waiting for it.
            _ = Task.Run(() =>
            {
                LauncherSelfUpdateService selfUpdate = new(_paths);
                // Stale self-update state is cleaned before the current version is stored, and
                // both happen on the same pool thread in that order.
                selfUpdate.CleanStaleState();
                selfUpdate.StorePreviousVersion();
                // Пересборка каталога игры старыми лаунчерами вернула бы им видимость.
                GameInstallationLayout.HideServiceItems(Path.GetDirectoryName(_paths.LauncherRoot) ?? "",
                    _paths.LauncherRoot);
            });
        }
        // The account restore finishes before the refresh starts, so the refresh's session check
        // sees whatever session it leaves.
        await RestoreAccountAsync();
        StartupTrace.Mark("account");
        // Проверка игры и обновлений — в ПАРАЛЛЕЛЬ: раньше они шли одна за другой,
        // и готовность выбранного сервера вставала в очередь за проверкой файлов.
        await Task.WhenAll(RefreshAsync(), CheckUpdatesAsync());
        // HasClientFiles has just been set by the refresh, so the caption matches the files on
        // disk.
        if (GameDownloadsEnabled)
        {
            DownloadCaption = HasClientFiles ? "ОБНОВИТЬ" : "СКАЧАТЬ";
        }
        if (UpdateProbeDirectory is null)
        {
            // The offer is skipped entirely while an update probe directory is set.
            await OfferUpdatesAsync();
        }
        // Runs after both checks and the offer so every install button re-reads its final state.
        NotifyInstallCommands();
        // An interrupted download resumes only when no update offer window was opened. The task is
        // discarded, so start-up reaches the ready mark without waiting for it.
        if (_paths.Settings.PlayerInstallation && AutomaticSelfUpdateEnabled &&
            UpdateProbeDirectory is null && !UpdateOfferOpen)
        {
            _ = ResumeInterruptedDownloadAsync();
        }
        StartupTrace.Mark("ready");
    }

    /// <summary>
    /// Проверка состояния. Пока предыдущая проверка не завершена, возвращается её задача.
    /// </summary>
    public Task RefreshAsync()
    {
        // During shutdown, or while no game directory is chosen, callers get a completed task and
        // no check runs.
        if (_closing.IsCancellationRequested || NeedsGameDirectory) return Task.CompletedTask;
        // Calls are coalesced: a call made while a check is still running gets the running task.
        // For example, two calls made one second apart both await the same check, and a call made
        // after it finishes starts a new one.
        Task? active = _refreshTask;
        if (active is not null && !active.IsCompleted) return _refreshTask!;
        return _refreshTask = RefreshCoreAsync();
    }

    /// <summary>
    /// All results are written to bindable properties. Cancellation caused by shutdown ends
    /// silently; any other error clears ServerReady and is shown and logged.
    /// </summary>
    private async Task RefreshCoreAsync()
    {
        try
        {
            // The session is revalidated at most once every 30 seconds, and never in local preview
            // or while another operation holds IsBusy.
            if (HasSession && !_accounts.IsLocalPreview && !IsBusy &&
                DateTimeOffset.UtcNow - _lastSessionCheck > TimeSpan.FromSeconds(30))
                await EnsureSessionAsync();
            (DesktopProfile profile, string root, bool clientBuildConfigured, bool executableExists,
                bool resourcesExist, ClientBuildInfo? build, bool characterExists) =
                await Task.Run(() =>
                {
                    // All file-system reads happen here, off the UI thread. The closing token only
                    // keeps the work from starting once shutdown has begun.
                    DesktopProfile current = _paths.Profile;
                    string rootPath = _paths.Profiles.ResolveClientRoot(current);
                    bool buildConfigured = !string.IsNullOrWhiteSpace(current.ClientExecutable);
                    // A configured executable is resolved against the client root; without one,
                    // the executable path from _paths is used.
                    string executablePath = buildConfigured
                        ? Path.GetFullPath(Path.Combine(rootPath, current.ClientExecutable))
                        : _paths.GodotExecutable;
                    ClientBuildInfo? currentBuild = ClientBuildInfo.Read(
                        rootPath, current.ClientExecutable);
                    bool executable = File.Exists(executablePath);
                    // A configured build needs a .pck beside its executable, so "Game.exe"
                    // requires "Game.pck"; without one the root must hold project.godot.
                    bool resources = buildConfigured
                        ? File.Exists(Path.ChangeExtension(executablePath, ".pck"))
                        : File.Exists(Path.Combine(rootPath, "project.godot"));
                    bool character = File.Exists(Path.Combine(
                        rootPath, "character-package.json"));
                    return (current, rootPath, buildConfigured, executable, resources,
                        currentBuild, character);
                }, _closing.Token);
            Endpoint = IsDeveloperInstallation ? profile.Address + ":" + profile.Port : "https://garvira.online";
            // The client counts as present only when the executable, the resources and readable
            // build info all exist; PlayAsync refuses to launch otherwise.
            _hasClient = executableExists && resourcesExist && build is not null;
            HasClientFiles = _hasClient;
            // "Пакет" marks a configured build whose info could not be read, and "-" marks no
            // configured build.
            ClientVersion = build?.Version ?? (clientBuildConfigured ? "Пакет" : "-");
            ClientRunning = IsClientAlive;
            if (!ClientRunning)
            {
                // On developer installs the first missing piece wins, in this order: executable,
                // resources, build info, then a failed preparation.
                ClientStatus = !IsDeveloperInstallation
                    ? PlayerClientStatus(executableExists, root)
                    : !executableExists
                    ? "Исполняемый файл клиента не найден"
                    : !resourcesExist
                        ? "Ресурсы клиента не найдены"
                        : build is null
                            ? "Сборка клиента не найдена"
                            : _clientPreparationFailed ? "Актуальная сборка пока не подготовлена"
                                : "Клиент готов к запуску";
            }
            OnPropertyChanged(nameof(CanChangeGameDirectory));
            if (!IsDeveloperInstallation)
            {
                // On player installs ServerReady is always false here; play goes through
                // PlayPublicAsync.
                ServerReady = false;
                // The world-status request is cached for 10 seconds. A refresh at t=0 starts one,
                // a refresh at t=4 reuses the same task, and one at t=10 starts a new request. It
                // is started before the other awaits, so it runs alongside them.
                if (_worldStatus is null || DateTimeOffset.UtcNow >= _worldNextCheck)
                {
                    _worldNextCheck = DateTimeOffset.UtcNow.AddSeconds(10);
                    _worldStatus = _publicAdmission.GetWorldStatusAsync(_closing.Token);
                }
                Task<(bool Online, int Players)?> worldStatus = _worldStatus;
                await RefreshClientAccessAsync();
                PublicServerObservation observation = await _publicServer.CheckAsync(_closing.Token);
                if (_closing.IsCancellationRequested) return;
                // Only the two known offline diagnostics give Offline; any unrecognised diagnostic
                // gives Unknown.
                string state = observation.Diagnostic switch
                {
                    "state=ready" => "Online",
                    "state=offline" or "state=maintenance" => "Offline",
                    _ => "Unknown"
                };
                string detail = observation.Message;
                (bool Online, int Players)? worldState = await worldStatus;
                // A world snapshot, when one arrives, overrides the state and text from the
                // public-server check. WorldPlayers is set only then, to null while the world is
                // offline.
                if (worldState is { } worldSnapshot)
                {
                    state = worldSnapshot.Online ? "Online" : "Offline";
                    detail = worldSnapshot.Online
                        ? "Игровой мир работает. Игроков в мире: " + worldSnapshot.Players + "."
                        : "Игровой мир сейчас выключен.";
                    WorldPlayers = worldSnapshot.Online ? worldSnapshot.Players : null;
                }
                // Checked again after the last await, so no property is written once shutdown has
                // begun.
                if (_closing.IsCancellationRequested) return;
                ServerStatus = detail;
                ServerState = state;
                ServerResponse = "Проверено " + observation.CheckedAtUtc.ToLocalTime().ToString("HH:mm:ss");
                ProfileCaption = "GARVIRA Online";
                if (!ClientRunning)
                {
                    ClientStatus = PlayerClientStatus(executableExists, root);
                }
                Diagnostics = "Сервис входа: https://garvira.online" + Environment.NewLine +
                    "Состояние: " + observation.Diagnostic + Environment.NewLine +
                    "Допуск к игровому серверу проверяется отдельно при запуске.";
                OnPropertyChanged(nameof(AccessNotice));
                OnPropertyChanged(nameof(TransferStageCaption));
                NotifyHomeMessage();
                PlayCommand.NotifyCanExecuteChanged();
                // Player installs stop here and never reach the local server probe.
                return;
            }
            // On developer installs the local server on the profile's port is probed.
            ServerProbeResult probeResult = await _probe.CheckAsync(profile.Port, _closing.Token);
            // Client and server count as compatible when either protocol is unknown; only two
            // known, differing values fail. With client "3" and server "4", ServerReady is false
            // even when the probe reports ready.
            bool compatible = build?.Protocol is null || probeResult.Snapshot is null ||
                probeResult.Snapshot.ProtocolVersion == build.Protocol;
            ServerReady = probeResult.Ready && compatible;
            ServerStatus = compatible
                ? probeResult.Message
                : "Версии клиента и сервера несовместимы.";
            ServerState = ServerReady ? "Online" : "Offline";
            // The response time is shown only when the server is ready and a time was measured;
            // otherwise the text is empty.
            ServerResponse = ServerReady && probeResult.ResponseMilliseconds is not null
                ? "Отклик управления: " + probeResult.ResponseMilliseconds.Value.ToString("0") + " мс"
                : "";
            ProfileCaption = characterExists ? "Тест персонажа" : "Локальный тест";
            // The first matching state wins: running, then verifying, then busy.
            PlayCaption = ClientRunning ? "ЗАПУЩЕНО" : IsVerifying ? "ПРОВЕРКА…" : IsBusy ? "ПОДГОТОВКА…" : "ИГРАТЬ";
            PlayCommand.NotifyCanExecuteChanged();
            Diagnostics = "Клиент: " + root + Environment.NewLine +
                "Сборка: " + (build?.AssemblyPath ?? "не найдена") + Environment.NewLine +
                "Протокол клиента: " + (build?.Protocol ?? "нет данных") + Environment.NewLine +
                "Протокол сервера: " + (probeResult.Snapshot?.ProtocolVersion ?? "нет данных") + Environment.NewLine +
                "Журналы: " + _paths.LogsDirectory;
            // A profile recovery warning, when present, replaces Notice on every developer
            // refresh.
            string? recovery = _paths.Profiles.RecoveryWarning;
            if (recovery is not null)
            {
                Notice = recovery;
            }
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ServerReady = false;
            Notice = ex.Message;
            Logs.Append("Ошибка проверки: " + ex.Message);
        }
    }

    /// <summary>
    /// For developer installs, the game is started only after the client is prepared, the local
    /// server is ready and compatible, and the session is valid. Any failure or cancellation ends
    /// in the finally block, which restores the buttons and captions.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        if (NeedsGameDirectory) return;
        if (!IsDeveloperInstallation) { await PlayPublicAsync(); return; }
        // The linked source lets either shutdown or the cancel command stop preparation.
        // CancelPreparation reads it through the field, which is cleared in finally before the
        // source is disposed.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _preparationCancellation = cancellation;
        IProgress<OperationUpdate> preparation = Operation.Start("Подготовка запуска", 0);
        LaunchProgress progress = new(preparation);
        progress.Report(new("Подготовка запуска", "", 0, 0, 0, "", 0));
        Operation.Tick();
        // Replaced on success or in a catch, then passed to Operation.Finish.
        string result = "Запуск не завершён";
        IsPreparingLaunch = true;
        IsBusy = true;
        Notice = "";
        PlayCaption = "ЗАПУСК…";
        CancelPreparationCommand.NotifyCanExecuteChanged();
        Logs.Append("Начата подготовка актуального клиента.");
        try
        {
            // Returning here still runs finally, which resets the busy state.
            if (!await EnsureSessionAsync()) return;
            // The flag is set before preparation and cleared only after it succeeds, so any throw
            // leaves it set, and finally then shows the not-prepared status.
            _clientPreparationFailed = true;
            await _prepareLocalClient(cancellation.Token, progress,
                new InlineLogProgress(Logs.Append));
            _clientPreparationFailed = false;
            // The client files are re-read after preparation so _hasClient reflects the new build.
            await RefreshAsync();
            if (!_hasClient) throw new InvalidOperationException("Игра не установлена или её файлы отсутствуют.");
            if (IsClientAlive) throw new InvalidOperationException("Игра уже запущена.");
            cancellation.Token.ThrowIfCancellationRequested();
            progress.Report(new("Ожидание локального сервера", "", 0, 0, 600, "", null));
            LocalGameStartup startup = new(_paths.Profiles);
            await startup.EnsureReadyAsync(IsLocalPreview, new InlineLogProgress(message =>
            {
                Logs.Append(message);
                progress.Report(new(message, "", 0, 0, 600, "", null));
            }), cancellation.Token);
            // A second refresh after the local server starts gives the ServerReady and
            // ServerStatus used just below; the status text becomes the error message.
            await RefreshAsync();
            if (!ServerReady) throw new InvalidOperationException(ServerStatus);
            cancellation.Token.ThrowIfCancellationRequested();
            if (!await EnsureSessionAsync()) return;
            // The handle of a previous game process is disposed before a new one replaces it.
            if (_client is not null) { await _client.DisposeAsync(); _client = null; }
            progress.Report(new("Запуск клиента", "", 0, 0, 0, "", null));
            // Проверяется не старый локальный файл, а текущий сервер. Так игра не обменивается входом с предыдущей сборкой после обновления лаунчера.
            ServerProbeResult serverProbe = await new LocalServerProbe(_paths.Profiles).CheckAsync(
                _paths.Profile.Port, cancellation.Token);
            string? credentialPath = null;
            // A join credential is prepared only when the running server reports
            // AccountJoinVersion 1. Otherwise the launch is refused when garvira-build.json is in
            // the client root, and without that file the game starts with no credential.
            if (serverProbe.Snapshot?.AccountJoinVersion == 1)
            {
                credentialPath = await _accounts.PrepareGameCredentialAsync(_paths.Profiles, serverProbe.Snapshot, cancellation.Token);
            }
            else if (File.Exists(Path.Combine(_paths.ClientRoot, "garvira-build.json")))
            {
                throw new InvalidOperationException("Работает сервер предыдущей версии. Штатно остановите его в панели и запустите снова.");
            }
            (SessionLog log, ProcessCommand command) = await Task.Run(() =>
            {
                cancellation.Token.ThrowIfCancellationRequested();
                SessionLog sessionLog = new(_paths.LogsDirectory, "client-launch");
                // Журнал самой Godot пишется в отдельный файл: его удерживает сама игра.
                ProcessCommand clientCommand = _paths.ClientCommand(sessionLog.FilePath + ".game.log");
                // The join file path reaches the game only through this environment variable, and
                // only when a credential was prepared.
                if (credentialPath is not null)
                    clientCommand = clientCommand with
                    {
                        Environment = new Dictionary<string, string>
                            { ["GARVIRA_GAME_JOIN_FILE"] = credentialPath }
                    };
                return (sessionLog, clientCommand);
            }, cancellation.Token);
            // If the process fails to start, no process owns the log yet, so it is disposed here
            // before the error is rethrown.
            try
            {
                cancellation.Token.ThrowIfCancellationRequested();
                _client = OwnedProcess.Start(command, log, null);
            }
            catch
            {
                await log.DisposeAsync(); throw;
            }
            // Kept so the exit handler and the window wait act on this exact process even if
            // _client changes later.
            OwnedProcess launched = _client;
            // Exited may fire on another thread, so UI changes are posted to the dispatcher,
            // unless shutdown has started.
            _client.Exited += (_, _) =>
            {
                if (!_dispatcher.HasShutdownStarted)
                    _dispatcher.BeginInvoke(() =>
                    {
                        // Если игрок уже запустил новую сессию, запоздавшее событие старого процесса не должно отменить её состояние.
                        if (_client != launched) return;
                        ClientRunning = false;
                        // Exit code 0 reads as a normal close; any other code is shown and adds a
                        // pointer to the client log.
                        ClientStatus = launched.ExitCode == 0 ? "Игра закрыта" : "Игра завершилась с ошибкой: " + launched.ExitCode;
                        PlayCaption = "ИГРАТЬ";
                        if (launched.ExitCode != 0)
                        {
                            Notice = "Откройте журнал клиента для подробностей.";
                        }
                        Logs.Append(ClientStatus);
                        RequestRestoreAfterGame();
                    });
            };
            progress.Report(new("Ожидание окна игры", "", 0, 0, 0, "", null));
            // If waiting for the window fails or is cancelled, _client is cleared and the process
            // disposed. A failure while disposing is only logged, and the original error is
            // rethrown to the outer catch.
            try { await _waitForGameWindow(launched, cancellation.Token); }
            catch
            {
                _client = null;
                try { await launched.DisposeAsync(); }
                catch (Exception ex)
                { Logs.Append("Не удалось закрыть клиент после сбоя запуска: " + ex.Message); }
                throw;
            }
            progress.Report(new("Окно игры открыто", "", 0, 0, 0, "", null));
            Operation.Tick();
            IsPreparingLaunch = false;
            Notice = "";
            ClientRunning = true;
            ClientStatus = "Игра запущена";
            PlayCaption = "ЗАПУЩЕНО";
            Logs.Append("Клиент запущен. PID " + _client.ProcessId + ". Адрес: " + Endpoint);
            result = "Игра запущена";
            // The profile setting is read on a pool thread; the launcher is minimized only when
            // the profile asks for it.
            bool minimizeOnPlay = await Task.Run(() => _paths.Profile.MinimizeLauncherOnPlay);
            if (minimizeOnPlay)
                MinimizeRequested?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Covers both the cancel command and shutdown.
            result = "Подготовка отменена";
            Notice = "Подготовка отменена. Непроверенная или старая сборка не запущена.";
            Logs.Append(Notice);
        }
        catch (Exception error)
        {
            result = "Подготовка не завершена";
            // Notice keeps only the text before the " Журнал: " marker, while the log gets the
            // full message. "Сбой. Журнал: C:\x.log" shows "Сбой." in Notice.
            int logMarker = error.Message.IndexOf(" Журнал: ", StringComparison.Ordinal);
            Notice = logMarker >= 0 ? error.Message.Substring(0, logMarker) : error.Message;
            Logs.Append("Ошибка запуска: " + error.Message);
        }
        finally
        {
            Operation.Finish(preparation, result);
            _preparationCancellation = null;
            IsPreparingLaunch = false;
            IsBusy = false;
            // Still set only when preparation threw, so the status explains that the current build
            // is not ready.
            if (_clientPreparationFailed) ClientStatus = "Актуальная сборка пока не подготовлена";
            if (!ClientRunning) PlayCaption = "ИГРАТЬ";
            CancelPreparationCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Cancel is offered only during launch preparation and only until the current source has been
    /// cancelled.
    /// </summary>
    private bool CanCancelPreparation()
    {
        CancellationTokenSource? source = _preparationCancellation;
        return IsPreparingLaunch && source is not null && !source.IsCancellationRequested;
    }

    [RelayCommand(CanExecute = nameof(CanCancelPreparation))]
    private void CancelPreparation()
    {
        // The cancelled source makes CanCancelPreparation false, and the notify right after
        // disables the button.
        _preparationCancellation?.Cancel();
        Notice = "Отмена подготовки...";
        CancelPreparationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A call made while a check is running returns at once without awaiting it, unlike
    /// RefreshAsync, which hands back the running task.
    /// </summary>
    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        if (_checkingUpdates || _closing.IsCancellationRequested) return;
        _checkingUpdates = true;
        try
        {
            LauncherUpdateResult result = await _updates.CheckAsync(_closing.Token);
            // The client manifest is refreshed before CatalogClientPackage is read below.
            await RefreshClientManifestAsync();
            UpdateStatus = result.StatusMessage;
            LatestVersion = result.LatestVersion;
            UpdateAvailable = result.UpdateAvailable;
            ReleaseNotes = result.ReleaseNotes;
            LastCheck = result.CheckedAt.ToString("HH:mm:ss");
            // The catalog package is verified with the inline argument, and only the verified
            // artifact supplies the version and size. A verification failure falls through to the
            // catch and becomes UpdateStatus.
            UpdateArtifact? fullClient = CatalogClientPackage is { } signedClient
                ? SignedUpdate.Verify(signedClient, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==") : null;
            AvailableClientVersion = fullClient?.Version ?? "-";
            // Bytes are divided by 2^30 and shown with two decimals, so 5,368,709,120 bytes shows
            // as 5.00 ГБ, formatted in the current culture.
            ClientPackageSize = fullClient is null ? "-" : (fullClient.Bytes / 1_073_741_824.0).ToString("0.00") + " ГБ";
            DownloadCaption = !GameDownloadsEnabled ? "СКАЧАТЬ" : HasClientFiles ? "ОБНОВИТЬ" : "СКАЧАТЬ";
            // A status is logged only when the version and message pair differs from the last one
            // logged, so repeated checks do not repeat log lines.
            string updateKey = result.LatestVersion + "|" + result.StatusMessage;
            if (updateKey != _lastUpdateKey)
            {
                Logs.Append("Обновления: " + result.StatusMessage);
                _lastUpdateKey = updateKey;
            }
            await OfferUpdatesAsync();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            UpdateStatus = ex.Message;
        }
        finally
        {
            // Reset in finally so a failed check does not block later ones; the buttons are
            // refreshed in every case.
            _checkingUpdates = false;
            NotifyInstallCommands();
        }
    }

    /// <summary>
    /// Обновить из окна, которое открылось как раз по поводу обновления: лаунчер
    /// скачивается и подменяется на месте, игровой клиент трогать не надо.
    /// </summary>
    public bool CanUpdateLauncherNow => UpdateAvailable && CanInstallLauncher;

    /// <summary>
    /// The check runs again first, and the conditions are re-tested because it may have changed
    /// them. The offer window closes before installing starts.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateLauncherNow))]
    private async Task CheckUpdatesNowAsync()
    {
        await CheckUpdatesAsync();
        if (!UpdateAvailable || !CanInstallLauncher) return;
        UpdateOfferOpen = false;
        await InstallLauncherCommand.ExecuteAsync(null);
    }

    // Действия кнопок проверяются по текущему состоянию.
    private void NotifyInstallCommands()
    {
        // Raises change notifications for every install-related property and command so bound
        // buttons re-query their state.
        OnPropertyChanged(nameof(PrimaryGameCommand));
        OnPropertyChanged(nameof(PrimaryGameCaption));
        OnPropertyChanged(nameof(HomePlayCaption));
        OnPropertyChanged(nameof(CanInstallLauncher));
        OnPropertyChanged(nameof(CanInstallPanel));
        OnPropertyChanged(nameof(CanInstallClient));
        InstallLauncherCommand.NotifyCanExecuteChanged();
        CheckUpdatesNowCommand.NotifyCanExecuteChanged();
        InstallPanelCommand.NotifyCanExecuteChanged();
        InstallClientCommand.NotifyCanExecuteChanged();
        VerifyClientCommand.NotifyCanExecuteChanged();
        CheckGameFilesCommand.NotifyCanExecuteChanged();
        AskDeleteGameCommand.NotifyCanExecuteChanged();
        RepairClientCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(RepairUnavailableReason));
        NotifyGameVersionState();
    }

    /// <summary>
    /// Player installs update themselves through StartSelfUpdateAsync; other installs take the
    /// signed launcher package through InstallAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstallLauncher))]
    private Task InstallLauncherAsync()
    {
        if (!_paths.Settings.PlayerInstallation)
            return InstallAsync(_updates.LauncherPackage);
        return StartSelfUpdateAsync();
    }

    [RelayCommand(CanExecute = nameof(CanInstallPanel))]
    private Task InstallPanelAsync() => InstallAsync(_updates.ServerPanelPackage);

    [RelayCommand(CanExecute = nameof(CanInstallClient))]
    private Task InstallClientAsync()
    {
        // While game downloads are paused, the pause message is shown and nothing starts.
        if (!GameDownloadsEnabled)
        {
            Notice = GameDownloadsPausedMessage;
            return Task.CompletedTask;
        }
        // An update package is preferred. The full catalog package is used only when no game files
        // exist, so installed files with no update package yet give null and the retry hint.
        SignedArtifact? envelope = ClientUpdatePackage ?? (HasClientFiles ? null : CatalogClientPackage);
        if (envelope is null)
        {
            UpdateProgress = "Описание игры обновляется. Нажмите ещё раз через несколько секунд.";
            return Task.CompletedTask;
        }
        return InstallAsync(envelope);
    }

    /// <summary>
    /// Installs a signed package. A player's game comes by delta from the installed files, or whole
    /// when there are none, when the delta would save nothing or when full is asked for; the update
    /// helper then installs it from the download, which is deleted afterwards. Launcher, server
    /// panel and the developer's game come from the update source through SignedUpdate.PrepareAsync
    /// and the helper's workspace mode.
    /// </summary>
    private async Task InstallAsync(SignedArtifact? package, bool full = false)
    {
        // Returns silently with no package or while another operation is busy. A verification
        // failure is shown before IsBusy is set, so nothing else needs resetting.
        if (package is null || IsBusy) return;
        UpdateArtifact artifact;
        try { artifact = SignedUpdate.Verify(package); }
        catch (Exception error) { Notice = error.Message; return; }
        // Only a player's game takes the delta/full path below; everything else goes through the
        // helper.
        bool playerGame = artifact.Product == "Game" && _paths.Settings.PlayerInstallation;
        string name = artifact.Product == "Game" ? "игры" : artifact.Product == "Launcher" ? "лаунчера" : "панели сервера";
        // Identifies the product being installed; it is cleared in finally.
        _installingProduct = artifact.Product;
        IsBusy = true; TransferPercent = 0; Notice = "";
        UpdateProgress = "Подготовка установки " + name + " " + artifact.Version + "…";
        Logs.Append(UpdateProgress);
        // Only a delta keeps what it downloaded (its blobs and parts); a stopped full download is
        // deleted.
        bool kept = false;
        // Any return inside this try skips the refresh after the finally block; only normal
        // completion and the caught failures reach it.
        try
        {
            PreparedUpdate? prepared = null;
            if (playerGame)
            {
                // Downloads are kept in a workspace tied to both the workspace root and the client
                // root.
                string workspace = SiteClientDownloadClient.DownloadsWorkspace(_paths.Profiles.WorkspaceRoot, _paths.ClientRoot);
                // Progress posts to the creating thread, and a percent is applied only while a
                // client transfer is active.
                IProgress<double> transfer = new Progress<double>(percent =>
                {
                    if (IsClientTransferActive) TransferPercent = percent;
                });
                // A delta is tried only when full is not forced and game files exist.
                if (!full && HasClientFiles)
                {
                    // Set before the delta starts so a stop during it reports the downloaded parts
                    // as saved.
                    kept = true;
                    DeltaPreparation delta = await PrepareDeltaAsync(workspace, package, artifact, transfer);
                    // A full download has been offered instead.
                    if (delta is null) return;
                    // Any outcome other than Prepared clears kept, logs the outcome and falls
                    // through to a full download.
                    if (delta.Outcome == DeltaOutcome.Prepared) prepared = delta.Update;
                    else { kept = false; Logs.Append("Частичное обновление не подходит (" + delta.Outcome + "): скачивается вся игра."); }
                }
                // Runs only when no delta was prepared.
                prepared ??= await DownloadFullClientAsync(workspace, package, artifact, transfer);
                UpdateProgress = "Установка игры " + artifact.Version + "…";
                // The installing state is cleared in finally even when the updater fails.
                SetInstallingGame(true, artifact.Version);
                try
                {
                    PlayerGameUpdateService updater = new(_paths);
                    await updater.RunAsync(updater.CreateStartInfo(prepared), _closing.Token);
                }
                finally { SetInstallingGame(false); }
                // Reached only after the updater succeeds; on failure the method leaves through a
                // catch first.
                DeleteDownload(prepared);
            }
            else
            {
                // Launcher, server panel and the developer's game are prepared from the update
                // source with progress on every report.
                prepared = await SignedUpdate.PrepareAsync(_paths.Profiles.WorkspaceRoot, package, _updates.Source,
                    new Progress<double>(percent =>
                    {
                        TransferPercent = percent;
                        UpdateProgress = "Загрузка " + name + " " + artifact.Version + ": " + percent.ToString("0") + "%";
                    }), _closing.Token);
                UpdateProgress = "Установка " + name + " " + artifact.Version + "…";
                string helper = Path.Combine(_paths.LauncherRoot, "Updater", "GARVIRA DesktopUpdater.exe");
                // The launcher's folder is swapped whole, and a helper running from inside it would
                // hold it; for the launcher a copy beside the download runs instead.
                if (artifact.Product == "Launcher")
                {
                    // The copy goes into a "helper" folder beside the prepared package, and every
                    // file of the helper's folder is copied there.
                    string copy = Path.Combine(Path.GetDirectoryName(prepared.PackagePath)!, "helper");
                    Directory.CreateDirectory(copy);
                    foreach (string file in Directory.EnumerateFiles(Path.GetDirectoryName(helper)!))
                        File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                    helper = Path.Combine(copy, Path.GetFileName(helper));
                }
                System.Diagnostics.ProcessStartInfo start = new(helper)
                {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(helper),
                };
                // The helper gets the workspace, the manifest and the package paths.
                foreach (string argument in new[] { "--workspace", _paths.Profiles.WorkspaceRoot, "--manifest", prepared.EnvelopePath,
                    "--package", prepared.PackagePath }) start.ArgumentList.Add(argument);
                // The launcher is replaced once this process has exited; the helper waits for it
                // and starts the new launcher.
                bool self = artifact.Product == "Launcher";
                // The process id is written with the invariant culture so the helper reads plain
                // digits.
                if (self) { start.ArgumentList.Add("--parent"); start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture)); }
                using System.Diagnostics.Process process = System.Diagnostics.Process.Start(start)
                    ?? throw new IOException("Не удалось запустить установку.");
                // For the launcher, exit is requested without waiting for the helper; the finally
                // block still resets IsBusy, but no refresh follows.
                if (self) { UpdateExitRequested?.Invoke(); return; }
                // The wait is cancelled by shutdown, which the silent cancellation catch then
                // swallows.
                await process.WaitForExitAsync(_closing.Token);
                // On a non-zero exit, the helper's report file supplies the error when it has an
                // "error" property; otherwise a generic message names the product.
                if (process.ExitCode != 0)
                {
                    string report = Path.Combine(_paths.Profiles.WorkspaceRoot, "Desktop Shared", "updates", "last-install.json");
                    using var document = File.Exists(report) ? System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(report)) : null;
                    throw new IOException(document?.RootElement.TryGetProperty("error", out var error) == true
                        ? error.GetString() : "Установка " + name + " не завершена.");
                }
                // The developer's game is checked file by file against the package it came from.
                if (artifact.Product == "Game")
                    await ClientVerificationService.VerifyPreparedAsync(prepared, _paths.ClientRoot,
                        new Progress<VerificationStatus>(status => { TransferPercent = status.Percent; UpdateProgress = status.Message; }),
                        _closing.Token);
            }
            TransferPercent = 100;
            UpdateProgress = artifact.Product == "Game" ? "Игра " + artifact.Version + " установлена."
                : "Обновление " + name + " " + artifact.Version + " установлено.";
            Logs.Append(UpdateProgress);
            ToastRequested?.Invoke("Установка завершена", UpdateProgress);
        }
        catch (NotEnoughDiskSpaceException space) { Fail(DiskSpaceText(space)); }
        catch (OperationCanceledException) when (!_closing.IsCancellationRequested)
        {
            // Only a stop the user caused lands here; cancellation caused by shutdown is swallowed
            // silently. The text tells whether the next press resumes or starts over, using the
            // current DownloadCaption.
            Fail(kept ? "Загрузка остановлена. Скачанное сохранено: нажмите «" + DownloadCaption + "», чтобы продолжить."
                : "Загрузка остановлена. Скачанное не сохранено: нажмите «" + DownloadCaption + "», чтобы начать заново.");
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Fail(error.Message); }
        finally
        {
            // Reset on every outcome so the next install can start.
            _installingProduct = "";
            IsBusy = false;
        }
        // Both success and caught failures re-read the files and refresh the buttons.
        await RefreshAsync();
        NotifyInstallCommands();

        // Resets progress and shows the message in progress, Notice, the log and a toast.
        void Fail(string message)
        {
            TransferPercent = 0;
            UpdateProgress = Notice = message;
            Logs.Append("Установка " + name + ": " + message);
            ToastRequested?.Invoke("Установка не завершена", message);
        }
    }

    /// <summary>
    /// Sizes are decimal gigabytes rounded to whole numbers in ru-RU format, and trailing slashes
    /// are trimmed from the drive. Required 12,400,000,000 and available 3,600,000,000 on "D:\"
    /// give "Мало места на диске D: — нужно 12 ГБ, свободно 4 ГБ." An empty drive drops the drive
    /// part.
    /// </summary>
    internal static string DiskSpaceText(NotEnoughDiskSpaceException space)
    {
        string Gb(long bytes) => (bytes / 1e9).ToString("0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ГБ";
        string drive = space.Drive.TrimEnd('\\', '/');
        return
            $"Мало места{(drive.Length > 0 ? " на диске " + drive : "")} — нужно {Gb(space.Required)}, " +
            $"свободно {Gb(space.Available)}. Смените папку игры в настройках.";
    }

    /// <summary>
    /// Returns null when a full download has been offered instead, which InstallAsync treats as the
    /// end of the install. Other outcomes go back to the caller.
    /// </summary>
    private async Task<DeltaPreparation> PrepareDeltaAsync(string workspace, SignedArtifact envelope,
        UpdateArtifact artifact, IProgress<double> transfer)
    {
        BeginClientTransfer(artifact.Version, _closing.Token);
        // The source is captured right after BeginClientTransfer so the filters below test this
        // transfer's cancellation.
        CancellationTokenSource cancellation = _clientTransferCancellation!;
        try
        {
            ClientTransferControl control = _clientTransfer;
            // The async download runs on a pool thread; Task.Run unwraps its task so its outcome
            // is awaited here.
            DeltaPreparation download = await Task.Run(() => _accounts.PrepareClientDeltaAsync(
                workspace, _paths.ClientRoot, envelope, transfer, cancellation.Token, control));
            // The site gave no file list while game files exist, so a full download is offered
            // instead of an error.
            if (download.Outcome == DeltaOutcome.SiteWithoutFiles && HasClientFiles)
            {
                Logs.Append("Сайт не выдал список файлов версии " + artifact.Version + ".");
                UpdateProgress = "Частичное обновление пока недоступно.";
                OfferFullDownload(envelope, artifact,
                    "Сайт пока не подготовил скачивание только изменённых файлов.");
                return null!;
            }
            return download;
        }
        catch (InvalidDataException error) when (!cancellation.IsCancellationRequested &&
            !_closing.IsCancellationRequested)
        {
            Logs.Append("Частичное обновление не прошло проверку: " + error.Message);
            UpdateProgress = error.Message;
            OfferFullDownload(envelope, artifact, "Изменённые файлы с сайта не прошли проверку.");
            return null!;
        }
        catch (Exception error) when (error is not NotEnoughDiskSpaceException &&
            !cancellation.IsCancellationRequested && !_closing.IsCancellationRequested)
        {
            throw new IOException((error is OperationCanceledException ? "Сайт долго не отвечает." : error.Message) +
                " Нажмите «ОБНОВИТЬ», загрузка продолжится с того же места.", error);
        }
        finally { EndClientTransfer(); }
    }

    /// <summary>
    /// Same begin/end pairing as the delta path. The token is read before Task.Run, so the download
    /// keeps this transfer's token.
    /// </summary>
    private async Task<PreparedUpdate> DownloadFullClientAsync(string workspace, SignedArtifact envelope,
        UpdateArtifact artifact, IProgress<double> transfer)
    {
        BeginClientTransfer(artifact.Version, _closing.Token);
        CancellationToken token = _clientTransferCancellation!.Token;
        ClientTransferControl control = _clientTransfer;
        try { return await Task.Run(() => _accounts.PrepareClientDownloadAsync(workspace, envelope, transfer, token, control)); }
        finally { EndClientTransfer(); }
    }
}
