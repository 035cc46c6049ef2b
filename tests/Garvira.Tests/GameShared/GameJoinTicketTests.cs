/*
 * Checks game join tickets signed with a static P-256 key: a round trip that returns the issued
 * claims, and refusal of a changed payload, another instance and an expired ticket. Now is fixed
 * at Unix time 1,900,000,000. The replay guard must accept a nonce once and refuse it after that.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garvira.Game.Shared.Network;

namespace Garvira.Tests.GameShared;

public sealed class GameJoinTicketTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_900_000_000);
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    private static string Issue() =>
        GameJoinTicket.Issue(Key, "instance-1", 7777, "garvira-1", "https://garvira.example/|42", "Player", "Server", Now);

    [Fact]
    public void IssuedTicketVerifiesWithItsClaims()
    {
        var claims = GameJoinTicket.Verify(Issue(), PublicKey, "instance-1", 7777, "garvira-1", false, Now.AddSeconds(10));

        Assert.Equal(("Player", "https://garvira.example/|42", 7777), (claims.Name, claims.Subject, claims.Port));
    }

    [Fact]
    public void ChangedPayloadOtherInstanceAndExpiredTicketsAreRefused()
    {
        // The ticket is a JSON envelope whose Payload is base64, so the test can edit the signed
        // bytes directly.
        var envelope = JsonSerializer.Deserialize<GameJoinEnvelope>(Issue())!;
        var payload = Convert.FromBase64String(envelope.Payload);
        // Flipping the low bit of the third-to-last payload byte leaves the signature as it was,
        // so verification must fail on the signature check.
        payload[^3] ^= 1;
        string changed = JsonSerializer.Serialize(envelope with { Payload = Convert.ToBase64String(payload) });

        Assert.Throws<InvalidOperationException>(() => GameJoinTicket.Verify(changed, PublicKey, "instance-1", 7777, "garvira-1", false, Now));
        // Only the instance argument differs from the accepted call.
        Assert.Throws<InvalidOperationException>(() => GameJoinTicket.Verify(Issue(), PublicKey, "instance-2", 7777, "garvira-1", false, Now));
        // The same ticket verifies at +10 s but not at +90 s, so its lifetime ends somewhere in
        // between.
        Assert.Throws<InvalidOperationException>(() => GameJoinTicket.Verify(Issue(), PublicKey, "instance-1", 7777, "garvira-1", false, Now.AddSeconds(90)));
    }

    [Fact]
    public void ReplayGuardRefusesTheSameNonceTwice()
    {
        var claims = GameJoinTicket.Verify(Issue(), PublicKey, "instance-1", 7777, "garvira-1", false, Now);
        var guard = new GameJoinReplayGuard();

        Assert.True(guard.TryConsume(claims, Now));
        // A second use one second later is refused because the nonce has already been consumed.
        Assert.False(guard.TryConsume(claims, Now.AddSeconds(1)));
    }
}
