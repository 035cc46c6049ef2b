namespace Garvira.Launcher.Models;

/// <summary>Account shown in the launcher and used by future platform services.</summary>
/// <param name="Id">Stable account identifier.</param>
/// <param name="Name">Public profile name.</param>
/// <param name="BackendVerified">True when the session was accepted by the registration service.</param>
/// <param name="AvatarUrl">Optional remote avatar URL; the desktop caches it before rendering.</param>
/// <param name="RoleName">Optional platform role label shown under the nickname.</param>
/// <param name="RoleColor">Optional #RRGGBB color of the role badge.</param>
/// <param name="Since">Optional date when the platform account was created.</param>
/// <param name="AnimatedAvatarUrl">Optional animated (GIF) avatar URL from the site.</param>
/// <param name="AvatarCrop">Optional round-crop region inside the avatar image.</param>
public sealed record LauncherAccount(string Id, string Name, bool BackendVerified,
    string? AvatarUrl = null, string? RoleName = null, string? RoleColor = null, DateTime? Since = null,
    string? AnimatedAvatarUrl = null, AvatarCrop? AvatarCrop = null);

/// <summary>Region of the source image that becomes the round avatar, stored in image proportions.</summary>
/// <param name="X">Crop left edge as a fraction of the image width (0..1).</param>
/// <param name="Y">Crop top edge as a fraction of the image height (0..1).</param>
/// <param name="Side">Crop side as a fraction of the shorter image side (0..1).</param>
public sealed record AvatarCrop(double X, double Y, double Side);

/// <summary>Launcher account operation result without exposing repository-specific details to the UI layer.</summary>
/// <param name="Account">Authenticated account, null when the operation failed.</param>
/// <param name="Message">Russian status message displayed in the launcher.</param>
/// <param name="RequiresTwoFactor">True when the account is protected and needs an authenticator code.</param>
public sealed record AccountResult(LauncherAccount? Account, string Message, bool RequiresTwoFactor = false)
{
    /// <summary>Gets a value indicating whether account, registration or recovery completed successfully.</summary>
    public bool Success => Account is not null;
}
