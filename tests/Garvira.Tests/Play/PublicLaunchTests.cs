using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvira.Game.Shared.Network.PublicGameV2;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Play;

/// <summary>
/// The player's launch asks the ticket service through PublicGameTicketClient. The service is a
/// handler the test supplies; the ticket is signed with a key the test makes and handed in through
/// the trust policy.
/// </summary>
public sealed class PublicLaunchTests
{
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly PublicGameClientTrustPolicy Policy = new(
        new PublicGameAdmissionScope(new string('a', 32), 7777, "garvira-online-characters-6-account-join",
            "play.example", new string('A', 64), 1, new string('B', 64)),
        new Dictionary<string, string> { ["issuer-1"] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) });

    static string Ticket(string subject, long now)
    {
        var scope = Policy.Scope;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new PublicGameAdmissionClaims(
            PublicGameAdmissionTicket.PayloadSchema, PublicGameAdmissionTicket.ContractId,
            PublicGameAdmissionTicket.Purpose, PublicGameAdmissionTicket.Issuer,
            PublicGameAdmissionTicket.Audience, PublicGameAdmissionTicket.ServerId,
            scope.Instance, scope.Port, scope.Protocol, PublicGameAdmissionTicket.AdmissionVersion,
            scope.EndpointHost, PublicGameAdmissionTicket.Transport, PublicGameAdmissionTicket.TransportAuthentication,
            scope.TrustAnchorSha256, scope.TrustConfigurationEpoch, scope.ClientBuildSha256,
            subject, "Player", "Server", 1, now, now + 90, new string('C', 48)));
        byte[] signature = Key.SignData([.. Encoding.ASCII.GetBytes(PublicGameAdmissionTicket.SigningPrefix), .. payload],
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new
        {
            Schema = 1, KeyId = "issuer-1",
            Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature)
        });
    }

    [Fact]
    public async Task TicketClientReturnsATicketForTheVerifiedAccountOnly()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var account = new PublicGameVerifiedLaunchAccount("https://garvira.example/|42", 1, Guid.NewGuid().ToString("N"), now, now + 15);
        string ticket = Ticket(account.Subject, now);
        using var client = new PublicGameTicketClient(new HttpClient(new TicketService(ticket, now)));

        string issued = await client.RequestAsync("token-1", Policy, account, default);

        Assert.Equal(ticket, issued);
        Assert.Equal("Player", PublicGameAdmissionTicket.VerifyForClient(issued, Policy, account, DateTimeOffset.UtcNow).Claims.Name);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.RequestAsync("token-1", Policy, account with { Subject = "https://garvira.example/|43" }, default));
    }

    sealed class TicketService(string ticket, long now) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            using JsonDocument body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token));
            Assert.Equal("Bearer token-1", request.Headers.Authorization?.ToString());
            Assert.Equal(Policy.ClientBuildSha256, body.RootElement.GetProperty("clientBuildSha256").GetString());
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = new StringContent(JsonSerializer.Serialize(new
                {
                    schemaVersion = 2, requestId = body.RootElement.GetProperty("requestId").GetString(),
                    ticket, issuedAt = now, expiresAt = now + 90
                }), Encoding.UTF8, "application/json")
            };
            response.Headers.CacheControl = new() { NoStore = true };
            return response;
        }
    }
}
