/*
 * Immutable record repeating seven of the claims' fields by name and type: instance, port,
 * protocol, endpoint host, trust settings and client build hash.
 */
namespace Garvira.Game.Shared.Network.ClosedTest;

public sealed record ClosedTestAdmissionScope(
    string Instance,
    int Port,
    string Protocol,
    string EndpointHost,
    string TrustAnchorSha256,
    long TrustConfigurationEpoch,
    string ClientBuildSha256);
