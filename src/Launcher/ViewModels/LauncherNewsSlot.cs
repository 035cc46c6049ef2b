namespace Garvira.Launcher.ViewModels;

/// <summary>
/// One of the five rows of the home page's news list; a row without a news item is empty.
/// </summary>
public sealed class LauncherNewsSlot(LauncherNewsItem? item)
{
    public LauncherNewsItem? Item { get; } = item;

    public bool IsEmpty => Item is null;
}
