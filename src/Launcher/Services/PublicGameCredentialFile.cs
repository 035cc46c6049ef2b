using System.Runtime.Versioning;
using System.Security.Cryptography;
using Garvira.Game.Shared.Network.PublicGameV2;

namespace Garvira.Launcher.Services;

/// <summary>
/// The public launch handoff: the encoded admission, DPAPI-protected for the current Windows user
/// with <see cref="PublicGameAdmissionHandoff.CreateDpapiEntropy"/>, at
/// <c>&lt;root&gt;/&lt;launchId&gt;.credential</c>. The game reads it once and deletes it.
/// </summary>
public static class PublicGameCredentialFile
{
    const int MaximumFileBytes = 64 * 1024;

    public static string DefaultRoot { get; } = Path.GetFullPath(
        Environment.ExpandEnvironmentVariables(PublicGameAdmissionHandoff.WindowsHandoffRoot));

    /// <summary>
    /// The secret must decode for this launch before it is protected, and the admission must
    /// still be current right before the file appears.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string Write(string root, byte[] secret, PublicGameClientTrustPolicy policy,
        string launchId, DateTimeOffset now, Action assertCurrent)
    {
        string path = PathFor(root, launchId);
        PublicGameAdmissionHandoff.DecodeAfterUnprotect(secret, policy, launchId, now);
        byte[] protectedBytes = ProtectedData.Protect(
            secret, PublicGameAdmissionHandoff.CreateDpapiEntropy(), DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(root);
        assertCurrent();
        // CreateNew never reuses or overwrites an existing handoff.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(protectedBytes);
        return path;
    }

    /// <summary>
    /// Reads and deletes the handoff, then decodes it. The file is gone whether or not it decodes,
    /// so a refused handoff cannot be tried again.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static PublicGameDecodedHandoff ReadAndConsume(string root, string credentialPath, string launchId,
        PublicGameClientTrustPolicy policy, DateTimeOffset now)
    {
        string path = PathFor(root, launchId);
        if (!Path.GetFullPath(credentialPath).Equals(path, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Public credential path refused.");
        byte[] protectedBytes;
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            if (file.Length > MaximumFileBytes) throw new InvalidDataException("Public credential too large.");
            protectedBytes = new byte[file.Length];
            file.ReadExactly(protectedBytes);
        }
        finally
        {
            File.Delete(path);
        }
        byte[] plaintext = ProtectedData.Unprotect(
            protectedBytes, PublicGameAdmissionHandoff.CreateDpapiEntropy(), DataProtectionScope.CurrentUser);
        try
        {
            return PublicGameAdmissionHandoff.DecodeAfterUnprotect(plaintext, policy, launchId, now);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    static string PathFor(string root, string launchId)
    {
        if (!PublicGameAdmissionTicket.Hex(launchId, 32))
            throw new InvalidDataException("Public credential path refused.");
        return Path.Combine(Path.GetFullPath(root), launchId + ".credential");
    }
}
