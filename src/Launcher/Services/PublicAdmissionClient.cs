/*
 * Queries a public game server's HTTP status and join endpoints, and launches the installed client
 * with the admission it gets back. PublicAdmissionClient sends every request through SendAsync,
 * which bounds time and body size and parses JSON while rejecting duplicate names. Each response
 * is then checked for an exact field set, the fixed server id and protocol, tight clock windows
 * and the endpoint pinned in the optional trust object. JoinAsync takes a status from
 * GetStatusAsync, posts a join request, and checks the returned ticket's ECDSA signature and every
 * payload field against that status. PublicGameLaunchService checks the selected installation,
 * prepares an admission through the account service, writes a credential and starts the client,
 * consuming the credential again if the start fails.
 */
using Garvira.Desktop.Shared;
using Garvira.Game.Shared.Network.PublicGameV2;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;

namespace Garvira.Launcher.Services;

/// <summary>
/// Pairs an IOException reporting that admission is unavailable with the HTTP status code that
/// caused it.
/// </summary>
public sealed class PublicGameTicketUnavailableException : IOException
{
    public PublicGameTicketUnavailableException(HttpStatusCode status) : base("Public game admission is unavailable.") => StatusCode = status;

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// Without a trust object, JoinAsync and every endpoint check throw. GetStatusAsync can then parse
/// only non-ready states, and GetWorldStatusAsync does not depend on trust at all.
/// </summary>
public sealed class PublicAdmissionClient : IDisposable
{
    public const string Origin = "https://play.example";
    public const string WorldStatusPath = "/api/garvira/v1/world/status";
    public const string WorldStatusOrigin = "https://downloads.play.example";
    public const string ServerId = "home-main";
    public const string Protocol = "garvira-online-characters-6-account-join";
    private const string Prefix = "/api/garvira/v1/servers/home-main/";
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose leaves a caller-supplied
    /// client open.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly PublicAdmissionTrust? _trust;
    /// <summary>
    /// Every freshness window in this class is measured against this injected clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// One-slot gate for JoinAsync, which waits zero time, so a concurrent second join fails
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _join = new(1, 1);

    public PublicAdmissionClient(PublicAdmissionTrust? trust = null, HttpClient? http = null, Func<DateTimeOffset>? now = null)
    {
        // Validating here makes a bad trust object fail at construction rather than during a join.
        trust?.Validate();
        _trust = trust;
        // SendAsync also applies its own 10 second deadline per request, which is shorter than
        // this client timeout.
        _http = http ?? SiteHttp.Create(TimeSpan.FromSeconds(100));
        _ownsClient = http is null;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Every failure throws, and the only return carries a value, so the nullable result is never
    /// null here.
    /// </summary>
    public async Task<(bool ready, int players)?> GetWorldStatusAsync(CancellationToken token = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, WorldStatusOrigin + WorldStatusPath);
        using JsonDocument document = await SendAsync(request, HttpStatusCode.OK, token).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        // Fields demands exactly these five properties; an extra or a missing one throws.
        Fields(root, "schema", "version", "status", "connections", "updatedAtUtc");
        if (root.GetProperty("schema").GetInt32() != 1 || root.GetProperty("version").GetInt32() != 1
            || Text(root, "status", 24) is not ("ready" or "offline")) throw Invalid();
        DateTimeOffset updated = Utc(root, "updatedAtUtc");
        // The stamp may be at most 5 s ahead of or 15 s behind the clock. At 12:00:00, a stamp of
        // 11:59:50 passes and one of 11:59:40 throws.
        if (updated > _now().AddSeconds(5) || updated < _now().AddSeconds(-15)) throw Invalid();
        JsonElement count = root.GetProperty("connections");
        // connections must be a non-negative 32-bit integer, so 3.5 or -1 throws.
        if (count.ValueKind != JsonValueKind.Number || !count.TryGetInt32(out int players) || players < 0) throw Invalid();
        // The status was already limited to ready or offline above, so offline yields false.
        return (Text(root, "status", 24) == "ready", players);
    }

