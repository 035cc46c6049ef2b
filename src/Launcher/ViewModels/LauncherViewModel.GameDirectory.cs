/*
 * Runs the launcher's settings, tools, game-removal, local-update, game-folder and home-screen
 * logic on one partial view model. Long file work, such as removing or moving the installed game,
 * goes through Task.Run while IsBusy is raised, and the command ends with RefreshAsync.
 * DeleteInstalledGame and MoveInstalledGame take their file set from garvira-files.json in the
 * game folder, plus the release marker and the list itself, after checking that every entry
 * resolves inside that folder. DeleteGameStep drives the removal dialog: 0 closed, 1 asking, 2
 * confirming, 3 deleting. A cancelled _closing token stops later update starts and cuts short
 * running preparation or folder work.
 */
using System.Runtime.CompilerServices;
using Garvira.Launcher.Services;
using Garvira.Desktop.Shared;
using Garvira.Desktop.UI;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Garvira.Launcher.Models;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Input;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
    /// <summary>Deletes a complete package owned by the launcher, or nothing if it looks unsafe.</summary>
    private void DeleteDownload(PreparedUpdate prepared)
    {
        // directory is the package folder that holds the envelope, and parent is the folder above
        // it. An envelope at <downloads root>/<id>/file gives directory <downloads root>/<id> and
        // parent <downloads root>.
        string? directory = Path.GetDirectoryName(prepared.EnvelopePath);
        string parent = directory is null ? "" : Path.GetFullPath(Path.GetDirectoryName(directory)!);
        // The package counts as owned only when its parent equals one of the three download roots,
        // compared case-insensitively after both sides are made full paths.
        bool owned = directory is not null && new[]
        {
            SiteClientDownloadClient.DownloadsRoot(_paths.Profiles.WorkspaceRoot),
            SiteClientDownloadClient.LegacyDownloadsRoot(_paths.Profiles.WorkspaceRoot),
            SiteClientDownloadClient.DownloadsRoot(SiteClientDownloadClient.DownloadsWorkspace(_paths.Profiles.WorkspaceRoot, _paths.ClientRoot))
        }.Any(root => Path.GetFullPath(root).Equals(parent, StringComparison.OrdinalIgnoreCase));
        // The folder name must also be a GUID in "N" form, 32 hex digits with no hyphens, so a
        // folder with any other name is left in place even under an owned root.
        if (directory is null || !owned || !Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) return;
        // The recursive delete removes the whole package folder. IO and access errors are logged
        // and swallowed, so the caller is never interrupted by a failed cleanup.
        try { Directory.Delete(directory, true); }
        catch (Exception deleteError) when (deleteError is IOException || deleteError is UnauthorizedAccessException)
        { Logs.Append("Не удалось удалить скачанный пакет: " + deleteError.Message); }
    }

    [RelayCommand]
    private async Task SaveSettingsAsync()
    {
        try
        {
            // A live server is tied to its connection: changing it then would silently split the
            // player from the address the panel shows.
            var next = _paths.Profile with
            {
                MinimizeLauncherOnPlay = Settings.MinimizeLauncherOnPlay,
                RestoreLauncherAfterGame = Settings.RestoreLauncherAfterGame,
                ShareGame = Settings.ShareGame, ShareSpeedMb = Settings.ShareSpeedMb,
                ShareInGame = Settings.ShareInGame, ShareInGameKb = Settings.ShareInGameKb
            };
            var current = _paths.Profile;
            if (ServerReady && (next.Port != current.Port || next.ClientRoot != current.ClientRoot))
                throw new InvalidOperationException("Остановите сервер перед изменением подключения или папки клиента.");
            // Save first, then Reload so the form shows the stored profile. Sharing is then
            // updated from the new values, and the refresh and update check run last against the
            // saved settings.
            _paths.Profiles.Save(next);
            Settings.Reload();
            UpdateSharing();
            SettingsOpen = false;
            await RefreshAsync();
            await CheckUpdatesAsync();
        }
        catch (Exception error) { Notice = error.Message; }
    }

    /// <summary>
    /// Reload throws away any unsaved edits in the form before it closes.
    /// </summary>
    [RelayCommand]
    private void CancelSettings() { Settings.Reload(); SettingsOpen = false; }

    private bool CanOpenServerPanel() => IsDeveloperInstallation;

    [RelayCommand(CanExecute = nameof(CanOpenServerPanel))]
    private void OpenServerPanel()
    {
        // The command's CanExecute applies the same test, but the method can still be reached
        // directly, so it checks again.
        if (!IsDeveloperInstallation) return;
        try
        {
            var file = Path.Combine(_paths.Profiles.WorkspaceRoot, "GARVIRA ServerPanel", "dist", "desktop", "GARVIRA ServerPanel.exe");
            if (!File.Exists(file)) throw new FileNotFoundException("Панель сервера не найдена.");
            // The panel starts through the shell with its own folder as the working directory, so
            // relative paths inside the panel resolve next to its executable.
            Process.Start(new ProcessStartInfo(file) { WorkingDirectory = Path.GetDirectoryName(file)!, UseShellExecute = true });
        }
        catch (Exception error) { Notice = error.Message; }
    }

    [RelayCommand]
    private void OpenLogs()
    {
        try
        {
            // The folder is created first so opening it through the shell cannot fail just because
            // nothing has been logged yet.
            Directory.CreateDirectory(_paths.LogsDirectory);
            Process.Start(new ProcessStartInfo(_paths.LogsDirectory) { UseShellExecute = true });
        }
        catch (Exception error) { Notice = error.Message; }
    }

    [RelayCommand]
    private async Task DiagnoseAsync()
    {
        IsBusy = true;
        try
        {
            var environment = await new EnvironmentProbe(_paths, new(_paths)).ReadAsync();
            // The three lines are appended to the existing Diagnostics text, so each run adds
            // another block rather than replacing the last one.
            Diagnostics = Diagnostics + Environment.NewLine + "Godot: " + environment.GodotVersion +
                Environment.NewLine + ".NET SDK (разработка): " + environment.DotNetSdkVersion +
                Environment.NewLine + "Основная сцена: " + environment.MainScene;
            Logs.Append("Проверка окружения завершена.");
        }
        catch (Exception error) { Notice = error.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The notice shows only the message, while the log gets the full exception text, including its
    /// type and stack trace.
    /// </summary>
    internal void ReportUnexpected(Exception error)
    {
        Notice = "Произошла ошибка: " + error.Message;
        Logs.Append("Непредвиденная ошибка: " + error);
    }

    /// <summary>
    /// Reload discards edits left from an earlier, unsaved opening. The disk refresh is started but
    /// not awaited, so the window opens before it finishes.
    /// </summary>
    public void OpenSettings() { Settings.Reload(); SettingsOpen = true; RefreshGameDiskAsync(); }

    public Task WaitForPresenceShutdownAsync() => _accounts.StopPresenceAsync();

    /// <summary>
    /// The update watcher and preparation tokens go first so running work sees cancellation.
    /// _closing then makes later StartLocalClientUpdates and PrepareLocalClientIfNeededAsync calls
    /// return at once, and the rest is released after it.
    /// </summary>
    public void Shutdown()
    {
        _localUpdates?.Dispose();
        _verificationCancellation?.Cancel();
        _preparationCancellation?.Cancel();
        _closing.Cancel();
        StopSharing();
        _publicAdmission?.Dispose();
        _publicGame.Dispose();
        _client?.Detach();
        _accounts.Dispose();
    }

    // ---------------- Удаление игры с компьютера

    public bool DeleteGameOpen => DeleteGameStep > 0;
    /// <summary>
    /// Step 3 is the only step in which the delete is running. CancelDeleteGame ignores
    /// cancellation while it lasts.
    /// </summary>
    public bool DeleteGameDeleting => DeleteGameStep == 3;

    /// <summary>
    /// Steps 0 and 1 share the default title; only the confirmation and running steps change it.
    /// </summary>
    public string DeleteGameTitle => DeleteGameStep switch
    {
        2 => "Точно удалить?",
        3 => "Удаляем игру…",
        _ => "Удалить игру?"
    };

    public string DeleteGameText => DeleteGameStep switch
    {
        2 => "Это нельзя отменить. Чтобы играть снова, игру придётся скачать заново.",
        3 => "Файлы игры удаляются с компьютера.",
        _ => $"С компьютера будут удалены файлы игры GARVIRA из папки «{_paths.ClientRoot}». Персонажи и прогресс хранятся на сервере и не пропадут."
    };

    public string DeleteGameAccept => DeleteGameStep == 2 ? "Да, удалить" : "Удалить";

    /// <summary>
    /// Deletion needs a player installation with files present, nothing busy or running, and the
    /// installer's file list on disk, because DeleteInstalledGame reads that list and throws
    /// without it.
    /// </summary>
    public bool CanDeleteGame() => !IsDeveloperInstallation && HasClientFiles && !IsBusy && !ClientRunning
                                  && File.Exists(Path.Combine(_paths.ClientRoot, "garvira-files.json"));

    [RelayCommand(CanExecute = nameof(CanDeleteGame))]
    private void AskDeleteGame() => DeleteGameStep = 1;

    [RelayCommand]
    private void CancelDeleteGame() { if (DeleteGameStep != 3) DeleteGameStep = 0; }

    [RelayCommand]
    private async Task ConfirmDeleteGameAsync()
    {
        // Accepting takes two presses. The first moves from asking to confirming, and only the
        // second, at step 2, starts deletion.
        if (DeleteGameStep == 1) { DeleteGameStep = 2; return; }
        // CanDeleteGame is checked again because the client may have started or another operation
        // begun after the dialog opened. In that case the dialog just closes.
        if (DeleteGameStep != 2 || !CanDeleteGame()) { DeleteGameStep = 0; return; }
        DeleteGameStep = 3;
        IsBusy = true;
        var root = _paths.ClientRoot;
        Logs.Append("Удаление игры из " + root + " по просьбе игрока.");
        try
        {
            // The file work runs off the UI thread. deleted counts removed files and blocked
            // counts files that could not be removed.
            var (deleted, blocked) = await Task.Run(() => DeleteInstalledGame(root));
            Logs.Append($"Игра удалена: файлов {deleted}" + (blocked > 0 ? $", не удалось удалить {blocked}" : "") + ".");
            // A clean run clears any earlier notice. Other exception types are not caught here and
            // leave after the finally block resets the dialog.
            Notice = blocked > 0 ? "Часть файлов игры удалить не удалось: закройте программы, которые их используют, и повторите." : "";
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
            || error is InvalidDataException || error is JsonException)
        { Logs.Append("Удаление игры: " + error.Message); Notice = "Не удалось удалить игру: " + error.Message; }
        finally { IsBusy = false; DeleteGameStep = 0; }
        // Only the files state moved; the session tabs, server links and account state are
        // untouched, so this refresh must not re-run the whole login flow.
        await RefreshAsync();
    }

    /// <summary>
    /// Removes the installed game using the installer's own file list: its game files and the
    /// empty directories around them, then the release marker and the list itself. Other files
    /// in the folder stay. Files that are in use are counted as blocked, not fought.
    /// </summary>
    internal static (int Deleted, int Blocked) DeleteInstalledGame(string root)
    {
        // The root is normalised to end with exactly one separator: "C:\Games\G" and "C:\Games\G\"
        // both become "C:\Games\G\". The prefix test below depends on that trailing separator.
        var baseDirectory = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var list = Path.Combine(baseDirectory, "garvira-files.json");
        // A list whose JSON is the literal null is rejected as damaged, the same as an entry that
        // fails the checks.
        var files = JsonSerializer.Deserialize<GameReleaseFiles>(File.ReadAllBytes(list), DesktopProfileStore.JsonOptions)
            ?? throw new InvalidDataException("Список файлов игры повреждён.");
        var owned = new List<string>();
        // A missing Files array counts as empty, so only the marker and the list itself are
        // removed.
        foreach (var entry in files.Files ?? [])
        {
            // One bad entry rejects the whole list before any file is touched, so a damaged list
            // deletes nothing.
            if (string.IsNullOrWhiteSpace(entry.Path) || Path.IsPathRooted(entry.Path))
                throw new InvalidDataException("Список файлов игры повреждён.");
            var candidate = Path.GetFullPath(Path.Combine(baseDirectory, entry.Path));
            // Entries that climb out of the folder are rejected: "..\x.dll" resolves to
            // "C:\Games\x.dll", which lacks the "C:\Games\G\" prefix. A sibling such as
            // "C:\Games\G2\x" fails the same test.
            if (!candidate.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Список файлов игры повреждён.");
            owned.Add(candidate);
        }
        // The marker and the list are deleted last, so if the run stops partway the list is still
        // there to repeat the removal.
        owned.Add(Path.Combine(baseDirectory, "garvira-release.json"));
        owned.Add(list);

        var deleted = 0;
        var blocked = 0;
        foreach (var file in owned)
        {
            // Files that are already gone are skipped and counted neither as deleted nor as
            // blocked.
            if (!File.Exists(file)) continue;
            try
            {
                // Clearing attributes first lets read-only files be deleted instead of failing
                // with an access error.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                deleted++;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            { blocked++; }
        }
        // Reparse points are skipped so linked or junctioned folders are not entered, and folders
        // that cannot be read are passed over.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        // OrderByDescending reads the whole listing before deleting and puts longer paths first,
        // so "a\b" is removed before "a" is tested and "a" can then count as empty. The root
        // itself is never in the listing and stays.
        foreach (var directory in Directory.EnumerateDirectories(baseDirectory, "*", options).OrderByDescending(path => path.Length))
        {
            // Only folders already empty are removed. Folders holding files that are not the
            // game's stay, and errors are ignored.
            try { if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
        }
        return (deleted, blocked);
    }

    // ---------------- Автоматическое обновление при входе в развёртывании

    public void StartLocalClientUpdates()
    {
        // At most one watcher exists, and only for developer installations that are not shutting
        // down.
        if (!AutomaticLocalClientUpdatesEnabled || !IsDeveloperInstallation || _closing.IsCancellationRequested || _localUpdates is not null) return;
        var workspace = _paths.Profiles.WorkspaceRoot;
        // Watching starts only when the development client project exists under the workspace.
        if (!File.Exists(Path.Combine(workspace, "GARVIRA Dev", "GARVIRA Client", "GARVIRA.csproj"))) return;
        // A failure to build the watcher is logged and the launcher carries on without automatic
        // updates.
        try { _localUpdates = new(workspace, _localUpdateClock); }
        catch (Exception error)
        {
            Logs.Append("Наблюдение за локальным клиентом не запущено: " + error.Message);
        }
    }

    public async Task PrepareLocalClientIfNeededAsync()
    {
        // TryBegin comes last in the chain, so it is called only when every earlier check passes.
        // Every call that claims it then reaches the finally block that calls Complete.
        if (!AutomaticLocalClientUpdatesEnabled || _localUpdates is null || _closing.IsCancellationRequested
            || IsBusy || IsSigningIn
            || IsClientAlive || File.Exists(Path.Combine(_paths.Profiles.WorkspaceRoot, "GARVIRA Game", ".garvira-source-admission.pending.json"))
            || !_localUpdates.TryBegin()) return;
        // The linked token cancels on shutdown. Storing it in _preparationCancellation also lets
        // the cancel command stop this run.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        IProgress<OperationUpdate>? operation = null;
        var result = "Обновление не завершено";
        try
        {
            _preparationCancellation = cancellation;
            operation = Operation.Start("Обновление локального клиента");
            var localProgress = new LaunchProgress(operation);
            IsBusy = true;
            IsPreparingLaunch = true;
            // The failure flag is set before the work and cleared only after success, so both an
            // error and a cancellation leave it set for the finally block.
            _clientPreparationFailed = true;
            PlayCaption = "ОБНОВЛЕНИЕ…";
            CancelPreparationCommand.NotifyCanExecuteChanged();
            Logs.Append("Автоматическая подготовка локального клиента.");
            try
            {
                await _prepareLocalClient(cancellation.Token, localProgress,
                    new InlineLogProgress(Logs.Append));
                _clientPreparationFailed = false;
                Notice = "";
                result = "Локальный клиент актуален";
                await RefreshAsync();
            }
            catch (OperationCanceledException) { result = "Обновление отменено"; }
            catch (Exception error)
            {
                var message = error.Message;
                var logMarker = message.IndexOf(" Журнал: ", StringComparison.Ordinal);
                // Text from the " Журнал: " marker onward stays out of the notice: "Build failed.
                // Журнал: path" shows "Build failed.", while the log keeps the whole message.
                Notice = logMarker >= 0 ? message[..logMarker] : message;
                Logs.Append("Ошибка автоматического обновления: " + error.Message);
            }
        }
        finally
        {
            // The default result text is what is recorded when an error, rather than success or
            // cancellation, ended the run.
            Operation.Finish(operation, result);
            _preparationCancellation = null;
            IsPreparingLaunch = false;
            IsBusy = false;
            if (_clientPreparationFailed) ClientStatus = "Актуальная сборка пока не подготовлена";
            // If the client is running, its caption is left as it is rather than reset to the play
            // caption.
            if (!ClientRunning) PlayCaption = "ИГРАТЬ";
            CancelPreparationCommand.NotifyCanExecuteChanged();
            // Complete pairs with the TryBegin call in the opening guard, so the next preparation
            // can be claimed.
            _localUpdates?.Complete();
        }
    }

    public bool GameDirectoryReady => !NeedsGameDirectory;
    /// <summary>
    /// Installations are identified by the installer's marker: player ones ask for a folder;
    /// developer ones keep the folder the installer set up.
    /// </summary>
    public bool IsDeveloperInstallation => !_paths.Settings.PlayerInstallation;

    /// <summary>The game folder cannot be chosen anew while anything runs or once game files are installed.</summary>
    public bool CanChangeGameDirectory => !IsBusy && !ClientRunning && !HasClientFiles;

    /// <summary>Whether the settings window may save without choosing a folder (folder already chosen).</summary>
    public bool CanCancelGameDirectory => _paths.Profile.GameDirectorySelected
                                          && GameDirectoryService.SavedDirectoryProblem(_paths) is null;

    /// <summary>Where the launcher logs in — relabels the connection field like client tabs do.</summary>
    public string GameServerLabel => IsDeveloperInstallation ? "Локальный тест" : "GARVIRA Online";

    /// <summary>
    /// Returns true when the folder prompt has been raised. Developer installations always return
    /// false and keep their folder.
    /// </summary>
    private bool RequestGameDirectoryIfMissing()
    {
        if (!_paths.Settings.PlayerInstallation) return false;
        var problem = GameDirectoryService.SavedDirectoryProblem(_paths);
        // A saved choice with no reported problem is accepted, and the folder is ensured before
        // play rather than prompting.
        if (_paths.Profile.GameDirectorySelected && problem is null)
        {
            // The choice + any needed data migration finish here instead of inside the game.
            GameDirectoryService.EnsureSelectedExists(_paths);
            return false;
        }

        GameDirectoryChoice = GameDirectoryService.ChooseDefault(_paths);
        // A saved choice that fails the check shows its problem text next to the default folder
        // offered instead.
        GameDirectoryError = problem ?? "";
        NeedsGameDirectory = true;
        return true;
    }

    [RelayCommand]
    private void ChooseGameDirectory()
    {
        if (!CanChangeGameDirectory) return;
        // Settings close so the folder prompt is not hidden behind them.
        SettingsOpen = false;
        GameDirectoryChoice = GameDirectoryService.ChooseDefault(_paths);
        GameDirectoryError = "";
        NeedsGameDirectory = true;
    }

    [RelayCommand]
    private void CancelGameDirectory()
    {
        // Leaving the prompt is allowed only when a valid folder is already saved and no save is
        // running.
        if (!CanCancelGameDirectory || IsChoosingGameDirectory) return;
        NeedsGameDirectory = false;
    }

    [RelayCommand]
    public async Task ConfirmGameDirectoryAsync()
    {
        // The flag blocks a second confirmation while a save is already running.
        if (IsChoosingGameDirectory || !NeedsGameDirectory) return;
        IsChoosingGameDirectory = true;
        GameDirectoryError = "";
        try
        {
            // Save returns the folder it actually stored, and that value replaces the typed
            // choice.
            GameDirectoryChoice = await Task.Run(
                () => GameDirectoryService.Save(_paths, GameDirectoryChoice), _closing.Token);
            Settings.Reload();
            OnPropertyChanged(nameof(ClientRoot));
            NeedsGameDirectory = false;
            if (HasSession) await RefreshAsync();
            // The silent auto-entry may have been withheld until the directory exists.
            else await InitializeAccountCoreAsync();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { GameDirectoryError = error.Message; }
        finally { IsChoosingGameDirectory = false; }
    }

    public bool CanMoveGameDirectory() => !IsDeveloperInstallation && !IsBusy && !ClientRunning;

    /// <summary>
    /// Moves the installed game to a new folder, saves the new folder and then removes the
    /// game's files from the old one.
    /// </summary>
    public async Task MoveGameDirectoryAsync(string choice)
    {
        if (!CanMoveGameDirectory()) return;
        // Both paths lose their trailing separators, so "D:\Games\G\" and "D:\Games\G" compare as
        // equal.
        var from = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.ClientRoot));
        string to;
        try { to = GameDirectoryService.Validate(GameDirectoryService.ResolveInstallationDirectory(choice), _paths.LauncherRoot); }
        catch (Exception error) when (error is ArgumentException or IOException or NotSupportedException)
        { Notice = "Эта папка не подходит: " + error.Message; return; }
        to = Path.TrimEndingDirectorySeparator(Path.GetFullPath(to));
        if (to.Equals(from, StringComparison.OrdinalIgnoreCase)) return;
        // «Переместить» empties the old folder: nested either way around would delete it under itself.
        if (to.StartsWith(from + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || from.StartsWith(to + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        { Notice = "Новая папка не может лежать внутри старой (и наоборот). Выберите другую."; return; }
        IsBusy = true;
        Notice = "";
        Logs.Append("Смена папки игры: " + from + " → " + to + ".");
        try
        {
            var installedHere = File.Exists(Path.Combine(from, "garvira-files.json"));
            var installedThere = File.Exists(Path.Combine(to, "garvira-files.json")) || File.Exists(Path.Combine(to, "GARVIRA.exe"));
            // Files move only when the old folder has a game and the new one has none. If the
            // destination already holds one, only the saved folder changes.
            if (installedHere && !installedThere)
            {
                MoveGameProgress = "Перенос игры…";
                // Progress<int> runs its callback on the context it was created on, here the UI
                // thread, so the caption can be set from the copy loop.
                var progress = new Progress<int>(percent => MoveGameProgress = "Перенос игры: " + percent + "%");
                await Task.Run(() => MoveInstalledGame(from, to, progress), _closing.Token);
            }
            // The new folder is saved only after a successful move, so a failed copy leaves the
            // old folder in use.
            await Task.Run(() => GameDirectoryService.Save(_paths, to), _closing.Token);
            Settings.Reload();
            OnPropertyChanged(nameof(ClientRoot));
            if (installedHere && !installedThere)
            {
                // «Переместить, а не скопировать»: clear the game's folder (its files, the
                // installer's own list with them, the now-empty directories); other files stay.
                if (File.Exists(Path.Combine(from, "garvira-files.json")))
                    if ((await Task.Run(() => DeleteInstalledGame(from))).Blocked > 0)
                        Notice = "Игра перенесена. Часть старых файлов в «" + from + "» удалить не удалось — удалите их вручную.";
                // The old folder itself goes only if nothing at all is left in it.
                try { if (Directory.Exists(from) && !Directory.EnumerateFileSystemEntries(from).Any()) Directory.Delete(from); }
                catch (Exception removeError) when (removeError is IOException or UnauthorizedAccessException) { }
            }
            Logs.Append("Папка игры теперь: " + to + ".");
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or JsonException)
        { Logs.Append("Смена папки игры: " + error.Message); Notice = "Не удалось сменить папку игры: " + error.Message; }
        finally { MoveGameProgress = ""; IsBusy = false; }
        // The refresh runs after success, failure and cancellation alike, so the files state shown
        // always matches the disk.
        await RefreshAsync();
    }

    internal static void MoveInstalledGame(string from, string to, IProgress<int>? progress = null)
    {
        // The list is read before anything moves, because after a whole-folder move it would no
        // longer be at the source.
        var list = JsonSerializer.Deserialize<GameReleaseFiles>(File.ReadAllBytes(Path.Combine(from, "garvira-files.json")), DesktopProfileStore.JsonOptions)
                   ?? throw new InvalidDataException("Список файлов игры повреждён.");
        // A whole-folder move is tried only when both paths share a drive root.
        if (string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase))
        {
            // One disk: move the whole folder at once when the destination is empty; if that
            // fails, fall back to copying file by file.
            if (!Directory.Exists(to) || !Directory.EnumerateFileSystemEntries(to).Any())
            {
                try
                {
                    // Directory.Move needs the target not to exist, so an empty destination is
                    // removed first and only its parent is created.
                    if (Directory.Exists(to)) Directory.Delete(to);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    Directory.Move(from, to);
                    progress?.Report(100);
                    return;
                }
                catch (IOException) { }
            }
        }
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(from)) + Path.DirectorySeparatorChar;
        // The game's own files from the installation list, plus the release marker and the list itself.
        var names = new List<string>();
        foreach (var entry in list.Files ?? [])
        {
            if (string.IsNullOrWhiteSpace(entry.Path) || Path.IsPathRooted(entry.Path))
                throw new InvalidDataException("Список файлов игры повреждён.");
            var candidate = Path.GetFullPath(Path.Combine(root, entry.Path));
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Список файлов игры повреждён.");
            // Only files that exist are kept, as paths relative to root, such as "bin\x.dll".
            if (File.Exists(candidate)) names.Add(candidate[root.Length..]);
        }
        names.Add("garvira-release.json");
        names.Add("garvira-files.json");
        var total = names.Where(name => File.Exists(Path.Combine(root, name)))
            .Sum(name => new FileInfo(Path.Combine(root, name)).Length);
        Directory.CreateDirectory(to);
        var free = new DriveInfo(Path.GetPathRoot(to)!).AvailableFreeSpace;
        // The copy needs the game's size plus 512 MiB of free space: a 3 GiB game needs 3.5 GiB
        // free. The message divides by 2^30 to show GB.
        if (free < total + 512L * 1024 * 1024)
            throw new IOException($"На диске {Path.GetPathRoot(to)} не хватает места: нужно {total / 1073741824.0:0.0} ГБ, свободно {free / 1073741824.0:0.0} ГБ.");
        long written = 0;
        // A 4 MiB buffer does the copying. A FileStream buffer size of 1 turns off the stream's
        // own buffering, so each read and write goes straight through.
        var buffer = new byte[4 * 1024 * 1024];
        var reported = -1;
        foreach (var name in names)
        {
            var source = Path.Combine(root, name);
            if (!File.Exists(source)) continue;
            var target = Path.Combine(to, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan))
            {
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    output.Write(buffer, 0, read);
                    written += read;
                    // written*100/total gives the percent: 1.5 GiB of 3 GiB reports 50, and an
                    // empty set reports 100.
                    var percent = total > 0 ? (int)(written * 100 / total) : 100;
                    // A report is sent only when the whole percent changes, so there are at most
                    // 101 reports however many chunks are copied.
                    if (percent != reported) { reported = percent; progress?.Report(percent); }
                }
            }
            // The copy keeps each source file's last-write time.
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
        }
    }

    public string HomePlayCaption => IsClientTransferActive ? "ЗАГРУЗКА" : PrimaryGameCaption;

    public bool HasHomeError => !IsClientTransferActive && !string.IsNullOrEmpty(Notice);

    /// <summary>
    /// The one line between the statistics and the action: the outcome of an operation if
    /// there was one, otherwise the access notice. Empty while an operation is running.
    /// </summary>
    public string? HomeMessage
    {
        get
        {
            // Nothing shows while a transfer or other operation runs, so no stale outcome appears
            // over progress.
            if (IsClientTransferActive || IsBusy) return null;
            if (!string.IsNullOrEmpty(Notice)) return Notice;
            var message = AccessNotice;
            // With no access problem, a short access notice stays hidden: 20 characters is not
            // shown, while over 34 is.
            return message is not null && (AccessProblem || message.Length > 34) ? message : null;
        }
    }
    public bool HasHomeMessage => HomeMessage is not null;
    /// <summary>How the message reads: red for problems and blocks, muted otherwise.</summary>
    public bool HomeMessageIsProblem => !string.IsNullOrEmpty(Notice) || AccessProblem;

    /// <summary>A ban, a denied download or a closed entry blocks the main action, so it is always explained.</summary>
    private bool AccessProblem => !IsDeveloperInstallation && HasSession
        && (AccountBanned || _accounts.ClientAccess?.Permission == ClientDownloadPermission.Denied
            || (HasClientFiles && JoinClosed));

    /// <summary>A progress line exists only while a transfer moves something.</summary>
    public string TransferPercentCaption => IsClientTransferActive ? $"{TransferPercent:0} %" : "";

    /// <summary>
    /// These three values depend on the same inputs, so they are raised together whenever Notice or
    /// access state changes.
    /// </summary>
    private void NotifyHomeMessage()
    {
        OnPropertyChanged(nameof(HomeMessage));
        OnPropertyChanged(nameof(HasHomeMessage));
        OnPropertyChanged(nameof(HomeMessageIsProblem));
    }

    /// <summary>
    /// There are always exactly five slots. Two news items give two filled slots and three empty
    /// ones, and items past the fifth are not shown.
    /// </summary>
    public IReadOnlyList<LauncherNewsSlot> NewsRows =>
        [.. Enumerable.Range(0, 5).Select(index => new LauncherNewsSlot(index < NewsItems.Count ? NewsItems[index] : null))];

    public bool HasNews => NewsItems.Count != 0;
    /// <summary>
    /// Play is offered only when the files are present and no update package is pending; otherwise
    /// the main button installs.
    /// </summary>
    public ICommand PrimaryGameCommand => HasClientFiles && ClientUpdatePackage is null
        ? PlayCommand
        : InstallClientCommand;
    public string PrimaryGameCaption => GameDownloadsEnabled && ClientUpdatePackage is not null
        ? HasClientFiles ? "ОБНОВИТЬ" : DownloadCaption
        : GameActionCaption;
}
