using System;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garvira.Launcher.ViewModels;

public partial class LauncherViewModel : ObservableObject
{
    [ObservableProperty]
    bool _rememberAccount;

    [ObservableProperty]
    String _accountName = "Guest";

    [ObservableProperty]
    ImageSource? _accountAvatar;
    [ObservableProperty]
    ObjectAnimationUsingKeyFrames? _accountAvatarAnimation;

    [ObservableProperty]
    String _authMessage;

    [ObservableProperty]
    String _clientPackageSize;

    /// <summary>
    /// TransferStageCaption depends on AvailableClientVersion, UpdateProgress, IsBusy and
    /// ClientStatus; any new input to it needs its own NotifyPropertyChangedFor here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameUpdateNotice))]
    [NotifyPropertyChangedFor(nameof(TransferStageCaption))]
    String _availableClientVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferPercentCaption))]
    [NotifyPropertyChangedFor(nameof(HomeProgressPercent))]
    double _transferPercent;

    [ObservableProperty]
    String _downloadCaption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GameActionCaption))]
    [NotifyPropertyChangedFor(nameof(GameVersionCaption))]
    bool _hasClientFiles;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferStageCaption))]
    String _updateProgress;

    [ObservableProperty]
    String _launcherInstallMessage;

    /// <summary>
    /// Setting the generated IsBusy property, not the field, is what refreshes TransferStageCaption
    /// and ShowHomeProgress and re-queries PlayCommand's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferStageCaption))]
    [NotifyPropertyChangedFor(nameof(ShowHomeProgress))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    bool _isBusy;

    /// <summary>
    /// ServerReady, ClientRunning and IsBusy together gate PlayCommand; each re-queries it on
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    bool _serverReady;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    bool _clientRunning;

    [ObservableProperty]
    String _endpoint;
    [ObservableProperty]
    String _serverStatus;
    [ObservableProperty]
    String _serverResponse;

    /// <summary>
    /// One change here refreshes four dependent captions, so assign ServerState through the
    /// generated property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerStateCaption))]
    [NotifyPropertyChangedFor(nameof(WorldStateWord))]
    [NotifyPropertyChangedFor(nameof(WorldStateLine))]
    [NotifyPropertyChangedFor(nameof(OnlineCaption))]
    String _serverState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferStageCaption))]
    String _clientStatus;

    /// <summary>
    /// Nullable; OnlineCaption is also refreshed by ServerState.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnlineCaption))]
    int? _worldPlayers;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FooterDetailCaption))]
    [NotifyPropertyChangedFor(nameof(GameVersionCaption))]
    String _clientVersion;

    [ObservableProperty]
    String _updateStatus;

    [ObservableProperty]
    String _latestVersion;

    /// <summary>
    /// Changing UpdateAvailable re-queries CheckUpdatesNowCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckUpdatesNowCommand))]
    bool _updateAvailable;

    [ObservableProperty]
    String _notice;

    [ObservableProperty]
    String _lastCheck;

    [ObservableProperty]
    String _diagnostics;
}
