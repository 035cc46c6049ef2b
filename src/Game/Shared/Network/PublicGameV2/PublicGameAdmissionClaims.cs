namespace Garvira.Game.Shared.Network.PublicGameV2;

/// <summary>
/// The signed payload of a public join ticket. Every PublicGameAdmissionScope field has a
/// same-named member here; parameter order sets Deconstruct order.
/// </summary>
public sealed record PublicGameAdmissionClaims(
    int Schema,
    string ContractId,
    string Purpose,
    string Issuer,
    string Audience,
    string ServerId,
    string Instance,
    int Port,
    string Protocol,
    int AdmissionVersion,
    string EndpointHost,
    string Transport,
    string TransportAuthentication,
    string TrustAnchorSha256,
    long TrustConfigurationEpoch,
    string ClientBuildSha256,
    string Subject,
    string Name,
    string Mode,
    long SessionVersion,
    long IssuedAt,
    long ExpiresAt,
    string Nonce);
