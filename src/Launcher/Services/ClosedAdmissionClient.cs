/*
 * Fetches and checks the status of one closed game server over HTTPS, then exchanges a bearer
 * access token for a signed admission ticket. GetStatusAsync turns a size-capped, strictly shaped
 * JSON reply into a ClosedGameStatus whose scope must match the pinned ClosedLauncherTrust.
 * JoinAsync needs that status to still be fresh, posts the client build hash, and verifies the
 * returned ticket against the trusted issuer keys and scope. Both calls go through SendAsync for
 * transport limits and use the static JSON helpers for field checks. Nearly every failed check
 * throws the InvalidDataException made by Invalid.
 */
namespace Garvira.Launcher.Services;

using Garvira.Game.Shared.Network.ClosedTest;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Holds the pinned trust values that a server's advertised scope must equal, plus 1 to 8 named
/// issuer public keys used to verify tickets; the constructor throws if any value is malformed.
/// </summary>
public sealed class ClosedLauncherTrust
{
    public string TrustAnchorSha256 { get; }
    public long TrustConfigurationEpoch { get; }
    public string ClientBuildSha256 { get; }
    public IReadOnlyDictionary<string, string> IssuerKeys { get; }

    public ClosedLauncherTrust(
        string trustAnchorSha256,
        long epoch,
        string clientBuildSha256,
        IReadOnlyDictionary<string, string> issuerKeys)
    {
        // Both hashes must be 64 uppercase hex characters, which is the hex length of a SHA-256
        // digest, and the epoch must be positive.
        if (!ClosedAdmissionClient.Hex(trustAnchorSha256, 64, true) ||
            epoch <= 0 ||
            !ClosedAdmissionClient.Hex(clientBuildSha256, 64, true) ||
            issuerKeys.Count is < 1 or > 8)
            throw ClosedAdmissionClient.Invalid();

        // Works on a private copy, so later changes to the caller's dictionary cannot alter the
        // validated keys.
        var copy = new Dictionary<string, string>(
            issuerKeys,
            StringComparer.Ordinal);
        foreach (var pair in copy)
        {
            // Key names are 1 to 64 characters of ASCII letters, digits or '-'; values are at most
            // 1024 characters of Base64.
            if (pair.Key.Length is < 1 or > 64 ||
                pair.Key.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-') ||
                pair.Value.Length is < 1 or > 1024)
            {
                throw ClosedAdmissionClient.Invalid();
            }

            byte[] key = Convert.FromBase64String(pair.Value);
            // The round trip rejects Base64 that decodes but is not in the canonical encoded form,
            // so each key has exactly one accepted text form.
            if (Convert.ToBase64String(key) != pair.Value)
                throw ClosedAdmissionClient.Invalid();

            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out int consumed);
            // Requires the whole buffer to be a single SubjectPublicKeyInfo with no trailing
            // bytes, and the key to be on the one named curve with this OID.
            if (consumed != key.Length ||
                ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            {
                throw ClosedAdmissionClient.Invalid();
            }
        }

        TrustAnchorSha256 = trustAnchorSha256;
        TrustConfigurationEpoch = epoch;
        ClientBuildSha256 = clientBuildSha256;
        IssuerKeys = new ReadOnlyDictionary<string, string>(copy);
    }

    /// <summary>
    /// Accepts a scope only if it names a 32-character lowercase hex instance, the fixed port, host
    /// and protocol, and the same three pinned trust values; fields are compared by ordinal string
    /// equality.
    /// </summary>
    public bool Matches(ClosedTestAdmissionScope scope)
    {
        return scope is not null &&
            ClosedAdmissionClient.Hex(scope.Instance, 32, false) &&
            scope.Port == 18777 &&
            scope.EndpointHost == "game.portal.example" &&
            scope.Protocol == "garvira-closed-characters-1-account-join" &&
            scope.TrustAnchorSha256 == TrustAnchorSha256 &&
            scope.TrustConfigurationEpoch == TrustConfigurationEpoch &&
            scope.ClientBuildSha256 == ClientBuildSha256;
    }
}

public sealed record ClosedGameStatus(
    bool Ready,
    ClosedTestAdmissionScope? Scope,
    DateTimeOffset ValidUntilUtc);