    public async Task<PublicGameStatus> GetStatusAsync(CancellationToken token = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, Origin + Prefix + "status");
        using JsonDocument document = await SendAsync(request, HttpStatusCode.OK, token).ConfigureAwait(false);
        JsonElement root = document.RootElement;
        Fields(root, "schema", "serverId", "state", "ready", "instanceId", "protocol", "admissionVersion", "endpoint", "observedAtUtc", "validUntilUtc", "reasonCode");
        // Common requires schema 1, the fixed server id and protocol, and admissionVersion 1.
        Common(root);
        string state = Text(root, "state", 16);
        bool ready = root.GetProperty("ready").GetBoolean();
        // A null instanceId is allowed; otherwise it must be exactly 32 lowercase hex characters.
        string? instance = root.GetProperty("instanceId").ValueKind == JsonValueKind.Null ? null : Text(root, "instanceId", 32);
        if (instance is not null && !LowerHex(instance, 32)) throw Invalid();
        DateTimeOffset observed = Utc(root, "observedAtUtc"); DateTimeOffset validUntil = Utc(root, "validUntilUtc");
        DateTimeOffset now = _now();
        // The status must be observed within 15 s before to 5 s after now, still be valid now, and
        // expire after it was observed but at most 15 s later. Observed 12:00:00 with validUntil
        // 12:00:10 passes, while 12:00:20 throws.
        if (observed > now.AddSeconds(5) || observed < now.AddSeconds(-15)
            || validUntil <= now || validUntil <= observed || validUntil > observed.AddSeconds(15)) throw Invalid();
        // The empty flag lets reasonCode be an empty string, which the ready branch requires.
        string reason = Text(root, "reasonCode", 64, true); PublicGameEndpoint? endpoint = null;
        if (state == "ready")
        {
            // A ready state needs ready true, an instance and no reason, and Endpoint then
            // requires the endpoint to equal the trusted one.
            if (!(ready && instance is not null && reason.Length == 0)) throw Invalid();
            endpoint = Endpoint(root.GetProperty("endpoint"));
        }
        else if (!((state is "not_ready" or "offline" or "maintenance") && !ready
            && root.GetProperty("endpoint").ValueKind == JsonValueKind.Null && reason.Length != 0)) throw Invalid();
        // Any other state survives only as not_ready, offline or maintenance, with ready false, a
        // null endpoint and a non-empty reason. Unknown states throw.
        return new PublicGameStatus(state, ready, instance, Protocol, endpoint, validUntil, reason);
    }

