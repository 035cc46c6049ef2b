/*
 * Issues and verifies short-lived signed admission tickets for a closed test game server. Issue
 * builds a claims record from fixed constants and a caller scope, serializes it to JSON, signs
 * those bytes with an ECDSA key and wraps the base64 payload and signature in a JSON envelope.
 * Both Verify overloads bound the input size and then pass it to VerifyBytes, which has Rules
 * check the signature against the trusted keys and parse the payload. ValidateClaims then applies
 * the same checks Issue applied. ClosedTestAdmissionReplayGuard is a separate, locked step that
 * callers use after verification to accept each nonce once.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvira.Game.Shared.Network.ClosedTest;

public static class ClosedTestAdmissionTicket
{
    public const string Issuer = "https://issuer.example";
    public const string ContractId = "garvira.closed.join.ca-hostname.v1";
    public const string Audience = "garvira.closed.game";
    public const string ServerId = "home-closed-test";
    public const string Purpose = "garvira.closed.join.v1";
    public const string Protocol = "garvira-closed-characters-1-account-join";
    public const string Transport = "enet-dtls";
    public const string TransportAuthentication = "private-ca-hostname-v1";
    public const string TlsServerName = "game.closed-test.example";
    public const string SigningPrefix = "GARVIRA-CLOSED-JOIN-V1\n";
    public const int AdmissionVersion = 1;
    public const int PayloadSchema = 3;
    public const int MaximumLifetimeSeconds = 90;
    public const int MaximumEnvelopeBytes = 8 * 1024;

    private const string SubjectPrefix = "https://issuer.example/|";
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Shared by every method here; Denied is passed in so failures found by the rules helper throw
    /// the same exception type and message as the checks in this class.
    /// </summary>
    private static readonly AdmissionTicketRules Rules = new(Denied, SubjectPrefix, SigningPrefix);
    /// <summary>
    /// Names every member the claims payload must carry, in the same order as the
    /// ClosedTestAdmissionClaims constructor; VerifyBytes hands this list to ParseExactObject.
    /// </summary>
    private static readonly string[] ClaimMembers =
    [
        "Schema", "ContractId", "Purpose", "Issuer", "Audience", "ServerId",
        "Instance", "Port", "Protocol", "AdmissionVersion", "EndpointHost",
        "Transport", "TransportAuthentication", "TlsServerName",
        "TrustAnchorSha256", "TrustConfigurationEpoch", "ClientBuildSha256",
        "Subject", "Name", "Mode", "SessionVersion", "IssuedAt", "ExpiresAt", "Nonce"
    ];

    /// <summary>
    /// The scope and key id are checked before any claims are built, so a bad scope fails even if
    /// the key is fine.
    /// </summary>
    public static string Issue(
        ECDsa key,
        string keyId,
        ClosedTestAdmissionScope scope,
        string subject,
        string name,
        long sessionVersion,
        DateTimeOffset now)
    {
        ValidateScope(scope);
        if (key == null || !Rules.ValidKeyId(keyId))
        {
            throw Denied();
        }

        Rules.RequireP256(key);
        // The lifetime is fixed: for now at 1000 seconds, IssuedAt is 1000 and ExpiresAt is 1090.
        // The nonce is 24 random bytes written as 48 uppercase hex characters, which is the form
        // the replay guard accepts.
        var claims = new ClosedTestAdmissionClaims(
            PayloadSchema, ContractId, Purpose, Issuer, Audience, ServerId,
            scope.Instance, scope.Port, scope.Protocol, AdmissionVersion,
            scope.EndpointHost, Transport, TransportAuthentication, TlsServerName,
            scope.TrustAnchorSha256, scope.TrustConfigurationEpoch,
            scope.ClientBuildSha256, subject, name, "Server", sessionVersion,
            now.ToUnixTimeSeconds(),
            now.AddSeconds(MaximumLifetimeSeconds).ToUnixTimeSeconds(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
        // Running the verifier's own claim checks here means a ticket this method returns would
        // pass ValidateClaims at the same instant.
        ValidateClaims(claims, scope, now);
        byte[] signedBytes = JsonSerializer.SerializeToUtf8Bytes(claims);
        string payload = Convert.ToBase64String(signedBytes);
        if (payload.Length > 4096)
        {
            throw Denied();
        }

        // The signature covers Rules.SigningInput built from the exact serialized bytes, and those
        // same bytes become the base64 payload, so a verifier can check them without
        // re-serializing the claims.
        byte[] signature = key.SignData(
            Rules.SigningInput(signedBytes), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        // The signature is requested in DER form and then checked, so the envelope only ever
        // carries that encoding.
        Rules.RequireDerSignature(signature);
        var envelope = new ClosedTestAdmissionEnvelope(
            1, keyId, payload, Convert.ToBase64String(signature));
        string text = JsonSerializer.Serialize(envelope);
        // This is the same byte limit Verify applies, so an issued envelope is never too large to
        // verify.
        if (StrictUtf8.GetByteCount(text) > MaximumEnvelopeBytes)
        {
            throw Denied();
        }

        return text;
    }

    public static ClosedTestAdmissionClaims Verify(
        string ticket,
        IReadOnlyDictionary<string, string> trustedPublicKeys,
        ClosedTestAdmissionScope scope,
        DateTimeOffset now)
    {
        ValidateScope(scope);
        // The length check counts UTF-16 chars and is cheap. Each char needs at least one UTF-8
        // byte, so the exact byte count below can only be larger.
        if (ticket == null || ticket.Length is < 1 or > MaximumEnvelopeBytes ||
            trustedPublicKeys == null)
        {
            throw Denied();
        }

        if (StrictUtf8.GetByteCount(ticket) > MaximumEnvelopeBytes)
        {
            throw Denied();
        }

        return VerifyBytes(StrictUtf8.GetBytes(ticket), trustedPublicKeys, scope, now);
    }

    public static ClosedTestAdmissionClaims Verify(
        ReadOnlySpan<byte> ticketUtf8,
        IReadOnlyDictionary<string, string> trustedPublicKeys,
        ClosedTestAdmissionScope scope,
        DateTimeOffset now)
    {
        ValidateScope(scope);
        if (ticketUtf8.Length is < 1 or > MaximumEnvelopeBytes || trustedPublicKeys == null)
        {
            throw Denied();
        }

        return VerifyBytes(ticketUtf8, trustedPublicKeys, scope, now);
    }

    private static ClosedTestAdmissionClaims VerifyBytes(
        ReadOnlySpan<byte> ticketUtf8,
        IReadOnlyDictionary<string, string> trustedPublicKeys,
        ClosedTestAdmissionScope scope,
        DateTimeOffset now)
    {
        // Only the bytes returned after the envelope and signature are checked against
        // trustedPublicKeys are parsed as claims.
        byte[] payload = Rules.VerifiedPayload(ticketUtf8, trustedPublicKeys);

        using JsonDocument claimsDocument = Rules.ParseExactObject(payload, ClaimMembers);
        JsonElement value = claimsDocument.RootElement;
        // Every field is read by name from the parsed document. The decoded record still goes
        // through ValidateClaims, so a correctly signed ticket for another instance, host or build
        // is rejected.
        var claims = new ClosedTestAdmissionClaims(
            Rules.Integer(value, "Schema"), Rules.Text(value, "ContractId"),
            Rules.Text(value, "Purpose"), Rules.Text(value, "Issuer"),
            Rules.Text(value, "Audience"), Rules.Text(value, "ServerId"),
            Rules.Text(value, "Instance"), Rules.Integer(value, "Port"),
            Rules.Text(value, "Protocol"), Rules.Integer(value, "AdmissionVersion"),
            Rules.Text(value, "EndpointHost"), Rules.Text(value, "Transport"),
            Rules.Text(value, "TransportAuthentication"), Rules.Text(value, "TlsServerName"),
            Rules.Text(value, "TrustAnchorSha256"), Rules.Long(value, "TrustConfigurationEpoch"),
            Rules.Text(value, "ClientBuildSha256"), Rules.Text(value, "Subject"),
            Rules.Text(value, "Name"), Rules.Text(value, "Mode"),
            Rules.Long(value, "SessionVersion"), Rules.Long(value, "IssuedAt"),
            Rules.Long(value, "ExpiresAt"), Rules.Text(value, "Nonce"));
        ValidateClaims(claims, scope, now);
        return claims;
    }

    public static void VerifySessionVersion(
        ClosedTestAdmissionClaims claims,
        long expectedSessionVersion)
    {
        // A non-positive expected version is always denied, so zero cannot be used to match an
        // unset value.
        if (claims == null || expectedSessionVersion <= 0 ||
            claims.SessionVersion != expectedSessionVersion)
        {
            throw Denied();
        }
    }

    public static string OwnerIdentity(ClosedTestAdmissionClaims claims)
    {
        // Mode and subject are checked again here because the method accepts any claims object,
        // not only one returned by Verify.
        if (claims == null || claims.Mode != "Server" || !Rules.ValidSubject(claims.Subject))
        {
            throw Denied();
        }

        return Rules.OwnerIdentity(claims.Subject);
    }

    private static void ValidateScope(ClosedTestAdmissionScope scope)
    {
        // The port is fixed at 18777, and the endpoint host must equal TlsServerName, through
        // ValidHost.
        if (scope == null ||
            !Rules.Hex(scope.Instance, 32, false) || scope.Port != 18777 ||
            scope.Protocol != Protocol || !ValidHost(scope.EndpointHost) ||
            !Rules.Hex(scope.TrustAnchorSha256, 64, true) ||
            scope.TrustConfigurationEpoch <= 0 ||
            !Rules.Hex(scope.ClientBuildSha256, 64, true))
        {
            throw Denied();
        }
    }

    private static void ValidateClaims(
        ClosedTestAdmissionClaims claims,
        ClosedTestAdmissionScope scope,
        DateTimeOffset now)
    {
        // Time window example at t = 1000: IssuedAt must be from 910 to 1005, and ExpiresAt must
        // be above 1000, above IssuedAt and at most IssuedAt + 90. A ticket issued at 1000
        // therefore verifies until t reaches 1090.
        long t = now.ToUnixTimeSeconds();
        if (claims.Schema != PayloadSchema || claims.ContractId != ContractId ||
            claims.Purpose != Purpose || claims.Issuer != Issuer ||
            claims.Audience != Audience || claims.ServerId != ServerId ||
            claims.AdmissionVersion != AdmissionVersion ||
            claims.Instance != scope.Instance || claims.Port != scope.Port ||
            claims.Protocol != scope.Protocol ||
            claims.EndpointHost != scope.EndpointHost ||
            claims.Transport != Transport ||
            claims.TransportAuthentication != TransportAuthentication ||
            claims.TlsServerName != TlsServerName ||
            claims.TrustAnchorSha256 != scope.TrustAnchorSha256 ||
            claims.TrustConfigurationEpoch != scope.TrustConfigurationEpoch ||
            claims.ClientBuildSha256 != scope.ClientBuildSha256 ||
            claims.Mode != "Server" || !Rules.ValidSubject(claims.Subject) ||
            string.IsNullOrWhiteSpace(claims.Name) || claims.Name.Length > 191 ||
            Rules.HasControl(claims.Name) || claims.SessionVersion <= 0 ||
            claims.IssuedAt < t - 90 || claims.IssuedAt > t + 5 ||
            claims.ExpiresAt <= t || claims.ExpiresAt <= claims.IssuedAt ||
            claims.ExpiresAt > claims.IssuedAt + 90 ||
            !Rules.Hex(claims.Nonce, 48, true))
        {
            throw Denied();
        }

        // The result is discarded. With throwOnInvalid set, the strict encoder throws for a name
        // containing an unpaired surrogate, so such a name ends the call with an encoder exception
        // instead of Denied.
        StrictUtf8.GetByteCount(claims.Name);
    }

    private static bool ValidHost(string host) => host == TlsServerName;

    /// <summary>
    /// Every rejection builds the same exception with the same message, so a caller cannot tell
    /// which check failed.
    /// </summary>
    private static InvalidOperationException Denied() =>
        new("Closed test game admission rejected.");
}

/// <summary>
/// Keeps the nonces of accepted tickets until they expire, under one lock, for one authority
/// instance.
/// </summary>
public sealed class ClosedTestAdmissionReplayGuard
{
    private readonly object _gate = new();
    /// <summary>
    /// Maps each nonce to its ExpiresAt second, which is when the entry may be purged.
    /// </summary>
    private readonly Dictionary<string, long> _used = new(StringComparer.Ordinal);
    private readonly string _instance;
    private readonly int _capacity;
    /// <summary>
    /// Starts at long.MinValue so the first call takes its own clock reading.
    /// </summary>
    private long _latestObservedTime = long.MinValue;

    public ClosedTestAdmissionReplayGuard(string instance, int capacity = 4096)
    {
        // The instance must be exactly 32 lowercase hex characters; claims must match it exactly
        // to be consumed.
        if (instance == null || instance.Length != 32 ||
            instance.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw new ArgumentException("Invalid closed authority instance.");
        }

        if (capacity is < 1 or > 4096)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _instance = instance;
        _capacity = capacity;
    }

    public int Count { get { lock (_gate) { return _used.Count; } } }
    public int Capacity => _capacity;

    public bool TryConsume(ClosedTestAdmissionClaims claims, DateTimeOffset now)
    {
        lock (_gate)
        {
            // The effective clock never moves backward. If now reads 990 after 1000 was seen, 1000
            // is used, so an earlier clock reading cannot reopen time windows.
            long current = Math.Max(now.ToUnixTimeSeconds(), _latestObservedTime);
            _latestObservedTime = current;
            var expired = new List<string>();
            // Expired nonces are collected first and removed afterwards because the dictionary
            // cannot be changed while it is being enumerated.
            foreach (KeyValuePair<string, long> entry in _used)
            {
                // An entry whose expiry equals the current second is purged. Its ticket already
                // fails the ExpiresAt <= current check below, so removing it cannot let a replay
                // through.
                if (entry.Value <= current)
                {
                    expired.Add(entry.Key);
                }
            }

            foreach (string nonce in expired)
            {
                _used.Remove(nonce);
            }

            // Purging runs before this check, so even a null or rejected claims object clears
            // expired entries. The time window repeats ValidateClaims but uses the monotonic
            // current second.
            if (claims == null || claims.Schema != ClosedTestAdmissionTicket.PayloadSchema ||
                claims.Purpose != ClosedTestAdmissionTicket.Purpose ||
                claims.Instance != _instance || claims.Mode != "Server" ||
                claims.SessionVersion <= 0 ||
                claims.IssuedAt < current - 90 || claims.IssuedAt > current + 5 ||
                claims.ExpiresAt <= current || claims.ExpiresAt <= claims.IssuedAt ||
                claims.ExpiresAt > claims.IssuedAt + 90 || claims.Nonce == null ||
                claims.Nonce.Length != 48 ||
                claims.Nonce.Any(c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) ||
                _used.Count >= _capacity)
            {
                return false;
            }

            // TryAdd returns false for a nonce that is already present, which is how a replayed
            // ticket is refused.
            return _used.TryAdd(claims.Nonce, claims.ExpiresAt);
        }
    }
}
