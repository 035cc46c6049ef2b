namespace Garvira.Desktop.Shared;

/// <summary>
/// Time and disk budgets that grow with the size of a signed game package.
/// </summary>
public static class GamePackageBudget
{
    /// <summary>
    /// Ten minutes plus the package read at 10 MiB/s: a 3 GiB package gets about 15 minutes.
    /// </summary>
    public static TimeSpan VerificationTimeout(UpdateArtifact artifact)
        => TimeSpan.FromMinutes(10) + TimeSpan.FromSeconds(Math.Max(0, artifact.Bytes) / (10d * 1024 * 1024));

    /// <summary>
    /// Thirty minutes plus the package at 256 KiB/s, capped at a day, so a slow line and a paused
    /// transfer still finish: a 3 GiB package gets about 3 h 55 min.
    /// </summary>
    public static TimeSpan DownloadTimeout(UpdateArtifact artifact)
        => TimeSpan.FromMinutes(30) + TimeSpan.FromSeconds(Math.Min(Math.Max(0, artifact.Bytes) / (256d * 1024),
            TimeSpan.FromHours(23.5).TotalSeconds));

    /// <summary>
    /// Room for the whole package under the workspace's downloads and, when a game folder is
    /// given, as much again on its drive for the installed copy.
    /// </summary>
    public static void EnsureDownloadSpace(string workspace, string? gameRoot, UpdateArtifact artifact)
    {
        EnsureSpace(workspace, artifact.Bytes);
        if (gameRoot is not null) EnsureSpace(gameRoot, artifact.Bytes);
    }

    /// <summary>
    /// Throws NotEnoughDiskSpaceException when the drive of directory has less than bytes free. A
    /// drive that cannot be measured, such as a network share, is not checked.
    /// </summary>
    public static void EnsureSpace(string directory, long bytes)
    {
        if (bytes <= 0) return;
        DriveInfo drive;
        long available;
        try
        {
            drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
            available = drive.AvailableFreeSpace;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException) { return; }
        if (available < bytes) throw new NotEnoughDiskSpaceException(drive.Name, bytes, available);
    }
}
