using System.Globalization;
using Garvira.Desktop.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Garvira.Launcher.ViewModels;
/// <summary>
/// The settings page's editable copy of the profile. Edits stay here until the caller saves them;
/// Reload discards them and reads the stored profile again.
/// </summary>
public partial class ProfileEditor : ObservableObject
{
    private readonly DesktopProfileStore _store;
    [ObservableProperty] private bool _minimizeLauncherOnPlay;
    [ObservableProperty] private bool _restoreLauncherAfterGame;
    [ObservableProperty] private bool _shareGame;
    [ObservableProperty] private int _shareSpeedMb;
    [ObservableProperty] private bool _shareInGame;
    [ObservableProperty] private int _shareInGameKb;
    public ProfileEditor(DesktopProfileStore store)
    {
        _store = store;
        Reload();
    }
    public void Reload()
    {
        DesktopProfile profile = _store.Load();
        MinimizeLauncherOnPlay = profile.MinimizeLauncherOnPlay;
        RestoreLauncherAfterGame = profile.RestoreLauncherAfterGame;
        ShareGame = profile.ShareGame;
        ShareSpeedMb = profile.ShareSpeedMb;
        ShareInGame = profile.ShareInGame;
        ShareInGameKb = profile.ShareInGameKb;
    }
    /// <summary>
    /// From 1024 KB/s up it shows megabytes with a ru-RU comma, e.g. 1536 gives "1,5 МБ/с".
    /// </summary>
    public static string InGameCaption(int kbPerSecond) => kbPerSecond >= 1024
        ? (kbPerSecond / 1024.0).ToString("0.#", CultureInfo.GetCultureInfo("ru-RU")) + " МБ/с"
        : kbPerSecond + " КБ/с";
}
