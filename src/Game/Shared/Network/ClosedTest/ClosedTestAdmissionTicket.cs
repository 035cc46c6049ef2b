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

    private const string P256Oid = "1.2.840.10045.3.1.7";
    private const string SubjectPrefix = "https://issuer.example/|";
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly byte[] PrefixBytes = Encoding.ASCII.GetBytes(SigningPrefix);
    private static readonly string[] EnvelopeMembers =
        ["Schema", "KeyId", "Payload", "Signature"];
    private static readonly string[] ClaimMembers =
    [
        "Schema", "ContractId", "Purpose", "Issuer", "Audience", "ServerId",
        "Instance", "Port", "Protocol", "AdmissionVersion", "EndpointHost",
        "Transport", "TransportAuthentication", "TlsServerName",
        "TrustAnchorSha256", "TrustConfigurationEpoch", "ClientBuildSha256",
        "Subject", "Name", "Mode", "SessionVersion", "IssuedAt", "ExpiresAt", "Nonce"
    ];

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
        if (key == null || !ValidKeyId(keyId))
        {
            throw Denied();
        }

        RequireP256(key);
        var claims = new ClosedTestAdmissionClaims(
            PayloadSchema, ContractId, Purpose, Issuer, Audience, ServerId,
            scope.Instance, scope.Port, scope.Protocol, AdmissionVersion,
            scope.EndpointHost, Transport, TransportAuthentication, TlsServerName,
            scope.TrustAnchorSha256, scope.TrustConfigurationEpoch,
            scope.ClientBuildSha256, subject, name, "Server", sessionVersion,
            now.ToUnixTimeSeconds(),
            now.AddSeconds(MaximumLifetimeSeconds).ToUnixTimeSeconds(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
        // Claims are checked with the verifier's own rules before signing, so a ticket that Verify
        // would reject is never signed.
        ValidateClaims(claims, scope, now);
        byte[] signedBytes = JsonSerializer.SerializeToUtf8Bytes(claims);
        string payload = Convert.ToBase64String(signedBytes);
        // 4096 is the Payload length Verify accepts, and the envelope limit matches Verify's input
        // limit. Tickets beyond either could never be admitted.
        if (payload.Length > 4096)
        {
            throw Denied();
        }

        byte[] signature = key.SignData(
            SigningInput(signedBytes), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        RequireDerSignature(signature);
        var envelope = new ClosedTestAdmissionEnvelope(
            1, keyId, payload, Convert.ToBase64String(signature));
        string text = JsonSerializer.Serialize(envelope);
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
        // Every char takes at least one UTF-8 byte, so this char count is a cheap first bound. The
        // exact byte count is checked next, and the strict encoder throws on lone surrogates.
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
        using JsonDocument document = ParseExactObject(ticketUtf8, EnvelopeMembers);
        JsonElement envelope = document.RootElement;
        // Envelope Schema is 1, separate from the payload Schema 3 written in Issue.
        if (Integer(envelope, "Schema") != 1)
        {
            throw Denied();
        }

        string keyId = Text(envelope, "KeyId");
        if (!ValidKeyId(keyId) || !trustedPublicKeys.TryGetValue(keyId, out string publicKey))
        {
            throw Denied();
        }

        // At most 4096 Base64 characters, which is up to 3072 payload bytes. The signature limit
        // of 256 characters is narrowed further to 72 bytes by the DER check.
        byte[] payload = DecodeBase64(Text(envelope, "Payload"), 4096);
        byte[] signature = DecodeBase64(Text(envelope, "Signature"), 256);
        RequireDerSignature(signature);
        byte[] publicDer = DecodeBase64(publicKey, 1024);
        using ECDsa key = ECDsa.Create();
        // Any bytes left after the SubjectPublicKeyInfo reject the key instead of being ignored.
        key.ImportSubjectPublicKeyInfo(publicDer, out int read);
        if (read != publicDer.Length)
        {
            throw Denied();
        }

        RequireP256(key);
        // The signature is checked over the payload bytes exactly as received, before the claims
        // are parsed. JSON formatting and member order never need to be reproduced.
        if (!key.VerifyData(SigningInput(payload), signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw Denied();
        }

        using JsonDocument claimsDocument = ParseExactObject(payload, ClaimMembers);
        JsonElement value = claimsDocument.RootElement;
        var claims = new ClosedTestAdmissionClaims(
            Integer(value, "Schema"), Text(value, "ContractId"), Text(value, "Purpose"),
            Text(value, "Issuer"), Text(value, "Audience"), Text(value, "ServerId"),
            Text(value, "Instance"), Integer(value, "Port"), Text(value, "Protocol"),
            Integer(value, "AdmissionVersion"), Text(value, "EndpointHost"),
            Text(value, "Transport"), Text(value, "TransportAuthentication"),
            Text(value, "TlsServerName"), Text(value, "TrustAnchorSha256"),
            Long(value, "TrustConfigurationEpoch"), Text(value, "ClientBuildSha256"),
            Text(value, "Subject"), Text(value, "Name"), Text(value, "Mode"),
            Long(value, "SessionVersion"), Long(value, "IssuedAt"),
            Long(value, "ExpiresAt"), Text(value, "Nonce"));
        ValidateClaims(claims, scope, now);
        return claims;
    }

    /// <summary>
    /// Rejects a ticket whose SessionVersion differs from the expected one in either direction. An
    /// expected value of zero or less always rejects.
    /// </summary>
    public static void VerifySessionVersion(
        ClosedTestAdmissionClaims claims,
        long expectedSessionVersion)
    {
        if (claims == null || expectedSessionVersion <= 0 ||
            claims.SessionVersion != expectedSessionVersion)
        {
            throw Denied();
        }
    }

    public static string OwnerIdentity(ClosedTestAdmissionClaims claims)
    {
        if (claims == null || claims.Mode != "Server" || !ValidSubject(claims.Subject))
        {
            throw Denied();
        }

        // The result depends only on Subject, so renaming or a new session version keeps the same
        // 64-character uppercase hex identity. The prefix keeps these hashes apart from other
        // SHA-256 uses of the same subject.
        return Convert.ToHexString(SHA256.HashData(
            StrictUtf8.GetBytes("garvira-account-owner-v1|Server|" + claims.Subject)));
    }

    private static void ValidateScope(ClosedTestAdmissionScope scope)
    {
        // Instance must be 32 lowercase hex characters, while both SHA-256 values must be 64
        // uppercase characters. The port is fixed at 18777 and the host must equal TlsServerName.
        if (scope == null ||
            !Hex(scope.Instance, 32, false) || scope.Port != 18777 ||
            scope.Protocol != Protocol || !ValidHost(scope.EndpointHost) ||
            !Hex(scope.TrustAnchorSha256, 64, true) ||
            scope.TrustConfigurationEpoch <= 0 ||
            !Hex(scope.ClientBuildSha256, 64, true))
        {
            throw Denied();
        }
    }

    private static void ValidateClaims(
        ClosedTestAdmissionClaims claims,
        ClosedTestAdmissionScope scope,
        DateTimeOffset now)
    {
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
            claims.Mode != "Server" || !ValidSubject(claims.Subject) ||
            string.IsNullOrWhiteSpace(claims.Name) || claims.Name.Length > 191 ||
            HasControl(claims.Name) || claims.SessionVersion <= 0 ||
            claims.IssuedAt < t - 90 || claims.IssuedAt > t + 5 ||
            claims.ExpiresAt <= t || claims.ExpiresAt <= claims.IssuedAt ||
            claims.ExpiresAt > claims.IssuedAt + 90 ||
            !Hex(claims.Nonce, 48, true))
        {
            throw Denied();
        }

        // The strict encoder throws on an unpaired surrogate, so a Name that cannot round-trip as
        // UTF-8 is rejected.
        StrictUtf8.GetByteCount(claims.Name);
    }

    private static JsonDocument ParseExactObject(ReadOnlySpan<byte> utf8, string[] members)
    {
        if (utf8.IsEmpty)
        {
            throw Denied();
        }

        // The strict decoder throws on malformed UTF-8 before any JSON parsing.
        StrictUtf8.GetCharCount(utf8);
        ValidateEscapedStrings(utf8);
        // A span cannot be kept by the returned document, so the bytes are copied into an array it
        // can own.
        JsonDocument document = JsonDocument.Parse(utf8.ToArray(),
            new JsonDocumentOptions { MaxDepth = 8 });
        try
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw Denied();
            }

            // JsonDocument keeps duplicate members, so duplicates are caught here. Together with
            // the count check, the object must hold each listed member exactly once and none of
            // them null.
            var allowed = new HashSet<string>(members, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (!allowed.Contains(property.Name) || !seen.Add(property.Name) ||
                    property.Value.ValueKind == JsonValueKind.Null)
                {
                    throw Denied();
                }
            }

            if (seen.Count != allowed.Count)
            {
                throw Denied();
            }

            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    private static void ValidateEscapedStrings(ReadOnlySpan<byte> utf8)
    {
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { MaxDepth = 8 });
        while (reader.Read())
        {
            if (reader.TokenType is not JsonTokenType.PropertyName and not JsonTokenType.String)
            {
                continue;
            }

            ReadOnlySpan<byte> raw = reader.ValueSpan;
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] != '\\')
                {
                    continue;
                }

                if (++i >= raw.Length)
                {
                    throw Denied();
                }

                if (raw[i] != 'u')
                {
                    continue;
                }

                char unit = EscapedCodeUnit(raw, i + 1);
                i += 4;
                if (char.IsLowSurrogate(unit))
                {
                    throw Denied();
                }
                if (char.IsHighSurrogate(unit))
                {
                    // After the first escape, i sits on its last hex digit. The low half must
                    // follow at i+1..i+6 as a backslash, a 'u' and four digits, so i+6 has to be
                    // inside the span.
                    if (i + 6 >= raw.Length || raw[i + 1] != '\\' || raw[i + 2] != 'u' ||
                        !char.IsLowSurrogate(EscapedCodeUnit(raw, i + 3)))
                    {
                        throw Denied();
                    }

                    i += 6;
                }
            }
        }
    }

    private static char EscapedCodeUnit(ReadOnlySpan<byte> raw, int offset)
    {
        if (offset + 4 > raw.Length)
        {
            throw Denied();
        }

        int value = 0;
        for (int i = offset; i < offset + 4; i++)
        {
            byte digit = raw[i];
            int part = digit is >= (byte)'0' and <= (byte)'9' ? digit - '0' :
                digit is >= (byte)'a' and <= (byte)'f' ? digit - 'a' + 10 :
                digit is >= (byte)'A' and <= (byte)'F' ? digit - 'A' + 10 : -1;
            if (part < 0)
            {
                throw Denied();
            }

            value = (value * 16) + part;
        }

        return (char)value;
    }

    private static string Text(JsonElement value, string name)
    {
        JsonElement property = value.GetProperty(name);
        if (property.ValueKind != JsonValueKind.String)
        {
            throw Denied();
        }

        return property.GetString() ?? throw Denied();
    }

    private static int Integer(JsonElement value, string name)
    {
        if (!value.GetProperty(name).TryGetInt32(out int number))
        {
            throw Denied();
        }

        return number;
    }

    private static long Long(JsonElement value, string name)
    {
        if (!value.GetProperty(name).TryGetInt64(out long number))
        {
            throw Denied();
        }

        return number;
    }

    private static byte[] DecodeBase64(string text, int maximumCharacters)
    {
        if (string.IsNullOrEmpty(text) || text.Length > maximumCharacters)
        {
            throw Denied();
        }

        byte[] bytes = Convert.FromBase64String(text);
        // Re-encoding must reproduce the input exactly. This rejects whitespace, missing padding
        // and non-zero trailing bits, so each byte string has one accepted text form.
        if (bytes.Length == 0 || !string.Equals(
                Convert.ToBase64String(bytes), text, StringComparison.Ordinal))
        {
            throw Denied();
        }

        return bytes;
    }

    /// <summary>
    /// The signature covers the ASCII prefix plus the payload. A signature made by the same key
    /// over the bare payload, or under another prefix, does not verify.
    /// </summary>
    private static byte[] SigningInput(ReadOnlySpan<byte> payload)
    {
        byte[] input = new byte[PrefixBytes.Length + payload.Length];
        PrefixBytes.CopyTo(input, 0);
        payload.CopyTo(input.AsSpan(PrefixBytes.Length));
        return input;
    }

    private static void RequireP256(ECDsa key)
    {
        if (key.KeySize != 256 ||
            key.ExportParameters(false).Curve.Oid.Value != P256Oid)
        {
            throw Denied();
        }
    }

    private static void RequireDerSignature(byte[] signature)
    {
        // DER ECDSA signatures over P-256 range from 8 bytes (30 06 02 01 xx 02 01 xx) to 72 bytes
        // (30 46, then two 02 21 headers each with a 33-byte integer).
        if (signature.Length is < 8 or > 72)
        {
            throw Denied();
        }

        try
        {
            AsnReader outer = new(signature, AsnEncodingRules.DER);
            AsnReader sequence = outer.ReadSequence();
            RequirePositiveScalar(sequence.ReadIntegerBytes().Span);
            RequirePositiveScalar(sequence.ReadIntegerBytes().Span);
            sequence.ThrowIfNotEmpty();
            outer.ThrowIfNotEmpty();
        }
        catch (AsnContentException)
        {
            throw Denied();
        }
    }

    private static void RequirePositiveScalar(ReadOnlySpan<byte> scalar)
    {
        // A 33-byte scalar is allowed only as a zero pad in front of a byte with its top bit set.
        // A clear top bit keeps the INTEGER positive, and an all-zero value rejects below.
        if (scalar.Length is < 1 or > 33 || (scalar[0] & 0x80) != 0 ||
            (scalar.Length == 33 && scalar[0] != 0))
        {
            throw Denied();
        }

        foreach (byte value in scalar)
        {
            if (value != 0)
            {
                return;
            }
        }

        throw Denied();
    }

    private static bool ValidSubject(string subject)
    {
        if (subject == null || subject.Length > 256 ||
            !subject.StartsWith(SubjectPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        ReadOnlySpan<char> number = subject.AsSpan(SubjectPrefix.Length);
        if (number.IsEmpty || number[0] == '0')
        {
            return false;
        }

        ulong value = 0;
        foreach (char character in number)
        {
            if (character is < '0' or > '9' || number.Length > 10)
            {
                return false;
            }

            value = (value * 10) + (uint)(character - '0');
        }

        return value > 0 && value <= uint.MaxValue;
    }

    private static bool ValidKeyId(string keyId) =>
        keyId != null && keyId.Length is >= 1 and <= 64 &&
        Array.TrueForAll(keyId.ToCharArray(), c =>
            (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') ||
            (c is >= '0' and <= '9') || c == '-');

    private static bool ValidHost(string host) => host == TlsServerName;

    private static bool Hex(string text, int length, bool uppercase)
    {
        if (text == null || text.Length != length)
        {
            return false;
        }

        foreach (char c in text)
        {
            if (!((c is >= '0' and <= '9') ||
                (uppercase ? c is >= 'A' and <= 'F' : c is >= 'a' and <= 'f')))
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasControl(string text)
    {
        foreach (char c in text)
        {
            if (char.IsControl(c))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every rejection uses one message, so a caller's error text does not reveal which check
    /// failed.
    /// </summary>
    private static InvalidOperationException Denied() =>
        new("Closed test game admission rejected.");
}

public sealed class ClosedTestAdmissionReplayGuard
{
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _used = new(StringComparer.Ordinal);
    private readonly string _instance;
    private readonly int _capacity;
    private long _latestObservedTime = long.MinValue;

    public ClosedTestAdmissionReplayGuard(string instance, int capacity = 4096)
    {
        // Same form as the scope Instance: 32 lowercase hex characters.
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
            // The clock used here never moves backwards. A nonce is purged only once its ExpiresAt
            // is at or below this clock, so a ticket whose nonce was dropped already fails the
            // ExpiresAt check and cannot be replayed, even if the caller's clock later steps back.
            long current = Math.Max(now.ToUnixTimeSeconds(), _latestObservedTime);
            _latestObservedTime = current;
            var expired = new List<string>();
            foreach (KeyValuePair<string, long> entry in _used)
            {
                if (entry.Value <= current)
                {
                    expired.Add(entry.Key);
                }
            }

            foreach (string nonce in expired)
            {
                _used.Remove(nonce);
            }

            // Only time, instance and nonce shape are re-checked here. Signature and scope binding
            // are not, so the claims should be ones returned by Verify.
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

            // Returns false for a nonce already present, which makes each ticket single-use.
            return _used.TryAdd(claims.Nonce, claims.ExpiresAt);
        }
    }
}