/// <summary>
/// Thrown by SendAsync for an HTTP status it does not accept, keeping that status so callers can
/// tell it apart from malformed replies.
/// </summary>
public sealed class ClosedAdmissionUnavailableException : IOException
{
    public ClosedAdmissionUnavailableException(HttpStatusCode status) : base("Closed game admission is unavailable.") => StatusCode = status;

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Ticket is excluded from JSON serialization, and ToString is overridden so the ticket text does
/// not appear in string output.
/// </summary>
public sealed record ClosedGameAdmission(
    ClosedTestAdmissionScope Scope,
    string Subject,
    DateTimeOffset ExpiresAtUtc,
    [property: JsonIgnore]
    string Ticket)
{
    public override string ToString() =>
        "ClosedGameAdmission { Ticket = [redacted] }";
}

public sealed class ClosedAdmissionClient : IDisposable
{
    public const string StatusPath =
        "/api/garvira/closed/v1/servers/home-closed-test/status";
    public const string JoinPath =
        "/api/garvira/closed/v1/servers/home-closed-test/join";

    /// <summary>
    /// The second constructor argument makes decoding throw on invalid UTF-8; Parse depends on
    /// this.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly ClosedLauncherTrust? _trust;
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Lets only one JoinAsync run at a time; a second caller fails at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _join = new(1, 1);

    public ClosedAdmissionClient(
        ClosedLauncherTrust? trust = null,
        HttpClient? http = null,
        Func<DateTimeOffset>? now = null)
    {
        _trust = trust;
        // A client created here follows no redirects, sends no cookies, bypasses proxies and
        // checks certificate revocation.
        _http = http ?? new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            CheckCertificateRevocationList = true
        });
        // Dispose releases the HttpClient only when this instance created it, leaving injected
        // clients to their owner.
        _ownsClient = http is null;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<ClosedGameStatus> GetStatusAsync(
        CancellationToken token = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            "https://portal.example" + StatusPath);
        // Passing true lets a 503 reply through, but only as a not-ready status document.
        using var reply = await SendAsync(request, 8192, true, token);
        JsonElement root = reply.RootElement;
        Common(root);
        bool ready = root.GetProperty("Ready").GetBoolean();
        long generatedAt = Integer(root, "GeneratedAt");
        long validUntil = Integer(root, "ExpiresAt");
        long now = _now().ToUnixTimeSeconds();
        // Freshness window: for example, with now = 1000, GeneratedAt may be 985 to 1005, and
        // ExpiresAt must be after both now and GeneratedAt and at most GeneratedAt + 15. So 995
        // with 1008 passes, while 995 with 1011 fails.
        if (generatedAt < now - 15 ||
            generatedAt > now + 5 ||
            validUntil <= now ||
            validUntil <= generatedAt ||
            validUntil > generatedAt + 15)
        {
            throw Invalid();
        }

        // A not-ready reply must have exactly the common fields plus Reason "unavailable", and it
        // yields a status with no scope.
        if (!ready)
        {
            Exact(root,
                "Schema", "ContractId", "ServerId", "Ready", "GeneratedAt",
                "ExpiresAt", "Reason");
            if (Text(root, "Reason") != "unavailable")
                throw Invalid();
            return new ClosedGameStatus(
                false,
                null,
                DateTimeOffset.FromUnixTimeSeconds(validUntil));
        }

        Exact(root,
            "Schema", "ContractId", "ServerId", "Ready", "GeneratedAt",
            "ExpiresAt", "Instance", "Protocol", "AdmissionVersion",
            "EndpointHost", "Port", "Transport", "TransportAuthentication",
            "TlsServerName", "TrustAnchorSha256", "TrustConfigurationEpoch",
            "ClientBuildSha256");
        // The checked cast throws OverflowException for a port beyond int range instead of
        // wrapping it.
        var scope = new ClosedTestAdmissionScope(
            Text(root, "Instance"),
            checked((int)Integer(root, "Port")),
            Text(root, "Protocol"),
            Text(root, "EndpointHost"),
            Text(root, "TrustAnchorSha256"),
            Integer(root, "TrustConfigurationEpoch"),
            Text(root, "ClientBuildSha256"));
        // Without a configured trust, no ready status can be produced; the transport fields must
        // also have these exact values.
        if (_trust is null ||
            !_trust.Matches(scope) ||
            Integer(root, "AdmissionVersion") != ClosedTestAdmissionTicket.AdmissionVersion ||
            Text(root, "Transport") != "enet-dtls" ||
            Text(root, "TransportAuthentication") !=
            "private-ca-hostname-v1" ||
            Text(root, "TlsServerName") != "game.portal.example")
        {
            throw Invalid();
        }