    public async Task<PublicGameAdmission> JoinAsync(PublicGameStatus status, string accessToken, string buildFingerprint, string expectedSubject, CancellationToken token = default)
    {
        // WaitAsync(0) returns false at once when another join holds the slot; this throw happens
        // before the try, so nothing is released.
        if (!await _join.WaitAsync(0, token).ConfigureAwait(false)) throw new InvalidOperationException("Вход уже подготавливается.");
        try
        {
            // Checks a ready status that matches the trusted endpoint and expires within the next
            // 20 s, and a 1–128 character token with no whitespace or control characters. It also
            // needs a 64-digit hex fingerprint of any case and a subject of Origin, "/|" and a
            // canonical nonzero uint. "/|42" passes, "/|042" parses to 42 but fails the final
            // equality, and "/|0" is refused.
            if (_trust is null || !status.Ready || status.State != "ready" || status.Endpoint != _trust.Endpoint
                || status.Protocol != Protocol || status.InstanceId is null || !LowerHex(status.InstanceId, 32)
                || status.ValidUntilUtc <= _now() || status.ValidUntilUtc > _now().AddSeconds(20)
                || accessToken.Length is < 1 or > 128 || accessToken.Any(char.IsWhiteSpace) || accessToken.Any(char.IsControl)
                || !Hex(buildFingerprint, 64) || !expectedSubject.StartsWith(Origin + "/|", StringComparison.Ordinal)
                || !uint.TryParse(expectedSubject[(Origin.Length + 2)..], NumberStyles.None, CultureInfo.InvariantCulture, out uint accountId)
                || accountId == 0 || expectedSubject != Origin + "/|" + accountId.ToString(CultureInfo.InvariantCulture)) throw Invalid();
            // This is a fresh 32-character lowercase hex id, which the response must echo back.
            string requestId = Guid.NewGuid().ToString("N");
            using HttpRequestMessage request = new(HttpMethod.Post, Origin + Prefix + "join");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Content = new StringContent(JsonSerializer.Serialize(new
            {
                schema = 1,
                requestId,
                protocol = Protocol,
                admissionVersion = 1,
                clientBuildFingerprint = buildFingerprint
            }), Encoding.UTF8, "application/json");
            using JsonDocument document = await SendAsync(request, HttpStatusCode.Created, token).ConfigureAwait(false);
            JsonElement root = document.RootElement;
            // A successful join response must carry exactly these ten properties.
            Fields(root, "schema", "requestId", "serverId", "instanceId", "protocol", "admissionVersion", "endpoint", "issuedAtUtc", "expiresAtUtc", "ticket");
            Common(root);
            // The echoed request id and matching instance bind this response to this request and
            // to the status it came from.
            if (Text(root, "requestId", 32) != requestId || Text(root, "instanceId", 32) != status.InstanceId) throw Invalid();
            PublicGameEndpoint endpoint = Endpoint(root.GetProperty("endpoint"));
            DateTimeOffset issued = Utc(root, "issuedAtUtc"), expires = Utc(root, "expiresAtUtc"), now = _now();
            // The ticket must be issued between 90 s before and 5 s after now, and expire in the
            // future, after issue and no more than 90 s after it.
            if (issued > now.AddSeconds(5) || issued < now.AddSeconds(-90) || expires <= now || expires <= issued || expires > issued.AddSeconds(90)) throw Invalid();
            string ticket = Text(root, "ticket", 8192);
            // The ticket string is returned only after its signature and payload match what was
            // negotiated.
            VerifyTicket(ticket, status.InstanceId, expectedSubject, endpoint, issued, expires, now);
            return new PublicGameAdmission(requestId, status.InstanceId, Protocol, endpoint, expires, ticket);
        }
        finally { _join.Release(); }
    }

