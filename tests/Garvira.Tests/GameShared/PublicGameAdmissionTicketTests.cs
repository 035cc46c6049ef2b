/*
 * Signs version 2 public-game admission tickets the way the ticket service does and checks client
 * verification against a trust policy and a verified launch account. Policy and Ticket are
 * internal so PublicLaunchTests can reuse the same key, scope and build. The tests cover
 * acceptance, refusal for another subject, expiry, a changed payload or another build, and the
 * handoff that re-verifies the ticket when it is decoded.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvira.Game.Shared.Network.PublicGameV2;

namespace Garvira.Tests.GameShared;

public sealed class PublicGameAdmissionTicketTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_900_000_000);
    /// <summary>
    /// The client build hash is 64 'B' characters; passing any other value to Policy gives a scope
    /// the ticket does not match.
    /// </summary>
    internal static readonly string Build = new('B', 64);
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The verified account's launch window runs 15 seconds from Now, and each run gets a new
    /// launch id.
    /// </summary>
    private static readonly PublicGameVerifiedLaunchAccount Account = new(
        "https://garvira.example/|42", 3, Guid.NewGuid().ToString("N"),
        Now.ToUnixTimeSeconds(), Now.ToUnixTimeSeconds() + 15);

    internal static PublicGameClientTrustPolicy Policy(string build) => new(
        new PublicGameAdmissionScope(new string('a', 32), 7777, "garvira-online-characters-6-account-join",
            "play.example", new string('A', 64), 1, build),
        new Dictionary<string, string> { ["issuer-1"] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) });

    // What the ticket service signs: the claims for the policy's scope, under the v2 signing prefix.
    internal static string Ticket(string? subject = null, long? issuedAt = null, Func<byte[], byte[]>? tamper = null)
    {
        // The claims copy every scope field from the policy, so the ticket matches the scope only
        // while the same build is passed.
        var scope = Policy(Build).Scope;
        long now = issuedAt ?? Now.ToUnixTimeSeconds();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new PublicGameAdmissionClaims(
            PublicGameAdmissionTicket.PayloadSchema, PublicGameAdmissionTicket.ContractId,
            PublicGameAdmissionTicket.Purpose, PublicGameAdmissionTicket.Issuer,
            PublicGameAdmissionTicket.Audience, PublicGameAdmissionTicket.ServerId,
            scope.Instance, scope.Port, scope.Protocol, PublicGameAdmissionTicket.AdmissionVersion,
            scope.EndpointHost, PublicGameAdmissionTicket.Transport,
            PublicGameAdmissionTicket.TransportAuthentication, scope.TrustAnchorSha256,
            scope.TrustConfigurationEpoch, scope.ClientBuildSha256, subject ?? Account.Subject, "Player", "Server", 1,
            now, now + 90, new string('C', 48)));
        // The signature covers the ASCII signing prefix followed by the payload, so a signature
        // over the payload alone does not verify.
        var signature = Key.SignData([.. Encoding.ASCII.GetBytes(PublicGameAdmissionTicket.SigningPrefix), .. payload],
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The tamper function runs after signing, so a tampered payload still carries the
        // signature of the original bytes.
        return JsonSerializer.Serialize(new
        {
            Schema = 1, KeyId = "issuer-1",
            Payload = Convert.ToBase64String(tamper?.Invoke(payload) ?? payload),
            Signature = Convert.ToBase64String(signature)
        });
    }

    [Fact]
    public void SignedTicketForTheVerifiedAccountIsAdmitted()
    {
        var admission = PublicGameAdmissionTicket.VerifyForClient(Ticket(), Policy(Build), Account, Now.AddSeconds(2));

        Assert.Equal("Player", admission.Claims.Name);
        Assert.Equal(64, admission.OwnerIdentity.Length);
        // The byte overload gives an equal result for the same ticket text.
        Assert.Equal(admission, PublicGameAdmissionTicket.VerifyForClient(
            Encoding.UTF8.GetBytes(Ticket()), Policy(Build), Account, Now.AddSeconds(2)));
    }

    [Fact]
    public void TicketIsRefusedForAnotherAccountAfterItsLifetimeWhenChangedOrForAnotherBuild()
    {
        void Refused(string ticket, PublicGameClientTrustPolicy policy, PublicGameVerifiedLaunchAccount account, DateTimeOffset now) =>
            Assert.Throws<InvalidOperationException>(() => PublicGameAdmissionTicket.VerifyForClient(ticket, policy, account, now));

        Refused(Ticket(), Policy(Build), Account with { Subject = "https://garvira.example/|43" }, Now);
        // The ticket expires at now + 90, and at exactly that second it is refused.
        Refused(Ticket(), Policy(Build), Account, Now.AddSeconds(90));
        // Replacing "Player" with "Playes" keeps the payload the same length, so only the
        // signature check can catch it.
        Refused(Ticket(tamper: payload => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("Player", "Playes"))),
            Policy(Build), Account, Now);
        Refused(Ticket(), Policy(new string('D', 64)), Account, Now);
    }

    [Fact]
    public void HandoffCarriesTheTicketAndAccountAndIsVerifiedAgainWhenDecoded()
    {
        string ticket = Ticket();
        byte[] plaintext = PublicGameAdmissionHandoff.EncodeForProtection(ticket, Policy(Build), Account, Now);

        // Decoding at +30 s is past the account's 15-second window but still accepted, while +91 s
        // is past the ticket's own expiry and is refused.
        var decoded = PublicGameAdmissionHandoff.DecodeAfterUnprotect(plaintext, Policy(Build), Account.LaunchId, Now.AddSeconds(30));

        Assert.Equal(ticket, decoded.Ticket);
        Assert.Equal(Account, decoded.AccountContext);
        Assert.Throws<InvalidOperationException>(() =>
            PublicGameAdmissionHandoff.DecodeAfterUnprotect(plaintext, Policy(Build), Account.LaunchId, Now.AddSeconds(91)));
    }
}
