namespace Garvira.Desktop.Shared;

/// <summary>
/// A portable launcher folder and its update state under %LOCALAPPDATA%\GARVIRA\LauncherUpdates:
/// the last report, health and readiness files, and the lease that keeps two updates apart.
/// </summary>
public static class LauncherUpdateLayout
{
    /// <summary>The launcher folder as a full path without a trailing separator; it may be missing while an update is recovered.</summary>
    public static string ValidateRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new ArgumentException("The launcher folder must be a full path.");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The swap moves the folder aside, so it needs a parent folder.
        if (Path.GetDirectoryName(full) is null) throw new ArgumentException("The launcher cannot live in a drive root.");
        return full;
    }

    /// <summary>Per launcher folder; created on first use.</summary>
    public static string StateRoot(string launcherRoot)
        => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARVIRA", "LauncherUpdates",
            DesktopProfileStore.WorkspaceKey(Path.GetFullPath(launcherRoot)))).FullName;

    public static string ReportPath(string launcherRoot) => Path.Combine(StateRoot(launcherRoot), "last-update.json");

    /// <summary>Held open exclusively for the whole update; a second helper fails to take it.</summary>
    public static FileStream AcquireUpdateLease(string launcherRoot)
        => new(Path.Combine(StateRoot(launcherRoot), "update.lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
}
