namespace Garvira.Launcher.Services;

/// <summary>
/// The launcher's presence on the site, as LauncherPresenceService last saw it.
/// </summary>
public enum LauncherPresenceState
{
    Off,
    Starting,
    Online,
    Degraded,
}
