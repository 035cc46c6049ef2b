namespace Garvira.Launcher.Services;

/// <summary>
/// What the site says about downloading the game for the signed-in account. Unavailable means the
/// site could not be asked; Unconfirmed means nobody has asked yet.
/// </summary>
public enum ClientDownloadPermission
{
    Unconfirmed,
    Unavailable,
    Allowed,
    Denied,
}
