using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Launcher.Services.Sharing;

public static partial class PeerPass
{
    /// <summary>
    /// A Pass is "&lt;payload&gt;.&lt;signature&gt;", both base64url: the payload is the JSON
    /// {"release":"&lt;sha256&gt;","expires":&lt;unix seconds&gt;} the site had signed, the signature
    /// ECDSA P-256 over SHA-256 of the payload bytes as r‖s (the JWS form). A Pass that is
    /// malformed, signed by another key, for another release or expired is not valid; it never
    /// throws, since it comes straight from a peer's request.
    /// </summary>
    internal static bool Valid(string? pass, string release, DateTimeOffset now, ECDsa key)
    {
        string[] parts = pass?.Split('.') ?? [];
        if (parts.Length != 2) return false;
        try
        {
            byte[] payload = FromBase64Url(parts[0]);
            if (!key.VerifyData(payload, FromBase64Url(parts[1]), HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return false;
            using JsonDocument document = JsonDocument.Parse(payload);
            JsonElement root = document.RootElement;
            return string.Equals(root.GetProperty("release").GetString(), release, StringComparison.OrdinalIgnoreCase)
                && root.GetProperty("expires").GetInt64() > now.ToUnixTimeSeconds();
        }
        catch (Exception exc) when (exc is FormatException or JsonException or KeyNotFoundException
            or InvalidOperationException or CryptographicException) { return false; }
    }
}
