/*
 * Holds the configured public game server endpoint and issuer keys, and checks them before use. An
 * admission's ticket is left out of JSON and shown as redacted in its text form. Validate checks
 * the endpoint, then resolves and imports every key, so any bad setting ends in
 * InvalidDataException.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Garvira.Launcher.Services;

public sealed record PublicGameEndpoint(string Host, int Port, string Transport, string ServerCertificateSha256);
public sealed record PublicGameStatus(string State, bool Ready, string InstanceId, string Protocol,
    PublicGameEndpoint Endpoint, DateTimeOffset ValidUntilUtc, string ReasonCode);
public sealed record PublicGameAdmission(string RequestId, string InstanceId, string Protocol,
    PublicGameEndpoint Endpoint, DateTimeOffset ExpiresAtUtc, [property: System.Text.Json.Serialization.JsonIgnore] string Ticket)
{
    public override string ToString() => $"PublicGameAdmission {{ RequestId = {RequestId}, Ticket = [redacted] }}";
}

public sealed class PublicAdmissionTrust
{
    private readonly Dictionary<string, string> _keys;

    public PublicAdmissionTrust(string host, int port, string certificateSha256,
        IReadOnlyDictionary<string, string> issuerKeys)
    {
        Endpoint = new PublicGameEndpoint(host, port, "enet-dtls", certificateSha256);
        // Copied with ordinal, case-sensitive lookup, so later changes to the caller's dictionary
        // have no effect.
        _keys = new Dictionary<string, string>(issuerKeys, StringComparer.Ordinal);
    }

    public PublicGameEndpoint Endpoint { get; }

    /// <summary>
    /// Throws unless the id exists, is 1 to 64 letters, digits or hyphens, and maps to a key of 1
    /// to 1024 characters.
    /// </summary>
    public string ResolveKey(string keyId) => _keys.TryGetValue(keyId, out var key)
            && Regex.IsMatch(keyId, "^[A-Za-z0-9-]{1,64}$", RegexOptions.CultureInvariant) && key.Length is >= 1 and <= 1024
        ? key : throw new InvalidDataException("Неизвестный ключ игрового допуска.");

    public void Validate()
    {
        if (!PublicAdmissionClient.ValidHost(Endpoint.Host) || Endpoint.Port is < 1 or > 65535
            || !PublicAdmissionClient.UpperHex(Endpoint.ServerCertificateSha256, 64)
            || _keys.Count is < 1 or > 8) throw new InvalidDataException("Публичный игровой сервер ещё не настроен.");
        // Each key is imported and disposed at once only to prove it parses.
        foreach (var keyId in _keys.Keys) { using var key = PublicAdmissionClient.ImportKey(ResolveKey(keyId)); }
    }
}
