using Garvira.Game.Shared.Network.PublicGameV2;

namespace Garvira.Launcher.Services;

/// <summary>
/// Issues one signed public game admission ticket for a verified launch account.
/// </summary>
public interface IPublicGameTicketIssuer
{
    Task<string> RequestAsync(string bearer, PublicGameClientTrustPolicy policy, PublicGameVerifiedLaunchAccount account, CancellationToken token);
}
