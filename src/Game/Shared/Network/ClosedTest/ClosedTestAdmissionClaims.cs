/*
 * Immutable positional record of admission claims, compared by value: schema, contract, issuer and
 * audience, target server and endpoint, transport trust settings, client build hash, subject and
 * session fields, issue and expiry times, and nonce.
 */
namespace Garvira.Game.Shared.Network.ClosedTest;

public sealed record ClosedTestAdmissionClaims(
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
    string TlsServerName,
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