        return new ClosedGameStatus(
            true,
            scope,
            DateTimeOffset.FromUnixTimeSeconds(validUntil));
    }

    public async Task<ClosedGameAdmission> JoinAsync(
        ClosedGameStatus status,
        string accessToken,
        string expectedSubject,
        CancellationToken token = default)
    {
        // A zero timeout makes this a try-acquire; because the throw happens before the try block,
        // the semaphore is released only when it was taken.
        if (!await _join.WaitAsync(0, token))
            throw new InvalidOperationException(
                "Вход уже подготавливается.");
        try
        {
            // Also guarantees _trust is non-null, which the later _trust! and status.Scope! uses
            // rely on.
            RequireReady(status);
            // The access token must be 1 to 128 printable, non-space ASCII characters, and the
            // expected subject must pass ValidSubject.
            if (accessToken is null ||
                accessToken.Length is < 1 or > 128 ||
                accessToken.Any(static c =>
                    c > 127 || char.IsWhiteSpace(c) || char.IsControl(c)) ||
                !ValidSubject(expectedSubject))
            {
                throw Invalid();
            }

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://portal.example" + JoinPath);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                accessToken);
            // Serializes to {"Schema":1,"ContractId":"…","ClientBuildSha256":"…"}; the last
            // property name comes from the member accessed.
            request.Content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    Schema = 1,
                    ContractId =
                        "garvira.closed.join.ca-hostname.v1",
                    _trust!.ClientBuildSha256
                }),
                Encoding.UTF8,
                "application/json");
            using var reply = await SendAsync(request, 16384, false, token);
            JsonElement root = reply.RootElement;
            Exact(root, "Schema", "ContractId", "Ticket");
            if (Integer(root, "Schema") != 1 ||
                Text(root, "ContractId") !=
                    "garvira.closed.join.ca-hostname.v1")
            {
                throw Invalid();
            }

            string ticket = Text(root, "Ticket");
            // Verification is bound to the trusted issuer keys, the status scope and the current
            // clock.
            ClosedTestAdmissionClaims claims =
                ClosedTestAdmissionTicket.Verify(
                    ticket,
                    _trust.IssuerKeys,
                    status.Scope!,
                    _now());
            // Rechecked after the network round trip, so a status that expired while the request
            // was in flight is refused.
            RequireReady(status);
            if (claims.Subject != expectedSubject)
                throw Invalid();
            return new ClosedGameAdmission(
                status.Scope!,
                claims.Subject,
                DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAt),
                ticket);
        }
        finally { _join.Release(); }
    }

    /// <summary>
    /// The status must be ready, match the trust, and expire within (now, now + 20 s]; a
    /// ValidUntilUtc further out than that is refused.
    /// </summary>
    private void RequireReady(ClosedGameStatus status)
    {
        if (_trust is null ||
            !status.Ready ||
            status.Scope is null ||
            !_trust.Matches(status.Scope) ||
            status.ValidUntilUtc <= _now() ||
            status.ValidUntilUtc > _now().AddSeconds(20))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Sends a request under a 10-second deadline linked to the caller's token, and returns a
    /// parsed JSON body of at most maximum bytes; the caller owns and disposes the document.
    /// </summary>
    private async Task<JsonDocument> SendAsync(
        HttpRequestMessage request,
        int maximum,
        bool allowUnavailable,
        CancellationToken token)
    {
        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoStore = true,
            NoCache = true
        };
        request.Headers.Accept.ParseAdd("application/json");
        // Reading headers first lets the body be streamed and counted against the limit rather
        // than buffered whole.
        using var reply = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        // Rejects a reply whose request URI differs from the one sent.
        if (reply.RequestMessage?.RequestUri != request.RequestUri)
            throw Invalid();
        if (reply.StatusCode != HttpStatusCode.OK &&
            (!allowUnavailable ||
             reply.StatusCode != HttpStatusCode.ServiceUnavailable))
        {
            throw new ClosedAdmissionUnavailableException(reply.StatusCode);
        }
        // A missing Content-Length compares as false here, so such replies fall through to the
        // byte counting in the read loop.
        if (reply.Content.Headers.ContentType?.MediaType !=
                "application/json" ||
            reply.Content.Headers.ContentLength > maximum)
        {
            throw Invalid();
        }

        await using Stream input =
            await reply.Content.ReadAsStreamAsync(deadline.Token);
        using var memory = new MemoryStream();
        byte[] buffer = new byte[2048];
        int count;
        while ((count = await input.ReadAsync(
                    buffer.AsMemory(),
                    deadline.Token)) != 0)
        {
            // With maximum 8192, four full 2048-byte reads reach exactly 8192 bytes, and any
            // further byte throws.
            if (memory.Length + count > maximum)
                throw Invalid();
            memory.Write(buffer, 0, count);
        }

        JsonDocument document = Parse(memory.ToArray(), maximum);
        // A 503 is accepted only if its body carries Ready set to false; otherwise the document is
        // disposed before the throw.
        if (reply.StatusCode == HttpStatusCode.ServiceUnavailable &&
            (!document.RootElement.TryGetProperty(
                    "Ready",
                    out JsonElement readyState) ||
                readyState.ValueKind != JsonValueKind.False))
        {
            document.Dispose();
            throw Invalid();
        }
        return document;
    }

    /// <summary>
    /// Rejects empty or oversized input, invalid UTF-8 (through the throwing decoder, whose result
    /// is discarded), and nesting deeper than 8 levels.
    /// </summary>
    internal static JsonDocument Parse(byte[] bytes, int maximum)
    {
        if (bytes.Length < 1 || bytes.Length > maximum)
            throw Invalid();
        Utf8.GetString(bytes);
        return JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions { MaxDepth = 8 });
    }

    /// <summary>
    /// Requires an object whose property set is exactly the given names: no extras, no duplicates,
    /// no null values, none missing. With A and B allowed, {"A":1} fails the count and
    /// {"A":1,"A":2} fails the duplicate check.
    /// </summary>
    internal static void Exact(
        JsonElement root,
        params string[] members)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw Invalid();
        var allowed = new HashSet<string>(members, StringComparer.Ordinal);
        var observed = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (!allowed.Contains(property.Name) ||
                !observed.Add(property.Name) ||
                property.Value.ValueKind == JsonValueKind.Null)
            {
                throw Invalid();
            }
        }
        if (observed.Count != allowed.Count)
            throw Invalid();
    }

    private static void Common(JsonElement root)
    {
        if (Integer(root, "Schema") != 1 ||
            Text(root, "ContractId") !=
                "garvira.closed.join.ca-hostname.v1" ||
            Text(root, "ServerId") != "home-closed-test")
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Returns a non-empty string property with no control characters; a non-string value is
    /// rejected.
    /// </summary>
    internal static string Text(JsonElement root, string name)
    {
        if (root.GetProperty(name).ValueKind != JsonValueKind.String)
            throw Invalid();
        string? value = root.GetProperty(name).GetString();
        if (value is null ||
            value.Length == 0 ||
            value.Any(char.IsControl))
        {
            throw Invalid();
        }
        return value;
    }

    /// <summary>
    /// Accepts only numbers that fit a long with no fractional part.
    /// </summary>
    private static long Integer(JsonElement root, string name)
    {
        if (!root.GetProperty(name).TryGetInt64(out long value))
            throw Invalid();
        return value;
    }

    /// <summary>
    /// Checks an exact length and one letter case of hex digits, for example 64 uppercase
    /// characters for the trust hashes.
    /// </summary>
    internal static bool Hex(string value, int length, bool uppercase)
    {
        return value is not null &&
            value.Length == length &&
            value.All(c =>
                (c is >= '0' and <= '9') ||
                (uppercase
                    ? c is >= 'A' and <= 'F'
                    : c is >= 'a' and <= 'f'));
    }

    /// <summary>
    /// Accepts the prefix followed by a canonical nonzero uint: "…|42" passes, while "…|042",
    /// "…|+42", "…|0" and an empty suffix all fail, because NumberStyles.None and the round-trip
    /// comparison reject them.
    /// </summary>
    internal static bool ValidSubject(string value)
    {
        const string prefix = "https://portal.example/|";
        return value is not null &&
            value.StartsWith(prefix, StringComparison.Ordinal) &&
            uint.TryParse(
                value[prefix.Length..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out uint identity) &&
            identity != 0 &&
            value == prefix + identity.ToString(
                CultureInfo.InvariantCulture);
    }

    internal static InvalidDataException Invalid() =>
        new("Не удалось подтвердить защищённый игровой вход.");

    /// <summary>
    /// Only the semaphore is left undisposed; the HttpClient is disposed only when this instance
    /// created it.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
            _http.Dispose();
    }
}
