using System.Collections.ObjectModel;

namespace Garvira.Game.Shared.Network.PublicGameV2;

/// <summary>
/// The join trust installed with the game client (client.json and ca.pem under
/// PublicGameAdmissionHandoff.WindowsTrustPolicyPath): the one endpoint scope a ticket must name
/// and the issuer keys, by KeyId as SubjectPublicKeyInfo Base64, that may sign it.
/// </summary>
public sealed class PublicGameClientTrustPolicy
{
    public PublicGameAdmissionScope Scope { get; }
    public IReadOnlyDictionary<string, string> IssuerKeys { get; }
    public string ClientBuildSha256 => Scope.ClientBuildSha256;

    public PublicGameClientTrustPolicy(
        PublicGameAdmissionScope scope,
        IReadOnlyDictionary<string, string> issuerKeys)
    {
        // Same shapes as the closed-test scope: Instance is 32 lowercase hex characters, both
        // SHA-256 values 64 uppercase ones; 1 to 8 issuer keys. Each key itself is checked as a
        // P-256 SubjectPublicKeyInfo when a ticket names it.
        if (scope == null || !PublicGameAdmissionTicket.Hex(scope.Instance, 32) ||
            scope.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(scope.Protocol) ||
            string.IsNullOrWhiteSpace(scope.EndpointHost) ||
            !PublicGameAdmissionTicket.Hex(scope.TrustAnchorSha256, 64, true) ||
            scope.TrustConfigurationEpoch <= 0 ||
            !PublicGameAdmissionTicket.Hex(scope.ClientBuildSha256, 64, true) ||
            issuerKeys == null || issuerKeys.Count is < 1 or > 8)
        {
            throw new InvalidDataException("Public join trust policy rejected.");
        }

        Scope = scope;
        // Copied, so later changes to the caller's dictionary do not alter the trusted keys.
        IssuerKeys = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(issuerKeys, StringComparer.Ordinal));
    }
}
