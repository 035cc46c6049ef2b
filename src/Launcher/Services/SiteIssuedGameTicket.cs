/*
 * Checks a signed game-join ticket against a site public key fixed at construction and against a
 * separately registered server scope. The constructor takes canonical Base64 of a whole
 * SubjectPublicKeyInfo on one accepted curve and records the key's lowercase hex SHA-256. Verify
 * first checks its inputs, then uses Exact to require exact top-level names in the envelope and in
 * the payload. It passes signature and claim checks to GameJoinTicket.Verify, then requires server
 * mode and the chosen subject.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvira.Game.Shared.Network;

namespace Garvira.Launcher.Services;

/// <summary>Verifies ES256 game tickets issued for this service subject.</summary>
public sealed class SiteIssuedGameTicket
{
    public const string Protocol = "garvira-online-characters-6-account-join";
    public const string Origin = "https://garvira.example";
    private readonly string _installedSitePublicKey;
    public string IssuerPublicKeySha256 { get; }
    public SiteIssuedGameTicket(string independentlyInstalledSitePublicKey)
    {
        var key = CanonicalBase64(independentlyInstalledSitePublicKey, 1024);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key, out var read);
        // Comparing bytes read with the key length refuses keys with trailing data, and the curve
        // OID must equal the single accepted value.
        if (read != key.Length || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7") throw Denied();
        _installedSitePublicKey = independentlyInstalledSitePublicKey;
        IssuerPublicKeySha256 = Convert.ToHexString(SHA256.HashData(key)).ToLowerInvariant();
    }
    public SiteIssuedGameGrant Verify(string originalTicket, SiteRegisteredGameScope independentlyRegisteredScope,
        string freshlySelectedSiteSubject, DateTimeOffset now)
    {
        // The instance must be 32 lowercase hex digits that form a non-empty GUID, so an uppercase
        // GUID parses but is still refused.
        if (!ValidSubject(freshlySelectedSiteSubject) || independentlyRegisteredScope is null ||
            independentlyRegisteredScope.Protocol != Protocol || independentlyRegisteredScope.Port is < 1 or > 65535 ||
            independentlyRegisteredScope.Instance is not { Length: 32 } instance || !Guid.TryParseExact(instance, "N", out var parsed) ||
            parsed == Guid.Empty || instance.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')) ||
            originalTicket is null || Utf8.GetByteCount(originalTicket) is < 1 or > 8192) throw Denied();
        using var envelope = Exact(Utf8.GetBytes(originalTicket), "Payload", "Signature");
        var root = envelope.RootElement;
        var payload = CanonicalBase64(root.GetProperty("Payload").GetString(), 4_096);
        var signature = CanonicalBase64(root.GetProperty("Signature").GetString(), 256);
        // 256 Base64 characters can decode to 192 bytes, so the decoded signature length is
        // bounded separately.
        if (signature.Length is < 8 or > 72) throw Denied();
        using var exactPayload = Exact(payload, "Schema", "Instance", "Port", "Protocol", "Subject", "Name", "Mode", "IssuedAt", "ExpiresAt", "Nonce");
        var verified = GameJoinTicket.Verify(originalTicket, _installedSitePublicKey, instance, independentlyRegisteredScope.Port,
            Protocol, false, now);
        if (verified.Mode != "Server" || verified.Subject != freshlySelectedSiteSubject || !ValidSubject(verified.Subject)) throw Denied();
        return new(originalTicket, verified);
    }
    private static JsonDocument Exact(byte[] bytes, params string[] expected)
    {
        _ = Utf8.GetString(bytes);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 8 });
        while (reader.Read()) if (reader.TokenType == JsonTokenType.PropertyName)
        {
            // Names below the root object, or names written with escapes, are refused, so
            // alternate spellings of a name cannot pass.
            if (reader.CurrentDepth != 1 || reader.ValueIsEscaped) throw Denied();
            var name = reader.GetString() ?? "";
            if (!expected.Contains(name, StringComparer.Ordinal) || !names.Add(name)) throw Denied();
        }
        // Names are unique and each is expected, so equal counts mean every expected name is
        // present.
        if (names.Count != expected.Length) throw Denied();
        return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
    }
    private static byte[] CanonicalBase64(string? value, int maximum)
    {
        if (value is null || value.Length is < 1 || value.Length > maximum) throw Denied();
        var bytes = Convert.FromBase64String(value);
        // Re-encoding must reproduce the input, so text FromBase64String still accepts but that is
        // not canonical, such as text with embedded whitespace, is refused.
        if (Convert.ToBase64String(bytes) != value) throw Denied();
        return bytes;
    }
    /// <summary>
    /// The id after the bar must be unsigned decimal above zero, and re-formatting rejects leading
    /// zeros: a suffix of 007 parses to 7, re-forms as 7 and fails.
    /// </summary>
    internal static bool ValidSubject(string? value) =>
        value is not null && value.StartsWith($"{Origin}/|", StringComparison.Ordinal) &&
        uint.TryParse(value[(Origin.Length + 2)..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) &&
        id > 0 && value == $"{Origin}/|{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private static InvalidDataException Denied() => new("Site-issued game ticket refused.");
}
