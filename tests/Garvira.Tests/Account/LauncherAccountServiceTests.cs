/*
 * Drives LauncherAccountService against a fake site that lives in the test. Each test assigns
 * _site, a function from request path and parsed JSON body to a status and reply. The nested Site
 * handler records every request in _requests before asking _site for the answer, so tests can
 * check both what the service returned and what it sent. Each test gets its own temporary root,
 * which Dispose removes.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Garvira.Launcher.Models;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Account;

/// <summary>
/// Sign-in jobs through LauncherAccountService as the view model calls it. The site is a handler
/// the test supplies; no server is contacted. "Remember" stays off, so no step reaches DPAPI.
/// </summary>
public sealed class LauncherAccountServiceTests : IDisposable
{
    /// <summary>
    /// Verify reply carrying user 42, reused wherever the fake accepts a token.
    /// </summary>
    const string User = """{"user":{"id":42,"username":"Alice"}}""";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh root and its own
    /// _requests list.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("garvira-account-").FullName;
    /// <summary>
    /// Path and cloned body of every request, in arrival order; checked by the sign-out and
    /// local-preview tests.
    /// </summary>
    readonly List<(string Path, JsonElement Body)> _requests = [];
    /// <summary>
    /// Throws if called, so a test that never assigns _site only passes if the service sends
    /// nothing.
    /// </summary>
    Func<string, JsonElement, (HttpStatusCode, string)> _site = (_, _) => throw new InvalidOperationException("No site in this test.");

    /// <summary>
    /// The handler matches only on AbsolutePath, so the host the service addresses makes no
    /// difference to the fake.
    /// </summary>
    LauncherAccountService Create(string mode = "Server")
        => new(new AuthenticationSettings { Mode = mode }, _root, new HttpClient(new Site(this)));

    /// <summary>
    /// Recursive delete also removes anything the service wrote under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task SignInKeepsTheTokenSoTheSessionVerifies()
    {
        // Verify succeeds only when the body carries token-1, so a passing VerifyAsync shows the
        // service sent the token it got from sign-in. Every other request gets a 401 with a
        // message.
        _site = (path, body) => path switch
        {
            "/api/auth/launcher" => (HttpStatusCode.OK, """{"access_token":"token-1","user":{"id":42,"username":"Alice"}}"""),
            "/api/auth/verify" when body.GetProperty("access_token").GetString() == "token-1" => (HttpStatusCode.OK, User),
            _ => (HttpStatusCode.Unauthorized, """{"status":"error","message":"Сессия не найдена."}"""),
        };
        using var accounts = Create();

        // Empty code means no second factor; false leaves "remember" off.
        AccountResult signedIn = await accounts.SignInAsync("Alice", "password-1", "", false);
        AccountResult verified = await accounts.VerifyAsync();

        Assert.True(signedIn.Success);
        Assert.Equal("42", verified.Account?.Id);
        // SharingBearer hands out the same token the session uses.
        Assert.Equal("token-1", accounts.SharingBearer);
    }

    [Fact]
    public async Task TwoFactorIsAskedForThenTheCodeSignsIn()
    {
        // The fake ignores the path and decides only by the body's "code" field. A missing field
        // would throw in GetProperty, so the service must send "code" even when it is empty. Both
        // replies are 200, so the service has to spot 2fa_required in the body, not in the status.
        _site = (_, body) => body.GetProperty("code").GetString() == "123456"
            ? (HttpStatusCode.OK, """{"access_token":"token-2","user":{"id":42,"username":"Alice"}}""")
            : (HttpStatusCode.OK, """{"code":"2fa_required","message":"Введите код."}""");
        using var accounts = Create();

        AccountResult first = await accounts.SignInAsync("Alice", "password-1", "", false);
        AccountResult second = await accounts.SignInAsync("Alice", "password-1", "123456", false);

        // A two-factor prompt carries no account.
        Assert.True(first.RequiresTwoFactor);
        Assert.Null(first.Account);
        Assert.Equal("42", second.Account?.Id);
    }

    [Fact]
    public async Task WrongPasswordGivesTheSiteMessage()
    {
        // Every request fails with 401 and a Russian message, which the service must pass through
        // unchanged.
        _site = (_, _) => (HttpStatusCode.Unauthorized, """{"status":"error","message":"Неверный логин или пароль."}""");
        using var accounts = Create();

        AccountResult result = await accounts.SignInAsync("Alice", "password-1", "", false);

        Assert.Equal("Неверный логин или пароль.", result.Message);
        // A failed sign-in leaves no current account.
        Assert.Null(accounts.Current);
    }

    [Fact]
    public async Task SignOutInvalidatesTheTokenAndClearsTheSession()
    {
        // Every path other than invalidate, verify included, answers with a signed-in user. The
        // sign-in prompt asserted below therefore cannot come from a site reply.
        _site = (path, _) => path == "/api/auth/invalidate"
            ? (HttpStatusCode.OK, """{"ok":true}""")
            : (HttpStatusCode.OK, """{"access_token":"token-3","user":{"id":42,"username":"Alice"}}""");
        using var accounts = Create();
        await accounts.SignInAsync("Alice", "password-1", "", false);

        bool revoked = await accounts.SignOutAsync();
        AccountResult after = await accounts.VerifyAsync();

        Assert.True(revoked);
        // Single also requires exactly one invalidate call, and it must carry the token issued at
        // sign-in.
        Assert.Equal("token-3", _requests.Single(request => request.Path == "/api/auth/invalidate").Body.GetProperty("access_token").GetString());
        Assert.Null(accounts.Current);
        Assert.Equal("Войдите в аккаунт GARVIRA.", after.Message);
    }

    [Fact]
    public async Task LocalPreviewAcceptsANicknameAndRefusesAReservedOne()
    {
        // Two separate services, so the refused attempt leaves no state that could affect the
        // accepted one.
        using var refusing = Create("LocalPreview");
        using var accepting = Create("LocalPreview");

        // An address-shaped name gets no account.
        AccountResult reserved = await refusing.SignInAsync("steve@mojang.com", "password-1", "", false);
        AccountResult local = await accepting.SignInAsync("Steve", "password-1", "", false);

        Assert.Null(reserved.Account);
        // The id is the lower-cased nickname with a Russian prefix; the name keeps its case.
        Assert.Equal(new LauncherAccount("локальный-steve", "Steve", false), local.Account);
        // Local preview sends no request at all.
        Assert.Empty(_requests);
    }

    sealed class Site(LauncherAccountServiceTests test) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Content! and Parse mean every request must carry a JSON body. Clone keeps the
            // element readable after its JsonDocument is gone.
            JsonElement body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(token)).RootElement.Clone();
            test._requests.Add((request.RequestUri!.AbsolutePath, body));
            (HttpStatusCode status, string reply) = test._site(request.RequestUri.AbsolutePath, body);
            // Replies always go out as UTF-8 JSON, whatever the status.
            return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }
}
