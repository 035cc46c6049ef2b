/*
 * Handles the footer disk caption, opening folders, the support report, sharing the game with
 * other players through a PeerSeeder, and the update offer window. UpdateSharing decides from
 * profile, session and busy state whether a seeder should run, creates or disposes it, and keeps a
 * one-second DispatcherTimer calling TickSharingFooter, which turns the seeder's sent-byte counter
 * into a speed and footer state. OfferUpdatesAsync takes a candidate from UpdateCandidate, drops
 * it when the launcher is busy, the offer is already shown or it is snoozed, and fills the
 * UpdateOffer* properties. AcceptUpdateOfferAsync and PostponeUpdateOffer then act on the
 * _offerKey, _offerIsLauncher and _fullDownloadOffer values it stored. A launcher update that
 * interrupts a game download leaves a marker file, which ResumeInterruptedDownloadAsync reads
 * after the restart.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Garvira.Desktop.Shared;
using Garvira.Desktop.UI;
using Garvira.Launcher.Services;
using Garvira.Launcher.Services.Sharing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Principal;
using Microsoft.Win32;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel
{
    private async Task RefreshGameDiskAsync()
    {
        // Root and installation kind are read here, on the calling thread, so the background
        // lambda below works only with these captured values.
        var root = _paths.ClientRoot;
        var player = !IsDeveloperInstallation;
        GameDiskCaption = await Task.Run(() =>
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(root)!);
                var freeOnDisk = "Свободно на диске " + drive.Name.TrimEnd('\\') + ": " + (drive.IsReady ? Size(drive.AvailableFreeSpace) : "нет данных");
                // Developer copies and a game folder that does not exist yet get only the
                // free-space part of the caption.
                if (!player || !Directory.Exists(root)) return freeOnDisk;
                var takenByGame = 0L;
                // Reparse points are skipped, so junctions and symbolic links inside the game
                // folder are neither counted nor followed. Unreadable entries are skipped instead
                // of throwing.
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", options)) takenByGame += file.Length;
                return freeOnDisk + " · занято игрой: " + Size(takenByGame);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // Диска нет, или он исчез между проверками — подписи просто нет.
                return "";
            }
        });
    }

    /// <summary>
    /// Below 1 GiB the size is shown in whole megabytes, otherwise in gigabytes with one decimal.
    /// For example, 524288000 bytes gives "500 МБ" and 1610612736 gives 1.5 ГБ, with the decimal
    /// separator taken from the current culture.
    /// </summary>
    private static string Size(long bytes)
    {
        const double gb = 1024d * 1024 * 1024;
        return bytes < gb ? (bytes / (1024d * 1024)).ToString("0") + " МБ" : (bytes / gb).ToString("0.0") + " ГБ";
    }

    [RelayCommand]
    private void OpenGameFolder()
    {
        // The folder is ensured first, so the "not created yet" notice only appears if it still
        // does not exist afterwards.
        GameDirectoryService.EnsureSelectedExists(_paths);
        OpenFolder(_paths.ClientRoot, "Папка игры ещё не создана.");
    }

    [RelayCommand]
    private void OpenLicenses() => OpenFolder(LicensesDirectory, "Файлы лицензий не найдены.");

    private void OpenFolder(string path, string missing)
    {
        // A missing folder or any failure to start the shell is reported through Notice rather
        // than thrown to the command.
        try { if (Directory.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); else Notice = missing; }
        catch (Exception error) { Notice = error.Message; }
    }

    /// <summary>
    /// The timestamp is taken on every read, so each report carries the time it was built.
    /// </summary>
    public string SupportInfo => string.Join(Environment.NewLine,
        "GARVIRA Launcher " + LauncherVersion,
        "Игра: " + ClientVersion,
        "Папка игры: " + ClientRoot,
        "Состояние игры: " + ClientStatus,
        "Файлы: " + GameFilesCaption,
        "Сервер: " + ServerStatus,
        "Скачивание: " + (IsDeveloperInstallation ? "копия разработчика" : ClientDownloadStatus),
        "Последняя версия лаунчера: " + LatestVersion,
        "Windows: " + Environment.OSVersion.VersionString,
        "Время: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));

    [RelayCommand]
    private async Task CollectSupportLogAsync()
    {
        SupportLogMessage = "Собираем логи…";
        // The report adds the current messages and window state to SupportInfo and appends only
        // the last 200 launcher log lines.
        var report = string.Join(Environment.NewLine, SupportInfo,
            "Сообщение: " + Notice,
            "Вход: " + AuthMessage,
            "Папка игры (выбор): " + GameDirectoryError,
            "Этап: " + TransferStageCaption + " " + FooterDetailCaption,
            "Обновление: " + UpdateProgress,
            "Окно: " + (UpdateOfferOpen ? UpdateOfferTitle + " — " + UpdateOfferText : "нет"),
            "Обновление лаунчера: " + (SelfUpdateFailed ? SelfUpdateCaption : "без ошибок"),
            "Вошёл: " + (HasSession ? "да" : "нет") + "; игра установлена: " + (HasClientFiles ? "да" : "нет"),
            "",
            "Последние записи лаунчера:",
            string.Join(Environment.NewLine, Logs.Lines.TakeLast(200).Select(line => line.Text)));
        // The whole text passes through SupportReport.Scrub before it goes into the archive input.
        var input = new SupportReportInput(
            SupportReport.Scrub(report),
            _paths.LogsDirectory,
            ClientRoot,
            SiteClientDownloadClient.DownloadsRoot(SiteClientDownloadClient.DownloadsWorkspace(_paths.Profiles.WorkspaceRoot, _paths.ClientRoot)),
            null);
        try
        {
            // Сборка архива идёт не в потоке интерфейса, иначе окно перестаёт отвечать.
            var path = await Task.Run(() => SupportReport.Create(input));
            Logs.Append("Логи для техподдержки сохранены: " + Path.GetFileName(path));
            SupportLogMessage = "Готово: файл «" + Path.GetFileName(path) + "» на рабочем столе. Приложите его к обращению в поддержку.";
            // The file is already saved at this point, so failing to highlight it in Explorer is
            // ignored.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false }); }
            catch (Exception showError) when (showError is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Only the listed I/O and data errors are caught and shown in the panel. Any other
            // exception propagates out of the command.
            SupportLogMessage = "Не удалось сохранить логи: " + error.Message;
        }
    }

    public event Action? SharingSettingsRequested;

    [RelayCommand]
    private void OpenSharingSettings() => SharingSettingsRequested?.Invoke();

    private void TickSharingFooter()
    {
        var seeder = _seeder;
        // Sampling keeps at most four readings, about three seconds at the one-second tick. Speed
        // is the bytes sent since the oldest reading divided by the time elapsed. For example,
        // readings of 0 and 3145728 bytes three seconds apart give 1048576 B/s, shown as "1,0
        // МБ/с".
        var now = Stopwatch.GetTimestamp();
        if (!ReferenceEquals(seeder, _sampledSeeder))
        {
            // Раздачи нет или собралась новая: старый счётчик уже обнулён,
            // выборку пересчитывать по нему нельзя — скорость была бы отрицательной.
            _sharedBefore += _sharedLast;
            _sharedLast = 0;
            _sharingSamples.Clear();
            _sampledSeeder = seeder;
        }
        var sent = seeder?.SentBytes ?? 0L;
        _sharedLast = sent;
        _sharingSamples.Enqueue((now, sent));
        while (_sharingSamples.Count > 4) _sharingSamples.Dequeue();
        var (oldestTime, oldestSent) = _sharingSamples.Peek();
        var seconds = Stopwatch.GetElapsedTime(oldestTime, now).TotalSeconds;
        // With a single reading or a window under half a second the speed is 0. Math.Max keeps a
        // counter drop from producing a negative speed.
        var speed = seconds > 0.5 ? Math.Max(0, sent - oldestSent) / seconds : 0;
        var players = seeder?.ActivePlayers ?? 0;
        (SharingFooterState, SharingFooterText) = SharingFooterLine(seeder?.Connectable, ClientRunning, players, speed, (int)(InGameBytes / 1024));
        SharingActive = SharingFooterState == "Online";
        SharingFooterTip = "Раздаёте одновременно: " + players + " " + Players(players) + "\n"
            + "Отдано за сеанс: " + PeerSeeder.Size(_sharedBefore + _sharedLast);
    }

    /// <summary>
    /// The order of checks decides the state. Playing with no in-game allowance is always a pause.
    /// A failed connection is Offline even during play. An unknown (null) connectivity falls
    /// through to the player checks. For example, (true, false, 1, 2048) gives ("Online", "↑ 2 КБ/с
    /// · 1 игроку").
    /// </summary>
    internal static (string State, string Text) SharingFooterLine(bool? connectable, bool playing, int players, double bytesPerSecond, int inGameKb = 512)
    {
        if (playing && inGameKb <= 0) return ("Limited", "пауза — идёт игра");
        return connectable switch
        {
            false => ("Offline", "не удалось соединиться"),
            _ when playing => ("Limited", "до " + ProfileEditor.InGameCaption(inGameKb) + " — идёт игра"),
            _ when players <= 0 => ("Unknown", "ждёт скачивающих"),
            _ => ("Online", "↑ " + Speed(bytesPerSecond) + " · " + players + " " + Players(players)),
        };
    }

    /// <summary>
    /// From 1 MiB/s upward the speed is shown in megabytes with a ru-RU comma; below that it is
    /// shown in whole kilobytes.
    /// </summary>
    internal static string Speed(double bytesPerSecond) => bytesPerSecond >= 1024 * 1024
        ? (bytesPerSecond / (1024 * 1024)).ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " МБ/с"
        : Math.Round(bytesPerSecond / 1024) + " КБ/с";
    /// <summary>
    /// Counts ending in 1, except those ending in 11, take "игроку". So 1 and 21 give "игроку",
    /// while 11, 111 and 5 give "игрокам".
    /// </summary>
    internal static string Players(int count) => count % 100 is not 11 && count % 10 is 1 ? "игроку" : "игрокам";

    /// <summary>
    /// During play with a positive in-game cap, the cap replaces the chosen rate when that rate is
    /// unlimited (0 or less) or higher. For example, 10485760 chosen with a 524288 cap gives
    /// 524288. When not playing, the chosen rate is used as is.
    /// </summary>
    internal static long SharingSpeed(long chosen, bool playing, long inGame) =>
        playing && inGame > 0 && (chosen <= 0 || chosen > inGame) ? inGame : chosen;

    private long InGameBytes => _paths.Profile.ShareInGame ? _paths.Profile.ShareInGameKb * 1024L : 0;

    /// <summary>
    /// The game may be running only when an in-game allowance is set. Without a sharing bearer
    /// token there is nothing to authorize the seeder, so it stays off.
    /// </summary>
    private bool SharingWanted =>
        !_sharingStopped
        && !IsDeveloperInstallation
        && _paths.Settings.PlayerInstallation
        && _paths.Profile.ShareGame
        && HasSession
        && HasClientFiles
        && !IsBusy
        && (!ClientRunning || InGameBytes > 0)
        && !IsClientTransferActive
        && _accounts.SharingBearer != null;

    private void UpdateSharing()
    {
        // The method may be reached before these services are assigned; it does nothing until both
        // exist.
        if (_paths is null || _accounts is null) return;
        // Footer visibility depends only on installation kind and the share setting, so the footer
        // can show a paused state while no seeder is running.
        SharingFooterVisible = !IsDeveloperInstallation && _paths.Settings.PlayerInstallation && _paths.Profile.ShareGame;
        if (SharingFooterVisible && _sharingTicker is null)
        {
            _sharingTicker = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromSeconds(1) };
            _sharingTicker.Tick += (_, _) => TickSharingFooter();
            _sharingTicker.Start();
        }
        else if (!SharingFooterVisible && _sharingTicker is not null)
        {
            _sharingTicker.Stop();
            _sharingTicker = null;
            SharingActive = false;
        }
        if (SharingFooterVisible) TickSharingFooter();
        // ShareSpeedMb is converted to bytes per second before the in-game cap is applied.
        var speed = SharingSpeed(_paths.Profile.ShareSpeedMb * 1024L * 1024, ClientRunning, InGameBytes);
        if (SharingWanted)
        {
            if (_seeder is null)
            {
                // The bearer is passed as a delegate, so the seeder reads the current token each
                // time it needs it.
                var seeder = _seeder = new PeerSeeder(_accounts.SharingHttp, () => _accounts.SharingBearer, _paths.ClientRoot, speed);
                // Changed may fire off the UI thread, so the state update is marshalled through
                // the dispatcher.
                seeder.Changed += () => _dispatcher.BeginInvoke(() =>
                {
                    // Поздний сигнал остановленной раздачи не должен перетереть
                    // то, что установилось после её остановки.
                    if (ReferenceEquals(_seeder, seeder)) SharingState = seeder.State;
                });
                SharingState = seeder.State;
                seeder.Start();
            }
            else
            {
                // A running seeder only gets its new rate; it is not rebuilt when the speed or
                // game state changes.
                _seeder.BytesPerSecond = speed;
            }
            return;
        }
        // The first matching reason wins, so a disabled share setting is reported before pause or
        // login reasons.
        SharingState = !_paths.Profile.ShareGame ? "Раздача выключена."
            : ClientRunning && InGameBytes <= 0 ? "Раздача на паузе, пока идёт игра."
            : IsBusy || IsClientTransferActive ? "Раздача на паузе, пока лаунчер занят."
            : !HasClientFiles ? "Раздавать нечего: игра не установлена."
            : "Раздача включится после входа в аккаунт.";
        var stopping = _seeder;
        if (stopping is not null)
        {
            // _seeder is cleared before disposal, so late Changed signals from the old seeder fail
            // the reference check. Disposal is not awaited here.
            _seeder = null;
            _ = stopping.DisposeAsync().AsTask();
        }
    }

    /// <summary>Закрытие лаунчера: раздача не работает, когда обслуживать её некому.</summary>
    private void StopSharing()
    {
        // The flag makes SharingWanted false for good, so later UpdateSharing calls cannot start a
        // new seeder while the launcher closes.
        _sharingStopped = true;
        _sharingTicker?.Stop();
        var seeder = _seeder;
        if (seeder is null) return;
        _seeder = null;
        // На закрытии не ждём остановку раздачи дольше трёх секунд.
        try { seeder.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3)); }
        catch (AggregateException) { }
    }

    public event Action? UpdateOfferShown;

    private Task OfferUpdatesAsync()
    {
        // When a probe directory is set, the automatic self-update path runs instead of the
        // window.
        if (UpdateProbeDirectory is not null) return TryAutomaticSelfUpdateAsync();
        // An open full-download offer is left alone, so a regular candidate cannot replace it.
        if (_fullDownloadOffer is not null && UpdateOfferOpen) return Task.CompletedTask;
        var candidate = UpdateCandidate();
        if (candidate is null)
        {
            if (UpdateOfferOpen) CloseUpdateOffer();
            return Task.CompletedTask;
        }
        var (key, isLauncher, version) = candidate.Value;
        if (!isLauncher) // обновление игры в окне не предлагается
        {
            // Only a game offer is closed here; an open launcher offer stays.
            if (UpdateOfferOpen && !_offerIsLauncher) CloseUpdateOffer();
            return Task.CompletedTask;
        }
        var transferRunning = isLauncher && IsClientTransferActive;
        // A key equal to _offerKey means this offer is already shown or was just handled. Being
        // busy is tolerated only while a game transfer runs, since accepting stops and resumes
        // that transfer. A snoozed key stays hidden until its time passes.
        if (key == _offerKey || !AutomaticSelfUpdateEnabled || IsUpdatingLauncher
            || (IsBusy && !transferRunning) || ClientRunning || IsSigningIn || IsChoosingGameDirectory || NeedsGameDirectory
            || _snoozedOffers.TryGetValue(key, out var postponedUntil) && DateTimeOffset.UtcNow < postponedUntil)
        {
            return Task.CompletedTask;
        }
        _offerKey = key;
        _offerIsLauncher = isLauncher;
        UpdateOfferIsFailure = false;
        UpdateOfferTitle = isLauncher ? "Вышла новая версия лаунчера" : "Вышло обновление игры";
        UpdateOfferText = isLauncher
            ? "Доступен GARVIRA Launcher " + version + ". Лаунчер скачает обновление и перезапустится. Ваш вход и настройки сохранятся." + (transferRunning ? " Загрузка игры остановится и продолжится после перезапуска с того же места." : "")
            : "Доступна версия игры " + version + ". Лаунчер скачает её и проверит файлы перед запуском.";
        // An empty client version is shown as "-".
        UpdateOfferCurrent = isLauncher ? LauncherVersion : ClientVersion == "" ? "-" : ClientVersion;
        UpdateOfferNext = version;
        // The launcher offer lists at most four release notes; a game offer lists none.
        UpdateOfferNotes = isLauncher ? [.. ReleaseNotes.Take(4)] : [];
        UpdateOfferAccept = "ОБНОВИТЬ";
        UpdateOfferOpen = true;
        UpdateOfferShown?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Подмена выбора обновления для проверок без сети и игровой папки.</summary>
    internal Func<(string Key, bool IsLauncher, string Version)?>? UpdateCandidateOverride { get; set; }

    internal Task EvaluateUpdateOfferAsync() => OfferUpdatesAsync();

    /// <summary>
    /// Лаунчер обновляется первым; обновление игры рассматривается только
    /// при установленной игре.
    /// </summary>
    private (string Key, bool IsLauncher, string Version)? UpdateCandidate()
    {
        // When an override is set, it fully replaces the real selection.
        if (UpdateCandidateOverride is { } probe) return probe();
        // A launcher package is offered first, unless self-update reports a cooldown for that
        // version.
        if (_paths.Settings.PlayerInstallation && _updates.LauncherPackage is not null
            && !new LauncherSelfUpdateService(_paths).IsCoolingDown(LatestVersion))
        {
            return ("launcher|" + LatestVersion, true, LatestVersion);
        }
        if (HasClientFiles && CanInstallClient && ClientUpdatePackage is { } package)
        {
            // The game offer's key and version come from the package after SignedUpdate.Verify
            // checks it against the given string.
            var clientVersion = SignedUpdate.Verify(package, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==").Version;
            return ("client|" + clientVersion, false, clientVersion);
        }
        return null;
    }

    private void CloseUpdateOffer()
    {
        UpdateOfferOpen = false;
        // Clearing the key lets the same offer be shown again later unless it was snoozed.
        _offerKey = null;
        _fullDownloadOffer = null;
    }

    private void OfferFullDownload(SignedArtifact envelope, UpdateArtifact artifact, string reason)
    {
        _fullDownloadOffer = envelope;
        // The "full|" prefix keeps this key separate from regular launcher and game offer keys.
        _offerKey = "full|" + artifact.Version;
        UpdateOfferIsFailure = true;
        _offerIsLauncher = false;
        UpdateOfferTitle = "Скачать игру целиком?";
        // The artifact size is passed as both sizes for the download caption.
        UpdateOfferText = reason + " Можно подождать несколько минут и нажать «ОБНОВИТЬ» снова или скачать всю игру заново: " + SizeCaption(artifact.Bytes, artifact.Bytes, true) + ".";
        UpdateOfferCurrent = ClientVersion == "" ? "-" : ClientVersion;
        UpdateOfferNext = artifact.Version;
        UpdateOfferNotes = [];
        UpdateOfferAccept = "СКАЧАТЬ ВСЁ";
        UpdateOfferOpen = true;
        UpdateOfferShown?.Invoke();
    }

    /// <summary>
    /// Entries are overwritten, so postponing the same key again restarts its snooze period from
    /// now.
    /// </summary>
    private void SnoozeOffer(string key) => _snoozedOffers[key] = DateTimeOffset.UtcNow + UpdateOfferSnooze;

    [RelayCommand]
    private async Task AcceptUpdateOfferAsync()
    {
        if (!UpdateOfferOpen) return;
        // Offer state is copied before CloseUpdateOffer clears it.
        var isLauncher = _offerIsLauncher;
        var full = _fullDownloadOffer;
        CloseUpdateOffer();
        if (full is not null)
        {
            // If the launcher is busy, the full-download request is dropped without a message.
            if (!IsBusy) await InstallAsync(full, true);
        }
        else if (isLauncher)
        {
            _selfUpdateDeferred = false;
            if (IsClientTransferActive)
            {
                RememberDownloadToResume();
                // Загрузка игры продолжится после перезапуска лаунчера.
                _clientTransferCancellation?.Cancel();
                // Waits at most 300 × 100 ms = 30 s for the cancelled transfer to finish, then
                // starts the self-update whether or not it has.
                for (var wait = 0; IsBusy && wait < 300; wait++) await Task.Delay(100);
            }
            await StartSelfUpdateAsync();
        }
        else if (InstallClientCommand.CanExecute(null)) await InstallClientCommand.ExecuteAsync(null);
    }

    private string ResumeMarker => Path.Combine(LauncherUpdateLayout.StateRoot(_paths.LauncherRoot), "resume-game-download");

    private void RememberDownloadToResume()
    {
        // The content is a timestamp, but ResumeInterruptedDownloadAsync checks the file's write
        // time instead. A failed write only means the download will not resume by itself.
        try { DesktopProfileStore.AtomicWrite(ResumeMarker, DateTimeOffset.UtcNow.ToString("O")); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Продолжает загрузку игры, прерванную обновлением лаунчера.
    /// </summary>
    private async Task ResumeInterruptedDownloadAsync()
    {
        try
        {
            // Метка действует сутки; более старую просто удаляем.
            if (!File.Exists(ResumeMarker)) return;
            // The marker is deleted whether it is recent or not, so each marker triggers at most
            // one resume attempt.
            var recent = DateTime.UtcNow - File.GetLastWriteTimeUtc(ResumeMarker) < TimeSpan.FromDays(1);
            File.Delete(ResumeMarker);
            if (recent && InstallClientCommand.CanExecute(null)) await InstallClientCommand.ExecuteAsync(null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    [RelayCommand]
    private void PostponeUpdateOffer()
    {
        if (_offerKey is not null) SnoozeOffer(_offerKey);
        // Предложение скачать игру целиком откладывает и обновление этой версии.
        if (_fullDownloadOffer is not null) SnoozeOffer("client|" + UpdateOfferNext);
        CloseUpdateOffer();
    }
}
