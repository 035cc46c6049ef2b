using CommunityToolkit.Mvvm.ComponentModel;

namespace Garvira.Launcher.ViewModels
{
    public partial class LauncherViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public property for each field marked like this, named without
        /// the underscore and capitalized. Set that property rather than the field, since only the
        /// property raises change notifications.
        /// </summary>
        [ObservableProperty]
        private string[] _releaseNotes;

        /// <summary>
        /// Bindings to GameActionCaption refresh whenever the play caption changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(GameActionCaption))]
        private string _playCaption;

        [ObservableProperty]
        private string _profileCaption;

        [ObservableProperty]
        private bool _settingsOpen;

        /// <summary>
        /// Each change to the step also raises change notifications for the five DeleteGame names
        /// below, so bindings to them re-read their values. A further value derived from the step
        /// needs its own entry here, or its binding stays stale.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DeleteGameOpen))]
        [NotifyPropertyChangedFor(nameof(DeleteGameTitle))]
        [NotifyPropertyChangedFor(nameof(DeleteGameText))]
        [NotifyPropertyChangedFor(nameof(DeleteGameAccept))]
        [NotifyPropertyChangedFor(nameof(DeleteGameDeleting))]
        private int _deleteGameStep;

        [ObservableProperty]
        private string _moveGameProgress;

        [ObservableProperty]
        private bool _needsGameDirectory;

        [ObservableProperty]
        private string _gameDirectoryChoice;

        [ObservableProperty]
        private string _gameDirectoryError;

        [ObservableProperty]
        private bool _isChoosingGameDirectory;

        [ObservableProperty]
        private LauncherNewsItem? _featuredNews;

        [ObservableProperty]
        private LauncherNewsItem? _openedNews;

        [ObservableProperty]
        private bool _newsArticleOpen;

        [ObservableProperty]
        private string _newsStatus;

        [ObservableProperty]
        private bool _isClientTransferActive;

        [ObservableProperty]
        private bool _isTransferPaused;

        [ObservableProperty]
        private string _transferSizeCaption;

        [ObservableProperty]
        private string _transferSpeedCaption;

        [ObservableProperty]
        private bool _isUpdatingLauncher;

        [ObservableProperty]
        private bool _selfUpdateCancellable;

        [ObservableProperty]
        private bool _selfUpdateFailed;

        [ObservableProperty]
        private string _selfUpdateCaption;

        [ObservableProperty]
        private double _selfUpdatePercent;

        [ObservableProperty]
        private string _gameDiskCaption;

        [ObservableProperty]
        private string _gameFilesCaption;

        [ObservableProperty]
        private string _gameFilesDetails;

        [ObservableProperty]
        private string _gameFilesState;

        [ObservableProperty]
        private string _supportLogMessage;

        [ObservableProperty]
        private bool _sharingFooterVisible;

        [ObservableProperty]
        private string _sharingFooterState;

        [ObservableProperty]
        private string _sharingFooterText;

        [ObservableProperty]
        private string _sharingFooterTip;
    }
}
