/*
 * Obtains an admission ticket string from a fixed HTTPS endpoint for an account whose launch was
 * already verified. RequestAsync checks the bearer and the account's timing locally and lets only
 * one request run at a time. It then races the physical request against a deadline that combines
 * caller cancellation, disposal and a timeout of at most two seconds. RequestPhysicalAsync posts
 * the request and refuses any reply whose URI, status, headers, size or JSON shape differ from
 * what is expected. It verifies the ticket against the policy and account, and always releases the
 * semaphore and disposes the deadline, even after RequestAsync has stopped waiting. Dispose
 * cancels in-flight work and disposes the HttpClient only if the constructor created it.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvira.Game.Shared.Network.PublicGameV2;

namespace Garvira.Launcher.Services;

public sealed class PublicGameTicketClient : IPublicGameTicketIssuer, IDisposable
{
    public static Uri Endpoint { get; } = new("https://play.example/api/game/v2/game-tickets");
    /// <summary>
    /// No byte-order mark, and invalid byte sequences throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// The exact top-level member names passed to ParseExactObject for the reply body.
    /// </summary>
    private static readonly string[] Members = ["schemaVersion", "requestId", "ticket", "issuedAt", "expiresAt"];
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Single permit taken with zero wait, so a concurrent second call fails at once instead of
    /// queuing; it is released in RequestPhysicalAsync's finally.
    /// </summary>
    private readonly SemaphoreSlim _physical = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private int _disposed;

    public PublicGameTicketClient(HttpClient? http = null, TimeProvider? clock = null, TimeSpan? timeout = null)
    {
        _timeout = timeout ?? TimeSpan.FromSeconds(2);
        // Accepted range is (0, 2 s]: the default of 2 seconds passes, while zero, a negative
        // value or 3 seconds throws.
        if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromSeconds(2)) throw new ArgumentOutOfRangeException(nameof(timeout));
        _clock = clock ?? TimeProvider.System;
        _ownsClient = http is null;
        // The self-created handler follows no redirects, sends no cookies, bypasses proxies,
        // checks revocation and caps response headers at 16 (the property counts kilobytes).
        _http = http ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            CheckCertificateRevocationList = true,
            MaxResponseHeadersLength = 16
        });
    }

    public async Task<string> RequestAsync(string bearer, PublicGameClientTrustPolicy policy, PublicGameVerifiedLaunchAccount account, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(policy);
        var now = _clock.GetUtcNow().ToUnixTimeSeconds();
        // The bearer must be 1–128 printable ASCII characters without whitespace, and LaunchId
        // must be 32 hex characters and not all zeros. Example: with now=1000 and VerifiedAt=990,
        // ValidUntil must lie in (1000, 1005]. VerifiedAt older than 15 s or more than 5 s ahead
        // is refused.
        if (bearer is null || bearer.Length is < 1 or > 128 || bearer.Any(c => c > 127 || char.IsControl(c) || char.IsWhiteSpace(c)) ||
            account is null || !PublicGameAdmissionTicket.ValidSubject(account.Subject) || account.LocalAccountGeneration <= 0 || !PublicGameAdmissionTicket.Hex(account.LaunchId, 32) ||
            account.LaunchId == new string('0', 32) || account.VerifiedAt < now - 15 || account.VerifiedAt > now + 5 || account.ValidUntil <= now ||
            account.ValidUntil <= account.VerifiedAt || account.ValidUntil > account.VerifiedAt + 15) throw Denied();
        // A zero timeout returns false immediately when another request holds the permit.
        if (!await _physical.WaitAsync(0, token)) throw new InvalidOperationException("Public admission request already active.");
        CancellationTokenSource deadline;
        // If creating or arming the linked source throws, RequestPhysicalAsync never starts to
        // release the permit, so it is released here.
        try
        {
            deadline = CancellationTokenSource.CreateLinkedTokenSource(token, _shutdown.Token);
            deadline.CancelAfter(_timeout);
        }
        catch { _physical.Release(); throw; }
        var deadlineToken = deadline.Token;
        // Ownership of the deadline source passes to RequestPhysicalAsync, which disposes it.
        var physical = RequestPhysicalAsync(bearer, policy, account, deadline);
        try
        {
            // Lets the caller return as soon as the deadline fires, even if the physical task has
            // not yet observed cancellation.
            return await physical.WaitAsync(deadlineToken);
        }
        catch
        {
            // Observes the abandoned task's exception so it never surfaces as an unobserved task
            // exception.
            _ = physical.ContinueWith(static t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            throw;
        }
    }

    private async Task<string> RequestPhysicalAsync(string bearer, PublicGameClientTrustPolicy policy, PublicGameVerifiedLaunchAccount account, CancellationTokenSource deadline)
    {
        var token = deadline.Token;
        byte[]? bytes = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // A fresh ID the reply must echo; it is compared after parsing.
            var requestId = Guid.NewGuid().ToString("D");
            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", bearer),
                    CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true },
                    Accept = { MediaTypeWithQualityHeaderValue.Parse("application/json") }
                },
                Content = new StringContent(JsonSerializer.Serialize(new { schemaVersion = 2, requestId, clientBuildSha256 = policy.ClientBuildSha256 }), Utf8, "application/json")
            };
            // Headers-only completion lets the body be read manually under a size cap.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            token.ThrowIfCancellationRequested();
            if (response.RequestMessage?.RequestUri != Endpoint) throw Denied();
            // Any status other than 200 or 201 raises an exception carrying that status.
            if (response.StatusCode is not HttpStatusCode.OK and not HttpStatusCode.Created) throw new PublicGameTicketUnavailableException(response.StatusCode);
            // Requires no-store and JSON, with utf-8 only if a charset is given, and forbids
            // cookies and content encoding. A missing Content-Length matches neither bound and
            // passes, so the read loop enforces the cap.
            if (response.Headers.CacheControl?.NoStore != true || response.Headers.Contains("Set-Cookie") || response.Content.Headers.ContentEncoding.Count > 0 ||
                response.Content.Headers.ContentType?.MediaType != "application/json" || response.Content.Headers.ContentType.CharSet is { } charset && !charset.Equals("utf-8", StringComparison.OrdinalIgnoreCase) ||
                response.Content.Headers.ContentLength is < 1 or > 16 * 1024) throw Denied();
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream();
            var chunk = new byte[2048];
            try
            {
                int read;
                while ((read = await stream.ReadAsync(chunk, token)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Example: 15,000 bytes buffered plus a 2,048-byte read makes 17,048, which
                    // exceeds 16,384 and is refused.
                    if (buffer.Length + read > 16 * 1024) throw Denied();
                    buffer.Write(chunk, 0, read);
                }
                bytes = buffer.ToArray();
            }
            finally
            {
                // Scrubs the chunk and the MemoryStream's internal buffer, which may hold ticket
                // bytes; the ToArray copy is scrubbed in the outer finally.
                CryptographicOperations.ZeroMemory(chunk);
                if (buffer.TryGetBuffer(out var visible)) CryptographicOperations.ZeroMemory(visible.AsSpan());
            }
            token.ThrowIfCancellationRequested();
            using var document = PublicGameAdmissionTicket.ParseExactObject(bytes, Members);
            var root = document.RootElement;
            if (PublicGameAdmissionTicket.Integer(root, "schemaVersion") != 2 || PublicGameAdmissionTicket.Text(root, "requestId") != requestId) throw Denied();
            var result = PublicGameAdmissionTicket.Text(root, "ticket");
            var admission = PublicGameAdmissionTicket.VerifyForClient(result, policy, account, _clock.GetUtcNow());
            // The outer issuedAt and expiresAt must equal the claims inside the verified ticket.
            if (root.GetProperty("issuedAt").GetInt64() != admission.Claims.IssuedAt || root.GetProperty("expiresAt").GetInt64() != admission.Claims.ExpiresAt) throw Denied();
            token.ThrowIfCancellationRequested();
            return result;
        }
        finally
        {
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
            // Runs on every path, including when RequestAsync has already given up waiting.
            deadline.Dispose();
            _physical.Release();
        }
    }

    private static InvalidDataException Denied() => new("Public game admission reply refused.");

    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling reaches in-flight requests through their linked deadline sources.
        try { _shutdown.Cancel(); }
        finally
        {
            if (_ownsClient) _http.Dispose();
            _shutdown.Dispose();
        }
    }
}

public sealed class PublicAdmissionUnavailableException : IOException
{
    public PublicAdmissionUnavailableException(HttpStatusCode status) : base("Public admission is unavailable.") => StatusCode = status;

    public HttpStatusCode StatusCode { get; }
}
