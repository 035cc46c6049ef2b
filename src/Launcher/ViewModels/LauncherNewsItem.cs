using Garvira.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garvira.Launcher.ViewModels;

/// <summary>
/// One news entry as the home page shows it; Selected marks the entry picked in the news list.
/// </summary>
public partial class LauncherNewsItem(LauncherNews news) : ObservableObject
{
    public LauncherNews News { get; } = news;

    [ObservableProperty]
    private bool _selected;
}
