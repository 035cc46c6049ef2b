/*
 * Drives the player's launch against ticket services the test supplies, with tickets signed by
 * PublicGameAdmissionTicketTests so the shared policy's key verifies them. TicketClient must
 * return a ticket only for the account it was issued to, and a prepared admission must encode only
 * while the same account stays signed in. Both tests use the real clock, since verification runs
 * at the current time.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Garvira.Game.Shared.Network.PublicGameV2;
using Garvira.Launcher.Services;
using Garvira.Tests.GameShared;

namespace Garvira.Tests.Play;

/// <summary>
/// The player's launch asks the ticket service through PublicGameTicketClient. The service is a
/// handler the test supplies; the ticket is signed with a key the test makes and handed in through
/// the trust policy (as in PublicGameAdmissionTicketTests).
/// </summary>
public sealed class PublicLaunchTests
{
    /// <summary>
    /// The shared policy carries the test key and the 64-'B' build hash that the ticket service
    /// checks.
    /// </summary>
    static readonly PublicGameClientTrustPolicy Policy = PublicGameAdmissionTicketTests.Policy(PublicGameAdmissionTicketTests.Build);

    [Fact]
    public async Task TicketClientReturnsATicketForTheVerifiedAccountOnly()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var account = new PublicGameVerifiedLaunchAccount("https://garvira.example/|42", 1, Guid.NewGuid().ToString("N"), now, now + 15);
        // The ticket is issued for this account's subject at the current second.
        string ticket = PublicGameAdmissionTicketTests.Ticket(account.Subject, now);
        using var client = new PublicGameTicketClient(new HttpClient(new TicketService(ticket, now)));

        string issued = await client.RequestAsync("token-1", Policy, account, default);

        Assert.Equal(ticket, issued);
        Assert.Equal("Player", PublicGameAdmissionTicket.VerifyForClient(issued, Policy, account, DateTimeOffset.UtcNow).Claims.Name);
        // The service returns the same ticket, but it names another subject, so the client refuses
        // it.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.RequestAsync("token-1", Policy, account with { Subject = "https://garvira.example/|43" }, default));
    }

    [Fact]
    public async Task PreparedAdmissionEncodesAfterPreparationAndIsRefusedAfterSignOut()
    {
        string root = Directory.CreateTempSubdirectory("garvira-launch-").FullName;
        try
        {
            using var accounts = new LauncherAccountService(new() { Mode = "Server" }, root, new HttpClient(new AccountSite()));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var client = new PublicGameTicketClient(new HttpClient(new TicketService(PublicGameAdmissionTicketTests.Ticket("https://garvira.example/|42", now), now)));
            await accounts.SignInAsync("Player", "password-1", "", false);

            using PreparedPublicGameAdmission grant = await accounts.PreparePublicGameAsync(client, Policy);
            byte[] handoff = grant.EncodeForProtection();
            // Signing out changes the account, so the prepared admission refuses to encode again.
            await accounts.SignOutAsync();

            Assert.NotEmpty(handoff);
            Assert.Equal("Public launch account changed.", Assert.Throws<InvalidOperationException>(() => grant.EncodeForProtection()).Message);
        }
        finally { Directory.Delete(root, true); }
    }

    // The site answers sign-in, verify and sign-out for the account whose name the tickets carry.
    sealed class AccountSite : HttpMessageHandler
    {
        /// <summary>
        /// Every request, whatever its path, gets the same successful reply with token-1 and user
        /// 42.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"ok":true,"access_token":"token-1","user":{"id":42,"username":"Player"}}""", Encoding.UTF8, "application/json")
            });
    }

    sealed class TicketService(string ticket, long now) : HttpMessageHandler
    {
        /// <summary>
        /// The service checks the bearer token and build hash, then echoes the request id so the
        /// client can match the reply to its request.
        /// </summary>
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
            // Responses carry Cache-Control: no-store, as the Site handlers in the other tests do.
            response.Headers.CacheControl = new() { NoStore = true };
            return response;
        }
    }
}
