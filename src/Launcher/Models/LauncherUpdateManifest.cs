using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Models;

/// <summary>Launcher update manifest content.</summary>
public sealed class LauncherUpdateManifest
{
    /// <summary>Gets the latest launcher version.</summary>
    public string LatestVersion { get; init; } = "";
    /// <summary>Gets the signed launcher update package.</summary>
    public SignedArtifact? SignedPackage { get; init; }
    /// <summary>Gets optional server control panel artifact metadata.</summary>
    public SignedArtifact? ServerPanelPackage { get; init; }
    /// <summary>Gets optional platform client artifact metadata.</summary>
    public SignedArtifact? ClientPackage { get; init; }
    /// <summary>Gets the message shown when the current launcher is up to date.</summary>
    public string StatusMessage { get; init; } = "Лаунчер обновлен. Можно играть.";
    /// <summary>Gets update notes shown as short status lines.</summary>
    public string[] ReleaseNotes { get; init; } = Array.Empty<string>();
}

/// <summary>Result of a launcher update check against an update manifest.</summary>
public sealed class LauncherUpdateResult
{
    /// <summary>Initializes an update check result.</summary>
    public LauncherUpdateResult(string currentVersion, string latestVersion, bool updateAvailable, string statusMessage, string manifestPath, string[] releaseNotes, DateTime checkedAt)
    {
        // Arguments are stored as given, with no null or format checks; UpdateAvailable comes from
        // the caller and is not derived here by comparing CurrentVersion with LatestVersion.
        CurrentVersion = currentVersion;
        LatestVersion = latestVersion;
        UpdateAvailable = updateAvailable;
        StatusMessage = statusMessage;
        ManifestPath = manifestPath;
        // The array is kept by reference, not copied, so later changes to the caller's array show
        // through ReleaseNotes.
        ReleaseNotes = releaseNotes;
        // CheckedAt keeps whatever DateTime Kind the caller passed; no conversion to UTC or local
        // time happens here.
        CheckedAt = checkedAt;
    }

    /// <summary>Gets the currently installed launcher version.</summary>
    public string CurrentVersion { get; }
    /// <summary>Gets the latest launcher version declared by the manifest.</summary>
    public string LatestVersion { get; }
    /// <summary>Gets a value indicating whether a launcher update is available.</summary>
    public bool UpdateAvailable { get; }
    /// <summary>Gets a human-readable status message.</summary>
    public string StatusMessage { get; }
    /// <summary>Gets the manifest path or URL that was checked.</summary>
    public string ManifestPath { get; }
    /// <summary>Gets release notes from the update manifest.</summary>
    public string[] ReleaseNotes { get; }
    /// <summary>Gets the timestamp of the check.</summary>
    public DateTime CheckedAt { get; }
}