    private void VerifyTicket(string ticket, string instance, string subject, PublicGameEndpoint endpoint,
        DateTimeOffset issued, DateTimeOffset expires, DateTimeOffset now)
    {
        using JsonDocument envelope = Parse(Encoding.UTF8.GetBytes(ticket), 8192);
        JsonElement root = envelope.RootElement;
        Fields(root, "Schema", "KeyId", "Payload", "Signature");
        if (root.GetProperty("Schema").GetInt32() != 1) throw Invalid();
        using ECDsa key = ImportKey((_trust ?? throw Invalid()).ResolveKey(Text(root, "KeyId", 64)));
        byte[] payloadBytes, signature;
        payloadBytes = Base64(Text(root, "Payload", 4096));
        signature = Base64(Text(root, "Signature", 256));
        // The signature covers this fixed ASCII prefix followed by the raw payload bytes, so a
        // signature over the bare payload does not verify.
        byte[] prefix = Encoding.ASCII.GetBytes("GARVIRA-PUBLIC-JOIN-V1\n");
        byte[] message = new byte[prefix.Length + payloadBytes.Length];
        prefix.CopyTo(message, 0);
        payloadBytes.CopyTo(message, prefix.Length);
        // The signature is a DER-encoded ECDSA over SHA-256, and the payload is parsed only after
        // it verifies.
        if (!key.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) throw Invalid();
        using JsonDocument payload = Parse(payloadBytes, 4096);
        JsonElement value = payload.RootElement;
        // The payload must hold exactly these nineteen properties.
        Fields(value, "Schema", "Purpose", "Issuer", "Audience", "ServerId", "Instance", "Port", "Protocol", "AdmissionVersion",
            "EndpointHost", "Transport", "ServerCertificateSha256", "Subject", "Name", "Mode", "SessionVersion", "IssuedAt", "ExpiresAt", "Nonce");
        // The payload schema is 2, unlike the envelope's 1. The endpoint fields must equal the
        // response endpoint, and the Unix-second stamps must match the response times in both
        // directions, which rejects fractional seconds. An issuedAtUtc of 12:00:00.5 has the same
        // Unix second, but it converts back to 12:00:00 and fails. The nonce is 48 uppercase hex
        // digits.
        if (value.GetProperty("Schema").GetInt32() != 2
            || Text(value, "Purpose", 64) != "garvira.public.join.v1" || Text(value, "Issuer", 256) != Origin
            || Text(value, "Audience", 64) != "garvira-public-game:home-main" || Text(value, "ServerId", 32) != ServerId
            || Text(value, "Instance", 32) != instance
            || value.GetProperty("Port").GetInt32() != endpoint.Port || Text(value, "Protocol", 128) != Protocol
            || value.GetProperty("AdmissionVersion").GetInt32() != 1
            || Text(value, "EndpointHost", 253) != endpoint.Host || Text(value, "Transport", 16) != endpoint.Transport
            || Text(value, "ServerCertificateSha256", 64) != endpoint.ServerCertificateSha256
            || Text(value, "Subject", 256) != subject || Text(value, "Mode", 16) != "Server"
            || string.IsNullOrWhiteSpace(Text(value, "Name", 191)) || value.GetProperty("SessionVersion").GetInt64() <= 0
            || value.GetProperty("IssuedAt").GetInt64() != issued.ToUnixTimeSeconds()
            || value.GetProperty("ExpiresAt").GetInt64() != expires.ToUnixTimeSeconds()
            || issued != DateTimeOffset.FromUnixTimeSeconds(value.GetProperty("IssuedAt").GetInt64())
            || expires != DateTimeOffset.FromUnixTimeSeconds(value.GetProperty("ExpiresAt").GetInt64())
            || value.GetProperty("ExpiresAt").GetInt64() <= now.ToUnixTimeSeconds() || !UpperHex(Text(value, "Nonce", 48), 48)) throw Invalid();
    }

