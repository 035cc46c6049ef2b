using System.Text.Json;

namespace Garvira.Desktop.Shared;

/// <summary>
/// Where a player's game folder may be and where its service files go: the journal and backups
/// beside the folder, reports, progress and probe evidence under
/// %LOCALAPPDATA%\GARVIRA\GameUpdates.
/// </summary>
public static class GameInstallationLayout
{
    /// <summary>
    /// A game folder the player chose: a full local path with a parent folder, neither the
    /// launcher folder nor inside or around it, and not in a developer workspace.
    /// </summary>
    public static string ValidateRoot(string choice, string launcherRoot)
    {
        if (string.IsNullOrWhiteSpace(choice) || !Path.IsPathFullyQualified(choice.Trim()) || choice.Trim().StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Выберите папку на локальном диске.");
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(choice.Trim()));
        string launcher = Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherRoot));
        // The journal and backups sit beside the folder, so a drive root can't hold a game.
        if (Path.GetDirectoryName(root) is null)
            throw new ArgumentException("Для игры нужна отдельная папка, а не корень диска.");
        if (Inside(root, launcher) || Inside(launcher, root))
            throw new ArgumentException("Папка игры не может совпадать с папкой лаунчера или содержать её.");
        if (IsInDeveloperWorkspace(root))
            throw new ArgumentException("Папка игры не может находиться в рабочей копии разработчика.");
        return root;
    }

    public static string ValidateSelected(string launcherRoot, string gameRoot) => ValidateRoot(gameRoot, launcherRoot);

    /// <summary>
    /// A developer workspace is, as for DesktopProfileStore.FindWorkspace, a folder that holds
    /// "Desktop Shared"; path or any folder above it counts.
    /// </summary>
    public static bool IsInDeveloperWorkspace(string path)
    {
        for (string? folder = Path.GetFullPath(path); folder is not null; folder = Path.GetDirectoryName(folder))
            if (Directory.Exists(Path.Combine(folder, "Desktop Shared"))) return true;
        return false;
    }

    /// <summary>Per launcher and game folder; created on first use.</summary>
    public static string StateRoot(string launcherRoot, string gameRoot)
        => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARVIRA", "GameUpdates",
            DesktopProfileStore.WorkspaceKey(Path.GetFullPath(launcherRoot)) + "-" + DesktopProfileStore.WorkspaceKey(Path.GetFullPath(gameRoot)))).FullName;

    public static string ReportPath(string launcherRoot, string gameRoot) => Path.Combine(StateRoot(launcherRoot, gameRoot), "last-install.json");

    public static string ProgressPath(string launcherRoot, string clientRoot) => Path.Combine(StateRoot(launcherRoot, clientRoot), "progress.json");

    public static string JournalPath(string gameRoot) => UpdateTransaction.ServicePath(gameRoot, "Game", "journal.json");

    /// <summary>Only a player installation can have downloads turned off, in launcher.settings.json.</summary>
    public static void AssertDownloadsEnabled(string launcherRoot)
    {
        string path = Path.Combine(launcherRoot, "launcher.settings.json");
        if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return;
        var settings = JsonSerializer.Deserialize<DownloadSettings>(File.ReadAllBytes(path), DesktopProfileStore.JsonOptions);
        if (settings is { PlayerInstallation: true, GameDownloadsEnabled: false })
            throw new InvalidOperationException("Скачивание ещё не открыто");
    }

    private sealed record DownloadSettings(bool PlayerInstallation, bool GameDownloadsEnabled);

    /// <summary>
    /// Marks the .garvira-* journals, backups and staged folders in parentDirectory hidden, so they
    /// don't show beside the game and launcher folders.
    /// </summary>
    public static void HideServiceItems(string parentDirectory, string launcherRoot)
    {
        if (!Directory.Exists(parentDirectory)) return;
        foreach (var item in new DirectoryInfo(parentDirectory).EnumerateFileSystemInfos(".garvira-*"))
            if (!Inside(item.FullName, Path.GetFullPath(launcherRoot)))
                item.Attributes |= FileAttributes.Hidden;
    }

    private static bool Inside(string path, string folder)
        => path.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
