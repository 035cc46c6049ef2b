/*
 * Keeps the view model's derived state consistent when its generated observable properties change:
 * each partial On…Changed hook runs when its property takes a new value, re-raises change
 * notifications for dependent computed properties, and refreshes command availability. Losing the
 * session also tears down open panels and any client transfer. Hooks share the
 * NotifyInstallCommands and NotifyPrimaryState helpers, and assigning a property inside a hook
 * fires that property's own hook in turn.
 */
using System.Text.Json;
using System.Windows;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Garvira.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{

    partial void OnHasSessionChanged(bool value)
    {
        NotifyAccountCard();
        OnPropertyChanged("AccountConnectionLabel");
        NotifyPrimaryState();
        // On sign-out, close settings and the news article, cancel a running transfer (a null
        // cancellation source is skipped), and clear transfer captions before resetting client
        // access.
        if (!value)
        {
            SettingsOpen = false;
            CloseNewsArticle();
            _clientTransferCancellation?.Cancel();
            // The chained assignment sets the speed caption, then the size caption, so the footer
            // caption is re-raised by both hooks.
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
        // Progress is copied into the launcher message only when the installing product is neither
        // empty nor "Game"; a null product also passes this test.
        if (_installingProduct is not ("" or "Game"))
        {
            LauncherInstallMessage = value;
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyInstallCommands();
        NotifyPrimaryState();
        // The caption follows a fixed priority: running, then verifying, then busy, otherwise the
        // idle play text.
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
        _statusNewerThanOperation = true;
    }

    partial void OnNoticeChanged(string value)
    {
        OnPropertyChanged("HasHomeError");
        NotifyHomeMessage();
        // Empty notices are not logged, so clearing a notice adds no log line.
        if (!string.IsNullOrEmpty(value))
        {
            Logs.Append("Сообщение игроку: " + value);
        }
    }

    partial void OnNeedsGameDirectoryChanged(bool value)
    {
        OnPropertyChanged("GameDirectoryReady");
        OnPropertyChanged("CanCancelGameDirectory");
        AccountPageChanged?.Invoke();
    }

    partial void OnGameDirectoryChoiceChanged(string value)
    {
        // Editing the chosen directory clears any earlier validation error.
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
        ToggleTransferPauseCommand.NotifyCanExecuteChanged();
        CancelClientTransferCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsTransferPausedChanged(bool value)
    {
        OnPropertyChanged("PauseTransferIcon");
        OnPropertyChanged("PauseTransferHint");
        OnPropertyChanged("TransferStageCaption");
    }

    partial void OnTransferSizeCaptionChanged(string value)
    {
        OnPropertyChanged("FooterDetailCaption");
    }

    partial void OnTransferSpeedCaptionChanged(string value)
    {
        OnPropertyChanged("FooterDetailCaption");
    }
}