    private async Task<JsonDocument> SendAsync(HttpRequestMessage request, HttpStatusCode expected, CancellationToken token)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source keeps caller cancellation and adds a 10 second limit covering both the
        // headers and the body read.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        request.Headers.Accept.ParseAdd("application/json");
        using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        // If the request URI recorded on the response differs from the one sent, as after a
        // followed redirect, the response is refused.
        if (response.RequestMessage?.RequestUri != request.RequestUri) throw Invalid();
        // A status mismatch throws before the content type or body is examined.
        if (response.StatusCode != expected) throw new PublicAdmissionUnavailableException(response.StatusCode);
        if (response.Content.Headers.ContentType?.MediaType != "application/json") throw Invalid();
        // A declared length over 16 KiB fails early; a missing length passes here and is capped by
        // the loop.
        if (response.Content.Headers.ContentLength > 16 * 1024) throw Invalid();
        await using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using MemoryStream buffer = new();
        byte[] bytes = new byte[2048];
        int count;
        while ((count = await stream.ReadAsync(bytes, deadline.Token).ConfigureAwait(false)) != 0)
        {
            // The body is read in 2 KiB chunks, and it throws as soon as the running total would
            // exceed 16384 bytes.
            if (buffer.Length + count > 16 * 1024) throw Invalid();
            buffer.Write(bytes, 0, count);
        }
        return Parse(buffer.ToArray(), 16 * 1024);
    }

    private PublicGameEndpoint Endpoint(JsonElement root)
    {
        // The endpoint object must have exactly these four properties.
        Fields(root, "host", "port", "transport", "serverCertificateSha256");
        PublicGameEndpoint endpoint = new(Text(root, "host", 253), root.GetProperty("port").GetInt32(), Text(root, "transport", 16), Text(root, "serverCertificateSha256", 64));
        // The whole endpoint must equal the trusted one, so responses cannot redirect the client
        // elsewhere.
        if (_trust is null || endpoint != _trust.Endpoint) throw Invalid();
        return endpoint;
    }

    private static void Common(JsonElement root)
    {
        if (root.GetProperty("schema").GetInt32() != 1 || Text(root, "serverId", 32) != ServerId
            || Text(root, "protocol", 128) != Protocol || root.GetProperty("admissionVersion").GetInt32() != 1) throw Invalid();
    }

    private static JsonDocument Parse(byte[] bytes, int maximum)
    {
        // The size check comes first; the strict UTF-8 decoder on the next line throws on invalid
        // bytes, and its string is discarded.
        if (bytes.Length > maximum) throw Invalid();
        new UTF8Encoding(false, true).GetString(bytes);
        JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        // The caller owns the returned document; if the duplicate check throws, the document is
        // disposed here.
        try { Unique(document.RootElement); return document; }
        catch { document.Dispose(); throw; }
    }

    /// <summary>
    /// Walks every object at every depth and rejects repeated property names under ordinal
    /// comparison, which JSON parsing alone does not reject.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw Invalid();
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array) foreach (JsonElement element in value.EnumerateArray()) Unique(element);
    }

    private static void Fields(JsonElement value, params string[] expected)
    {
        // Because Parse already rejected duplicates, an equal count plus every name being present
        // means the set is exact.
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != expected.Length) throw Invalid();
        foreach (string name in expected) if (!value.TryGetProperty(name, out _)) throw Invalid();
    }

    private static string Text(JsonElement value, string name, int maximum, bool empty = false)
    {
        JsonElement item = value.GetProperty(name);
        // Null, numbers and other kinds throw. Length is counted in UTF-16 units, control
        // characters are refused, and empty is allowed only when asked.
        if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } text || text.Length > maximum
            || (!empty && text.Length == 0) || text.Any(char.IsControl)) throw Invalid();
        return text;
    }

    private static DateTimeOffset Utc(JsonElement value, string name)
    {
        // Only a Z or +00:00 suffix with up to seven fraction digits parses; a +01:00 offset
        // matches no format and throws.
        if (!DateTimeOffset.TryParseExact(Text(value, name, 40), ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss'+00:00'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'+00:00'"],
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed) || parsed.Offset != TimeSpan.Zero) throw Invalid();
        return parsed;
    }

    internal static ECDsa ImportKey(string text)
    {
        ECDsa key = ECDsa.Create();
        try
        {
            byte[] der = Base64(text);
            // The whole buffer must be consumed as one SubjectPublicKeyInfo, and the curve must
            // match the single accepted OID.
            key.ImportSubjectPublicKeyInfo(der, out int read);
            if (read != der.Length || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw Invalid();
            return key;
        }
        catch { key.Dispose(); throw; }
    }

    internal static bool ValidHost(string host)
    {
        int length = host.Length;
        return length is > 0 and <= 253 && host == host.ToLowerInvariant() && host.Contains('.')
            && !host.EndsWith('.') && Uri.CheckHostName(host) == UriHostNameType.Dns && !host.Any(static character => character >= 128)
            && !new[] { ".local", ".localhost", ".internal", ".home", ".lan" }.Any(suffix => host.EndsWith(suffix, StringComparison.Ordinal));
    }

    private static byte[] Base64(string value)
    {
        byte[] bytes = Convert.FromBase64String(value);
        // The round trip rejects non-canonical Base64, such as embedded whitespace or stray
        // padding bits.
        if (Convert.ToBase64String(bytes) != value) throw Invalid();
        return bytes;
    }
    private static bool LowerHex(string value, int length) => Hex(value, length) && value == value.ToLowerInvariant();
    internal static bool UpperHex(string value, int length) => Hex(value, length) && value == value.ToUpperInvariant();
    /// <summary>
    /// Hex accepts either case; LowerHex and UpperHex add the case rule.
    /// </summary>
    private static bool Hex(string value, int length) => value.Length == length && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Every validation failure raises InvalidDataException with one fixed message.
    /// </summary>
    private static InvalidDataException Invalid() => new("Ответ публичного игрового сервера не прошёл проверку.");

    public void Dispose() { if (_ownsClient) _http.Dispose(); }
}

