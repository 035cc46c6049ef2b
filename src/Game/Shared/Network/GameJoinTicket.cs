/*
 * Issues and verifies short-lived signed join tickets for a game instance. Issue fills claims with
 * a 90-second lifetime and a random nonce, checks them, signs the JSON bytes with ECDSA over
 * SHA-256 and wraps payload and signature as base64 in a JSON envelope. Verify reverses this,
 * checking sizes, the key and the signature before reading claims, then applies the same
 * ValidateClaims rules against the expected instance, port and protocol. OwnerIdentity derives a
 * stable id from a verified ticket, and GameJoinReplayGuard rejects a nonce seen again before its
 * expiry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvira.Game.Shared.Network;

public sealed record GameJoinClaims(int Schema, string Instance, int Port, string Protocol,
    string Subject, string Name, string Mode, long IssuedAt, long ExpiresAt, string Nonce);

public sealed record GameJoinEnvelope(string Payload, string Signature);

public static class GameJoinTicket
{
    /// <summary>
    /// Caps both how far ExpiresAt may lie past IssuedAt and how old IssuedAt may be.
    /// </summary>
    public const int MaximumLifetimeSeconds = 90;

    public static string Issue(ECDsa key, string instance, int port, string protocol,
        string subject, string name, string mode, DateTimeOffset now)
    {
        // 24 random bytes give 48 hex characters, exactly the nonce length ValidateClaims
        // requires.
        var claims = new GameJoinClaims(1, instance, port, protocol, subject, name, mode,
            now.ToUnixTimeSeconds(), now.AddSeconds(MaximumLifetimeSeconds).ToUnixTimeSeconds(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));
        // Issuing applies the verifier's rules to itself, so an empty instance or a port outside
        // 1–65535 throws before anything is signed; preview is allowed only for the LocalPreview
        // mode.
        ValidateClaims(claims, instance, port, protocol, mode == "LocalPreview", now);
        var payload = JsonSerializer.SerializeToUtf8Bytes(claims);
        var signature = key.SignData(payload, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new GameJoinEnvelope(
            Convert.ToBase64String(payload), Convert.ToBase64String(signature)));
    }

    public static GameJoinClaims Verify(string ticket, string publicKey,
        string instance, int port, string protocol, bool allowPreview, DateTimeOffset now)
    {
        // Lengths are bounded before any JSON or base64 parsing.
        if (string.IsNullOrEmpty(ticket) || ticket.Length > 8192 || publicKey.Length > 1024)
            throw new InvalidOperationException("Invalid game credential.");
        var envelope = JsonSerializer.Deserialize<GameJoinEnvelope>(ticket)
            ?? throw new InvalidOperationException("Missing game credential.");
        if (envelope.Payload == null || envelope.Signature == null ||
            envelope.Payload.Length > 4096 || envelope.Signature.Length > 256)
            throw new InvalidOperationException("Invalid game credential envelope.");
        var payload = Convert.FromBase64String(envelope.Payload);
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out var bytesRead);
        // The imported key must be 256 bits and the DER signature must match the exact payload
        // bytes; only then are claims deserialized from them.
        if (bytesRead == 0 || key.KeySize != 256 || !key.VerifyData(payload, Convert.FromBase64String(envelope.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidOperationException("Game credential signature rejected.");
        var claims = JsonSerializer.Deserialize<GameJoinClaims>(payload)
            ?? throw new InvalidOperationException("Missing game credential claims.");
        ValidateClaims(claims, instance, port, protocol, allowPreview, now);
        return claims;
    }

    private static void ValidateClaims(GameJoinClaims claims, string instance, int port,
        string protocol, bool allowPreview, DateTimeOffset now)
    {
        var current = now.ToUnixTimeSeconds();
        // Times allow 5 seconds of clock skew; e.g. now 1050 accepts IssuedAt 1000, ExpiresAt
        // 1090, but at now 1090 the ticket fails because ExpiresAt must exceed current.
        if (claims.Schema != 1 || string.IsNullOrEmpty(instance) || claims.Instance != instance ||
            port is < 1 or > 65535 || claims.Port != port || string.IsNullOrEmpty(protocol) ||
            claims.Protocol != protocol || string.IsNullOrWhiteSpace(claims.Subject) ||
            claims.Subject.Length > 256 || string.IsNullOrWhiteSpace(claims.Name) ||
            claims.Name.Length > 191 || HasControl(claims.Subject) || HasControl(claims.Name) ||
            claims.Mode != "Server" && (!allowPreview || claims.Mode != "LocalPreview") ||
            claims.IssuedAt > current + 5 || claims.IssuedAt < current - MaximumLifetimeSeconds ||
            claims.ExpiresAt <= current || claims.ExpiresAt <= claims.IssuedAt ||
            claims.ExpiresAt > claims.IssuedAt + MaximumLifetimeSeconds || claims.Nonce == null ||
            claims.Nonce.Length != 48 || !IsHex(claims.Nonce))
            throw new InvalidOperationException("Game credential scope or lifetime rejected.");
    }

    /// <summary>
    /// Mode is part of the hashed text, so one subject yields different uppercase-hex identities
    /// under Server and LocalPreview.
    /// </summary>
    public static string OwnerIdentity(GameJoinClaims claims)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"garvira-account-owner-v1|{claims.Mode}|{claims.Subject}")));

    private static bool IsHex(string text)
    {
        foreach (char value in text)
            if (!Uri.IsHexDigit(value)) return false;
        return true;
    }

    private static bool HasControl(string text)
    {
        foreach (char value in text)
            if (char.IsControl(value)) return true;
        return false;
    }
}

public sealed class GameJoinReplayGuard
{
    private readonly Dictionary<string, long> _used = new(StringComparer.Ordinal);
    public bool TryConsume(GameJoinClaims claims, DateTimeOffset now)
    {
        var current = now.ToUnixTimeSeconds();
        // Expired keys are copied to a list first, since removing while enumerating the dictionary
        // would throw.
        foreach (var stale in new List<string>(_used.Where(value => value.Value <= current).Select(value => value.Key)))
            _used.Remove(stale);
        // Fails for an expired ticket, when 4096 live nonces are held, or when the nonce is
        // already present; only success records it until its expiry.
        return claims.ExpiresAt > current && _used.Count < 4096 && _used.TryAdd(claims.Nonce, claims.ExpiresAt);
    }
}
