/*
 * Keeps one account's presence alive on a remote service. A single background loop posts
 * heartbeats and, when the session changes or the service stops, posts a disconnect.
 * ConfirmSession, EndSession and StopAsync only change the desired session under a lock, cancel
 * any request in flight and wake the loop. The loop compares its active session by reference with
 * the desired one and disconnects the old session first. It then reschedules heartbeats: 25
 * seconds after a confirmed heartbeat, otherwise a backoff of up to 100 seconds or the server's
 * Retry-After, whichever is longer. A session rejected with 400, 401, 403 or 409 is blocked until
 * a new login.
 */
namespace Garvira.Launcher.Services;
using System.Net;

using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// The constructor starts one worker task; the public methods never do network I/O and only hand
/// work to that task.
/// </summary>
public sealed class LauncherPresenceService : IDisposable
{
    public const string Origin = "https://presence.example";
    public const string HeartbeatPath = "/api/garvira/v1/launcher/presence/heartbeat";
    public const string DisconnectPath = "/api/garvira/v1/launcher/presence/disconnect";
    private readonly HttpClient _http;
    /// <summary>
    /// When true, the worker disposes the client as it exits.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly TimeProvider _clock;
    private readonly Task _worker;
    /// <summary>
    /// Guards _desired, _blockedAccount, _blockedToken, _stopped and _request, which are shared
    /// between callers and the worker.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Its maximum count is 1, so several wakes before the loop next waits collapse into one.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0, 1);
    readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Cancellation source of the heartbeat in flight, so callers can abort it when the session
    /// changes.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// A new object is made for each change, so the loop detects changes by reference even when the
    /// account and token repeat.
    /// </summary>
    private Session? _desired;
    /// <summary>
    /// The account/token pair the server last rejected; ConfirmSession ignores it unless newLogin
    /// is set.
    /// </summary>
    private string? _blockedAccount, _blockedToken;
    private bool _stopped; private int _state;

    /// <summary>
    /// Read without the lock; writers publish it with Volatile.Write.
    /// </summary>
    public LauncherPresenceState State => (LauncherPresenceState)Volatile.Read(in _state);

