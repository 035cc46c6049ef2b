namespace Garvira.Game.Shared.Network.PublicGameV2
{
    // Exact identity of the already-admitted endpoint, deliberately free of
    // player/session data.
    public sealed record PublicGameAdmissionScope(
        string Instance,
        int Port,
        string Protocol,
        string EndpointHost,
        string TrustAnchorSha256,
        long TrustConfigurationEpoch,
        string ClientBuildSha256);
}
