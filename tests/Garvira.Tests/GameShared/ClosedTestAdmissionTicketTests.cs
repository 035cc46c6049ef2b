/*
 * Issues closed-test admission tickets with a static P-256 key registered under the key id
 * "closed-1", then checks verification against a scope, refusal for another scope, and single use
 * through the replay guard. Now is fixed at Unix time 1,900,000,000, so every lifetime check is
 * deterministic.
 */
using System.Security.Cryptography;
using Garvira.Game.Shared.Network.ClosedTest;

namespace Garvira.Tests.GameShared;

public sealed class ClosedTestAdmissionTicketTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_900_000_000);
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly Dictionary<string, string> Keys =
        new() { ["closed-1"] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) };
    /// <summary>
    /// Instance is 32 characters and both hashes are 64; the other scope fields come from the
    /// ticket class's own constants.
    /// </summary>
    private static readonly ClosedTestAdmissionScope Scope = new(new string('a', 32), 18777,
        ClosedTestAdmissionTicket.Protocol, ClosedTestAdmissionTicket.TlsServerName, new string('A', 64), 1, new string('B', 64));

    private static string Issue() =>
        ClosedTestAdmissionTicket.Issue(Key, "closed-1", Scope, "https://issuer.example/|42", "Player", 5, Now);

    [Fact]
    public void IssuedTicketVerifiesForItsScope()
    {
        var claims = ClosedTestAdmissionTicket.Verify(Issue(), Keys, Scope, Now.AddSeconds(10));

        Assert.Equal(("Player", 5L), (claims.Name, claims.SessionVersion));
        // Changing only Name leaves the owner identity unchanged, so that identity does not depend
        // on the display name.
        Assert.Equal(ClosedTestAdmissionTicket.OwnerIdentity(claims), ClosedTestAdmissionTicket.OwnerIdentity(claims with { Name = "Other" }));
    }

    [Fact]
    public void TicketForAnotherScopeIsRefused()
    {
        // The only difference from the issued scope is Instance, so binding to the instance alone
        // is enough to refuse the ticket.
        Assert.Throws<InvalidOperationException>(() =>
            ClosedTestAdmissionTicket.Verify(Issue(), Keys, Scope with { Instance = new string('b', 32) }, Now));
    }

    [Fact]
    public void ReplayGuardRefusesARepeat()
    {
        var claims = ClosedTestAdmissionTicket.Verify(Issue(), Keys, Scope, Now);
        // The guard is tied to the scope's instance before it consumes any claims.
        var guard = new ClosedTestAdmissionReplayGuard(Scope.Instance);

        Assert.True(guard.TryConsume(claims, Now));
        // The same claims one second later are refused even though the ticket is still within its
        // lifetime.
        Assert.False(guard.TryConsume(claims, Now.AddSeconds(1)));
    }
}
