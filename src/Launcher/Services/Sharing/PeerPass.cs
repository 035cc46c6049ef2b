using System.Security.Cryptography;

namespace Garvira.Launcher.Services.Sharing;

/// <summary>Peer Pass verification against a pinned ECDSA P-256 public key.</summary>
public static partial class PeerPass
{
    /// <summary>The public half of the Vault signing key, shipped in the launcher binary.</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEf3ubtBc2ZrDl8SRf8N+s4VwdW3E+KTwzA2bD6DX37YiVgh5h6lvxAgDIURfsqYFv/LYMsab9m5zn/hHSGdi/nw==";
    /// <summary>
    /// Imported once on first use and shared by every call; Lazy's default mode makes the first
    /// import thread-safe.
    /// </summary>
    private static readonly Lazy<ECDsa> Key = new Lazy<ECDsa>(() => { ECDsa key = ECDsa.Create(); key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _); return key; });

    /// <summary>True when the Pass is valid for this release at the given time.</summary>
    public static bool Valid(string? pass, string release, DateTimeOffset now) => Valid(pass, release, now, Key.Value);

    private static byte[] FromBase64Url(string text)
    {
        string standard = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url omits: a 22-character input gets (4 - 2) % 4 = 2 '='
        // signs, a 24-character one gets none.
        return Convert.FromBase64String(standard + new string('=', (4 - standard.Length % 4) % 4));
    }
}