public sealed class PublicGameLaunchService : IDisposable
{
    public const string CheckStage = "Проверка установленного выпуска";
    private readonly LauncherPaths paths;
    private readonly LauncherAccountService accounts;
    private readonly PublicGameTicketClient issuer = new(null, null, null);
    /// <summary>
    /// The opened release is cached between starts and dropped when the root changes or when
    /// opening or re-checking fails.
    /// </summary>
    private InstalledGameRelease? release;
    private bool disposed;

    public PublicGameLaunchService(LauncherPaths paths, LauncherAccountService accounts) { this.paths = paths; this.accounts = accounts; }

    public async Task<OwnedProcess> StartAsync(CancellationToken token, IProgress<OperationUpdate>? progress = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Requires the player-installation setting and Windows.
        if (!paths.Settings.PlayerInstallation || !OperatingSystem.IsWindows()) throw new InvalidOperationException("Public player installation required.");
        string root = GameInstallationLayout.ValidateSelected(paths.LauncherRoot, paths.ClientRoot);
        // A leftover journal means an install or update is incomplete, so launching is refused.
        if (File.Exists(GameInstallationLayout.JournalPath(root))) throw new IOException("Завершите восстановление установки игры.");
        if (UpdateTransaction.HasRunningApplication(root)) throw new IOException("Игра уже запущена.");
        progress?.Report(new OperationUpdate(CheckStage, "", 0, 0, 0, "", null));
        using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The cache belongs to one root; a different selected root disposes it before reuse.
        if (release is not null && !release.Root.Equals(root, StringComparison.OrdinalIgnoreCase)) Invalidate();
        try
        {
            // The first open runs on the thread pool with throttled progress, later starts only
            // re-assert it, and any failure clears the cache.
            if (release is null) release = await Task.Run(() => InstalledGameRelease.Open(root, bounded.Token, progress is null ? null : new CheckProgress(progress)), bounded.Token).ConfigureAwait(false);
            else release.AssertCurrent();
        }
        catch { Invalidate(); throw; }
        InstalledGameRelease verified = release;
        using PublicGameInstalledTrust trust = PublicGameInstalledTrust.ReadInstalled(verified.AssemblyPath);
        // The installed build hash must equal the one the trust policy names.
        if (verified.Artifact.ClientBuildSha256 != trust.Policy.ClientBuildSha256) throw new InvalidOperationException("Версия игры не соответствует установленным настройкам подключения.");
        progress?.Report(new OperationUpdate("Проверка учётной записи и разрешения на вход", "", 0, 0, 15, "", null));
        // The 15 second limit starts only here, so the release check above is bounded by the
        // caller's token alone.
        bounded.CancelAfter(TimeSpan.FromSeconds(15));
        using PreparedPublicGameAdmission grant = await accounts.PreparePublicGameAsync(issuer, trust.Policy, bounded.Token).ConfigureAwait(false);
        // The release and selection are re-checked because they may have changed during the await.
        verified.AssertCurrent();
        AssertSelection(root);
        token.ThrowIfCancellationRequested();
        // From here on, every failure path must consume the credential again.
        string credential = grant.WriteProtectedCredential();
        SessionLog? log = null;
        try
        {
            ProcessCommand command = CreateCommand(verified, grant.LaunchId, credential, Path.Combine(paths.LogsDirectory, "public-client-" + grant.LaunchId + ".game.log"));
            log = new SessionLog(paths.LogsDirectory, "public-client-launch");
            progress?.Report(new OperationUpdate("Запуск клиента", "", 0, 0, 0, "", null));
            token.ThrowIfCancellationRequested();
            // These checks are repeated just before starting so no state change slips in after the
            // command was built.
            AssertSelection(root);
            trust.AssertHeld();
            verified.AssertCurrent();
            grant.AssertCurrent();
            return OwnedProcess.Start(command, log);
        }
        catch
        {
            if (log is not null) await log.DisposeAsync().ConfigureAwait(false);
            // Cleanup consumes the written credential; only these four exception types are
            // swallowed, so the original failure is what gets rethrown.
            try { PublicGameCredentialFile.ReadAndConsume(PublicGameCredentialFile.DefaultRoot, credential, grant.LaunchId, trust.Policy, DateTimeOffset.UtcNow); }
            catch (Exception cleanup) when (cleanup is IOException or InvalidOperationException or CryptographicException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Builds only the reviewed application command. No custom arguments are exposed.</summary>
    internal static ProcessCommand CreateCommand(InstalledGameRelease release, string launchId, string credential, string logPath)
    {
        // The launch id must be a 32-digit "N" GUID, and the credential must resolve to
        // DefaultRoot/<id>.credential, compared case-insensitively.
        if (!Guid.TryParseExact(launchId, "N", out _) || !Path.GetFullPath(credential).Equals(Path.Combine(PublicGameCredentialFile.DefaultRoot, launchId + ".credential"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Public credential path refused.");
        return new ProcessCommand(release.Executable, ["--log-file", logPath, "--fullscreen", "--", "--garvira-mode", "client-public",
            "--garvira-public-launch", launchId, "--garvira-public-credential", credential], release.Root);
    }

    private void AssertSelection(string root)
    {
        // Throws if the service was disposed, the selected root changed, or a journal has
        // appeared.
        if (disposed || !GameInstallationLayout.ValidateSelected(paths.LauncherRoot, paths.ClientRoot).Equals(root, StringComparison.OrdinalIgnoreCase)
            || File.Exists(GameInstallationLayout.JournalPath(root))) throw new IOException("Выбранная установка игры изменилась.");
    }

    public void Invalidate()
    {
        release?.Dispose();
        release = null;
    }
    /// <summary>
    /// Setting disposed first makes a start still in progress fail at its next AssertSelection.
    /// </summary>
    public void Dispose() { disposed = true; Invalidate(); issuer.Dispose(); }

    private sealed class CheckProgress : IProgress<OperationUpdate>
    {
        private IProgress<OperationUpdate>? target;
        private long shown;
        /// <summary>
        /// shown starts at -1, so the first 0 percent update is forwarded.
        /// </summary>
        public CheckProgress(IProgress<OperationUpdate> target) { this.target = target; shown = -1; }
        public void Report(OperationUpdate update)
        {
            // Updates without a positive total are dropped, which also avoids dividing by zero.
            if (update.TotalBytes <= 0) return;
            // Only changes in whole percent pass through. 250 of 1000 bytes gives 25, and a later
            // 255 of 1000 is skipped because it is still 25.
            long step = update.CompletedBytes * 100 / update.TotalBytes; if (step == shown) return; shown = step;
            target!.Report(new OperationUpdate(CheckStage, "", update.CompletedBytes, update.TotalBytes, 0, "", null));
        }
    }
}
