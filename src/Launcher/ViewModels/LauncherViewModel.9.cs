using System.Text.Json;
using System.Windows;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Garvira.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _sharingActive;

    [ObservableProperty]
    private string _sharingState;

    [ObservableProperty]
    private bool _updateOfferOpen;

    [ObservableProperty]
    private string _updateOfferTitle;

    [ObservableProperty]
    private string _updateOfferText;

    [ObservableProperty]
    private string[] _updateOfferNotes;

    [ObservableProperty]
    private string _updateOfferCurrent;

    [ObservableProperty]
    private string _updateOfferNext;

    [ObservableProperty]
    private string _updateOfferAccept;

    [ObservableProperty]
    private bool _updateOfferIsFailure;

    private AsyncRelayCommand? signOutCommand;
    private RelayCommand? openSiteCommand;
    private RelayCommand? openDiscordCommand;
    private RelayCommand? openRegistrationCommand;
    private RelayCommand? openPasswordRecoveryCommand;
    private RelayCommand? cancelVerificationCommand;
    private AsyncRelayCommand? verifyClientCommand;
    private AsyncRelayCommand? playCommand;
    private RelayCommand? cancelPreparationCommand;
    private AsyncRelayCommand? checkUpdatesCommand;
    private AsyncRelayCommand? checkUpdatesNowCommand;
    private AsyncRelayCommand? installLauncherCommand;
    private AsyncRelayCommand? installPanelCommand;
    private AsyncRelayCommand? installClientCommand;
    private AsyncRelayCommand? saveSettingsCommand;
    private RelayCommand? cancelSettingsCommand;
    private RelayCommand? openServerPanelCommand;
    private RelayCommand? openLogsCommand;
    private AsyncRelayCommand? diagnoseCommand;
    private RelayCommand? askDeleteGameCommand;
    private RelayCommand? cancelDeleteGameCommand;
    private AsyncRelayCommand? confirmDeleteGameCommand;
    private RelayCommand? chooseGameDirectoryCommand;
    private RelayCommand? cancelGameDirectoryCommand;
    private AsyncRelayCommand? confirmGameDirectoryCommand;
    private RelayCommand? toggleTransferPauseCommand;
    private RelayCommand? cancelClientTransferCommand;
    private RelayCommand? showPresentationSettingsCommand;

    /// <summary>
    /// Each command is built on first access and cached. Its CanExecute predicate is read only when
    /// the command is told to re-check, which is why the change hooks below call
    /// NotifyCanExecuteChanged or NotifyInstallCommands.
    /// </summary>
    public IAsyncRelayCommand SignOutCommand => signOutCommand ??= new AsyncRelayCommand(SignOutAsync);

    public IRelayCommand OpenSiteCommand => openSiteCommand ??= new RelayCommand(OpenSite);

    public IRelayCommand OpenDiscordCommand => openDiscordCommand ??= new RelayCommand(OpenDiscord);

    public IRelayCommand OpenRegistrationCommand => openRegistrationCommand ??= new RelayCommand(OpenRegistration);

    public IRelayCommand OpenPasswordRecoveryCommand => openPasswordRecoveryCommand ??= new RelayCommand(OpenPasswordRecovery);

    public IRelayCommand CancelVerificationCommand => cancelVerificationCommand ??= new RelayCommand(CancelVerification, () => IsVerifying);

    public IAsyncRelayCommand VerifyClientCommand => verifyClientCommand ??= new AsyncRelayCommand(VerifyClientAsync, () => CanVerifyClient);

    public IAsyncRelayCommand PlayCommand => playCommand ??= new AsyncRelayCommand(PlayAsync, CanPlay);

    public IRelayCommand CancelPreparationCommand => cancelPreparationCommand ??= new RelayCommand(CancelPreparation, CanCancelPreparation);

    public IAsyncRelayCommand CheckUpdatesCommand => checkUpdatesCommand ??= new AsyncRelayCommand(CheckUpdatesAsync);

    public IAsyncRelayCommand CheckUpdatesNowCommand => checkUpdatesNowCommand ??= new AsyncRelayCommand(CheckUpdatesNowAsync, () => CanUpdateLauncherNow);

    public IAsyncRelayCommand InstallLauncherCommand => installLauncherCommand ??= new AsyncRelayCommand(InstallLauncherAsync, () => CanInstallLauncher);

    public IAsyncRelayCommand InstallPanelCommand => installPanelCommand ??= new AsyncRelayCommand(InstallPanelAsync, () => CanInstallPanel);

    public IAsyncRelayCommand InstallClientCommand => installClientCommand ??= new AsyncRelayCommand(InstallClientAsync, () => CanInstallClient);

    public IAsyncRelayCommand SaveSettingsCommand => saveSettingsCommand ??= new AsyncRelayCommand(SaveSettingsAsync);

    public IRelayCommand CancelSettingsCommand => cancelSettingsCommand ??= new RelayCommand(CancelSettings);

    public IRelayCommand OpenServerPanelCommand => openServerPanelCommand ??= new RelayCommand(OpenServerPanel, CanOpenServerPanel);

    public IRelayCommand OpenLogsCommand => openLogsCommand ??= new RelayCommand(OpenLogs);

    public IAsyncRelayCommand DiagnoseCommand => diagnoseCommand ??= new AsyncRelayCommand(DiagnoseAsync);

    public IRelayCommand AskDeleteGameCommand => askDeleteGameCommand ??= new RelayCommand(AskDeleteGame, CanDeleteGame);

    public IRelayCommand CancelDeleteGameCommand => cancelDeleteGameCommand ??= new RelayCommand(CancelDeleteGame);

    public IAsyncRelayCommand ConfirmDeleteGameCommand => confirmDeleteGameCommand ??= new AsyncRelayCommand(ConfirmDeleteGameAsync);

    public IRelayCommand ChooseGameDirectoryCommand => chooseGameDirectoryCommand ??= new RelayCommand(ChooseGameDirectory);

    public IRelayCommand CancelGameDirectoryCommand => cancelGameDirectoryCommand ??= new RelayCommand(CancelGameDirectory);

    public IAsyncRelayCommand ConfirmGameDirectoryCommand => confirmGameDirectoryCommand ??= new AsyncRelayCommand(ConfirmGameDirectoryAsync);

    public IRelayCommand ToggleTransferPauseCommand => toggleTransferPauseCommand ??= new RelayCommand(ToggleTransferPause, () => IsClientTransferActive);

    public IRelayCommand CancelClientTransferCommand => cancelClientTransferCommand ??= new RelayCommand(CancelClientTransfer, () => IsClientTransferActive);

    public IRelayCommand ShowPresentationSettingsCommand => showPresentationSettingsCommand ??= new RelayCommand(ShowPresentationSettings);

    partial void OnHasSessionChanged(bool value)
    {
        NotifyAccountCard();
        OnPropertyChanged("AccountConnectionLabel");
        NotifyPrimaryState();
        // Signing out tears down per-session state: settings and any open article close, and a
        // running transfer is cancelled. The null check covers having no transfer at all.
        if (!value)
        {
            SettingsOpen = false;
            CloseNewsArticle();
            _clientTransferCancellation?.Cancel();
            // The chained assignment blanks both captions at once, and each change re-raises
            // FooterDetailCaption, so the footer clears without waiting for the cancelled
            // transfer.
            TransferSizeCaption = TransferSpeedCaption = "";
            ResetClientAccess();
        }
        NotifyInstallCommands();
        VerifyClientCommand.NotifyCanExecuteChanged();
        AccountPageChanged?.Invoke();
    }

    partial void OnAccountNameChanged(string value)
    {
        NotifyAccountCard();
    }

    partial void OnHasClientFilesChanged(bool value)
    {
        NotifyInstallCommands();
        NotifyPrimaryState();
    }

    partial void OnUpdateProgressChanged(string value)
    {
        // Launcher progress text is mirrored only while a product other than the game installs;
        // with no install (empty) or "Game", the message is left as it is.
        if (_installingProduct is not ("" or "Game"))
        {
            LauncherInstallMessage = value;
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyInstallCommands();
        NotifyPrimaryState();
        // Order sets priority: a running client wins over verification, and verification over
        // generic busy, so a verify that sets IsBusy still shows its own caption.
        PlayCaption = ClientRunning ? "ЗАПУЩЕНО" : IsVerifying ? "ПРОВЕРКА…" : value ? "ПОДГОТОВКА…" : "ИГРАТЬ";
    }

    partial void OnServerReadyChanged(bool value)
    {
        NotifyInstallCommands();
    }

    partial void OnClientRunningChanged(bool value)
    {
        NotifyInstallCommands();
        NotifyPrimaryState();
    }

    partial void OnClientStatusChanged(string value)
    {
        // Change hooks run only when the value actually differs, so writing the same status again
        // does not set this flag.
        _statusNewerThanOperation = true;
    }

    partial void OnNoticeChanged(string value)
    {
        OnPropertyChanged("HasHomeError");
        NotifyHomeMessage();
        // Only non-empty notices are logged, so clearing the notice leaves no log entry.
        if (!string.IsNullOrEmpty(value))
        {
            Logs.Append("Сообщение игроку: " + value);
        }
    }

    /// <summary>
    /// Both derived properties read NeedsGameDirectory and raise nothing on their own.
    /// </summary>
    partial void OnNeedsGameDirectoryChanged(bool value)
    {
        OnPropertyChanged("GameDirectoryReady");
        OnPropertyChanged("CanCancelGameDirectory");
        AccountPageChanged?.Invoke();
    }

    partial void OnGameDirectoryChoiceChanged(string value)
    {
        // Editing the chosen path drops the previous error, so it never describes a different
        // path.
        GameDirectoryError = "";
    }

    partial void OnIsClientTransferActiveChanged(bool value)
    {
        NotifyPrimaryState();
        OnPropertyChanged("TransferStageCaption");
        OnPropertyChanged("FooterDetailCaption");
        OnPropertyChanged("TransferPercentCaption");
        OnPropertyChanged("HomePlayCaption");
        OnPropertyChanged("HasHomeError");
        // Both commands' CanExecute reads IsClientTransferActive. Without these calls the pause
        // and cancel buttons keep their old enabled state.
        ToggleTransferPauseCommand.NotifyCanExecuteChanged();
        CancelClientTransferCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The pause icon, hint and stage caption are computed from IsTransferPaused, so each must be
    /// re-raised here.
    /// </summary>
    partial void OnIsTransferPausedChanged(bool value)
    {
        OnPropertyChanged("PauseTransferIcon");
        OnPropertyChanged("PauseTransferHint");
        OnPropertyChanged("TransferStageCaption");
    }

    /// <summary>
    /// FooterDetailCaption combines the size and speed captions and must be refreshed when either
    /// changes.
    /// </summary>
    partial void OnTransferSizeCaptionChanged(string value)
    {
        OnPropertyChanged("FooterDetailCaption");
    }

    partial void OnTransferSpeedCaptionChanged(string value)
    {
        OnPropertyChanged("FooterDetailCaption");
    }
}