    public LauncherPresenceService(HttpClient? http = null, TimeProvider? clock = null)
    {
        // The default handler follows no redirects, sends no cookies, bypasses proxies and checks
        // certificate revocation.
        _http = http ?? new(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            CheckCertificateRevocationList = true
        });
        _ownsHttp = http is null;
        _clock = clock ?? TimeProvider.System;
        _worker = Task.Run(RunAsync);
    }

    public void ConfirmSession(string accountId, string token, bool newLogin = false)
    {
        // The account must parse as a nonzero uint, so "0", "-5" and "" fail. The token must be 1
        // to 128 ASCII characters with no whitespace or control characters.
        if (string.IsNullOrEmpty(accountId) ||
            !uint.TryParse(accountId, out var accountNumber) || accountNumber == 0 ||
            string.IsNullOrEmpty(token) || token.Length > 128 ||
            token.Any(c => c > 127 || char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            throw new ArgumentException("Invalid presence session.");
        }

        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            // A new login clears the block and, by skipping the equality check below, always
            // creates a fresh Session with a new instance id and sequence.
            if (newLogin)
            {
                _blockedAccount = _blockedToken = null;
            }
            else if (_blockedAccount == accountId && _blockedToken == token)
            {
                return;
            }

            // The same pair is already wanted, so the current instance and its sequence are kept.
            if (!newLogin && _desired?.Account == accountId && _desired.Token == token)
            {
                return;
            }

            _desired = new(accountId, token);
            // Shows Starting until the worker gets a confirmed heartbeat.
            Volatile.Write(ref _state, (int)LauncherPresenceState.Starting);
            CancelRequest();
            Wake();
        }
    }

    public void EndSession()
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            // The block pair is kept, so a later ConfirmSession with the rejected pair stays
            // ignored without newLogin.
            _desired = null;
            Volatile.Write(ref _state, (int)LauncherPresenceState.Off);
            CancelRequest();
            Wake();
        }
    }

    /// <summary>
    /// Calling it more than once is harmless. The returned task finishes after the final disconnect
    /// and disposal, and it faults if the worker ended on an unexpected exception.
    /// </summary>
    public Task StopAsync()
    {
        lock (_gate)
        {
            if (!_stopped)
            {
                _stopped = true;
                _desired = null;
                _blockedAccount = _blockedToken = null;
                _stopping.Cancel();
                CancelRequest();
                Wake();
            }
        }

        return _worker;
    }

    /// <summary>
    /// Starts the same shutdown; the worker task is discarded.
    /// </summary>
    public void Dispose() => StopAsync();

    private void Wake()
    {
        // Every caller holds _gate, so no other Release can race this check.
        if (_wake.CurrentCount == 0)
        {
            _wake.Release();
        }
    }

    private void CancelRequest()
    {
        // The worker disposes the source through its using block, so a late cancel is ignored.
        try { _request?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private async Task RunAsync()
    {
        Session? active = null;
        var waitStartedAt = _clock.GetTimestamp();
        TimeSpan wait = TimeSpan.Zero;
        var revoked = false; Exception? failure = null; var attempts = 0;
        try
        {
            while (!_stopping.IsCancellationRequested)
            {
                Session? session;
                lock (_gate) session = _desired;
                // The old session's disconnect goes out before the new session's first heartbeat.
                // Zero wait and zero attempts make that heartbeat immediate.
                if (!ReferenceEquals(active, session))
                {
                    if (active is not null)
                    {
                        await DisconnectAsync(active).ConfigureAwait(false);
                    }

                    active = session; attempts = 0; revoked = false;
                    wait = TimeSpan.Zero; waitStartedAt = _clock.GetTimestamp();
                }

                // A revoked session gets no more heartbeats; only a new Session object or a stop
                // moves the loop on.
                if (active is null || revoked)
                {
                    await _wake.WaitAsync(_stopping.Token).ConfigureAwait(false);
                    continue;
                }

                // Remaining wait: with a 50 s wait and 20 s elapsed, due is 30 s. A wake or the
                // timer ends the sleep and the loop re-checks everything.
                var due = wait - _clock.GetElapsedTime(waitStartedAt);
                if (due > TimeSpan.Zero)
                {
                    using var delay = new CancellationTokenSource(due, _clock);
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(delay.Token, _stopping.Token);
                    // Explicit lease waits and server Retry-After waits sleep here.
                    try { await _wake.WaitAsync(linked.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!_stopping.IsCancellationRequested) { }
                    continue;
                }

                // Linked to the stop token, so both StopAsync and CancelRequest end this request.
                using var request = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
                lock (_gate)
                {
                    // Re-checked under the lock so that a change made since the earlier read is
                    // not given a request for the stale session.
                    if (!ReferenceEquals(active, _desired) || _stopped)
                    {
                        continue;
                    }

                    _request = request;
                }

                try
                {
                    var result = await SendAsync(active, false, request.Token).ConfigureAwait(false);
                    lock (_gate)
                    {
                        // Disconnect while in flight; never block a later login.
                        if (!ReferenceEquals(active, _desired) || _stopped)
                        {
                            continue;
                        }

                        // These statuses are treated as a rejected credential. The pair is
                        // blocked, the state becomes Degraded and the loop parks on the revoked
                        // branch.
                        revoked = result.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Conflict;
                        if (revoked) { _blockedAccount = active.Account; _blockedToken = active.Token; }
                        Volatile.Write(ref _state, revoked ? (int)LauncherPresenceState.Degraded :
                            result.Confirmed ? (int)LauncherPresenceState.Online : (int)LauncherPresenceState.Starting);
                    }

                    // Backoff uses 25·2^(attempts−1) with attempts capped at 3, giving 25, 50 and
                    // then 100 s. A larger Retry-After wins: 120 s beats the first failure's 25 s.
                    attempts = result.Confirmed ? 0 : Math.Min(3, attempts + 1);
                    wait = result.Confirmed ? TimeSpan.FromSeconds(25) :
                        TimeSpan.FromSeconds(Math.Max(25 * (1 << (attempts - 1)), result.RetryAfterSeconds));
                    waitStartedAt = _clock.GetTimestamp();
                }
                catch (OperationCanceledException) when (request.IsCancellationRequested)
                {
                    // A completed login/disconnect asks the old session to end; the outer
                    // loop replaces or disconnects it before more time is burned here.
                }
                catch
                {
                    // Timeouts, transport errors and invalid responses land here. They back off
                    // like a non-OK status but without Retry-After, and the state stays Starting.
                    lock (_gate)
                    {
                        if (ReferenceEquals(active, _desired) && !_stopped)
                        {
                            Volatile.Write(ref _state, (int)LauncherPresenceState.Starting);
                        }
                    }

                    attempts = Math.Min(3, attempts + 1);
                    wait = TimeSpan.FromSeconds(25 * (1 << (attempts - 1)));
                    waitStartedAt = _clock.GetTimestamp();
                }
                finally
                {
                    // Cleared only if still this request's source, so cancels after disposal
                    // target nothing.
                    lock (_gate) { if (ReferenceEquals(_request, request)) _request = null; }
                }
            }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { }
        catch (Exception ex) { failure = ex; }

        // Runs after a stop and after an unexpected failure alike, so the last session always gets
        // one disconnect attempt.
        if (active is not null)
        {
            await DisconnectAsync(active).ConfigureAwait(false);
        }

        // Marks the service stopped even after a failure, so later public calls do nothing.
        lock (_gate) { _stopped = true; _desired = null; _blockedAccount = _blockedToken = null; _request = null; }
        Volatile.Write(ref _state, (int)LauncherPresenceState.Off);
        if (_ownsHttp) _http.Dispose();
        _wake.Dispose(); _stopping.Dispose();
        // Rethrows with the original stack, faulting the task that StopAsync returns.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private async Task DisconnectAsync(Session session)
    {
        try
        {
            // Bounded best-effort: expiry is the crash/network fallback.
            await SendAsync(session, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
    }

    private async Task<(bool Confirmed, HttpStatusCode Status, int RetryAfterSeconds)> SendAsync(
        Session session, bool disconnect, CancellationToken token)
    {
        // Each call gets its own limit, 5 s for a heartbeat and 2 s for a disconnect, combined
        // with the caller's token.
        using var time = new CancellationTokenSource(TimeSpan.FromSeconds(disconnect ? 2 : 5), _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(time.Token, token);
        token = linked.Token;
        // The sequence rises on every attempt, disconnects included, and must stay within 2^53−1,
        // the largest integer a JSON double holds exactly.
        var seq = ++session.Sequence;
        if (seq is < 1 or > 9_007_199_254_740_991L) throw new InvalidDataException("Presence sequence exhausted.");

        using var request = new HttpRequestMessage(HttpMethod.Post, Origin + (disconnect ? DisconnectPath : HeartbeatPath))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { access_token = session.Token, instance_id = session.Instance, sequence = seq }),
                System.Text.Encoding.UTF8, "application/json")
        };
        request.Headers.CacheControl = new() { NoStore = true, NoCache = true };
        request.Headers.Accept.ParseAdd("application/json");

        // Reading headers only lets the body be read under the 4096-byte limit below.
        var sendTask = _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        HttpResponseMessage response;
        // WaitAsync enforces the token even if the handler ignores it.
        try { response = await sendTask.WaitAsync(token).ConfigureAwait(false); }
        catch
        {
            // A non-cooperative handler may still finish later. Never leave that response unowned.
            _ = sendTask.ContinueWith(task =>
            {
                if (task.IsCompletedSuccessfully) task.Result.Dispose();
                else _ = task.Exception;
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            throw;
        }
        using (response)
        {
            var final = response.RequestMessage?.RequestUri;
            // A changed final URI means a redirect happened, which is refused.
            if (final is not null && final != request.RequestUri) throw new InvalidDataException("Presence redirect refused.");
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var retry = response.Headers.RetryAfter;
                // Uses the Retry-After delta, else its date minus now, else 25 s, clamped to
                // 25–300 s. For example, "Retry-After: 5" gives 25, and a date ten minutes ahead
                // gives 300.
                var delay = retry?.Delta?.TotalSeconds ?? (retry?.Date - _clock.GetUtcNow())?.TotalSeconds ?? 25;
                return (false, response.StatusCode, (int)Math.Clamp(delay, 25, 300));
            }

            // The declared type and length are checked first; a missing length is caught by the
            // read loop.
            if (response.Content.Headers.ContentType?.MediaType != "application/json" ||
                response.Content.Headers.ContentLength is > 4096)
            {
                throw new InvalidDataException("Invalid presence response.");
            }

            await using var body = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var bounded = new MemoryStream();
            var chunk = new byte[1024];
            int n;
            while ((n = await body.ReadAsync(chunk, token).AsTask().WaitAsync(token).ConfigureAwait(false)) > 0)
            {
                // Stops as soon as the bytes actually received exceed 4096, whatever the headers
                // claimed.
                if (bounded.Length + n > 4096) throw new InvalidDataException("Presence response too large.");
                bounded.Write(chunk.AsSpan(0, n));
            }

            var buffer = bounded.ToArray();
            // The strict decoder throws on invalid UTF-8; the count itself is discarded.
            new System.Text.UTF8Encoding(false, true).GetCharCount(buffer);
            using var json = JsonDocument.Parse(buffer, new JsonDocumentOptions { MaxDepth = 4 });
            var root = json.RootElement;
            // Each allowed name can be removed once, so a duplicate or unknown property fails, as
            // does a null value.
            var fields = new HashSet<string>(
                disconnect ? ["ok"] : ["ok", "serverUtc", "leaseExpiresUtc", "heartbeatAfterSeconds", "leaseTtlSeconds"],
                StringComparer.Ordinal);
            if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid presence response.");
            foreach (var property in root.EnumerateObject())
            {
                if (!fields.Remove(property.Name) || property.Value.ValueKind is JsonValueKind.Null)
                {
                    throw new InvalidDataException("Invalid presence response.");
                }
            }

            // Anything left in the set is a required field the response omitted.
            if (fields.Count != 0) throw new InvalidDataException("Incomplete presence response.");
            if (root.GetProperty("ok").ValueKind != JsonValueKind.True) throw new InvalidDataException("Presence not confirmed.");
            if (!disconnect)
            {
                // Requires the fixed 25 s/90 s contract and UTC timestamps, with an expiry after
                // the server time and no more than 90 s past it.
                if (root.GetProperty("heartbeatAfterSeconds").GetInt32() != 25 ||
                    root.GetProperty("leaseTtlSeconds").GetInt32() != 90 ||
                    !root.GetProperty("serverUtc").TryGetDateTimeOffset(out var serverUtc) ||
                    !root.GetProperty("leaseExpiresUtc").TryGetDateTimeOffset(out var expires) ||
                    serverUtc.Offset != TimeSpan.Zero || expires.Offset != TimeSpan.Zero ||
                    expires <= serverUtc || expires > serverUtc.AddSeconds(90))
                {
                    throw new InvalidDataException("Invalid presence lease.");
                }
            }

            // The retry value is ignored on success; the caller waits 25 s.
            return (true, response.StatusCode, 25);
        }
    }

    /// <summary>
    /// Instance is random per object, and Sequence is changed only by the worker through SendAsync.
    /// </summary>
    private sealed class Session(string account, string token)
    {
        internal readonly string Account = account;
        internal readonly string Token = token;
        internal readonly string Instance = Guid.NewGuid().ToString("D");
        internal long Sequence;
    }
}
