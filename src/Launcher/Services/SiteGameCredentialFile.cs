using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Launcher.Services;

/// <summary>
/// Hands a site-issued game grant to the game as a DPAPI-protected file (current user) in the
/// handoff folder. The ticket is verified again for the registered scope, subject and time
/// before it is written, so an expired or foreign grant never reaches the disk.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SiteGameCredentialFile
{
    public static string Write(string handoffRoot, SiteIssuedGameGrant grant, SiteIssuedGameTicket verifier,
        SiteRegisteredGameScope registeredScope, string subject, DateTimeOffset now)
    {
        string ticket = grant.Ticket;
        using (SiteIssuedGameGrant current = verifier.Verify(ticket, registeredScope, subject, now))
            if (current.Claims != grant.Claims)
                throw new InvalidDataException("Site-issued game ticket refused.");
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = 1,
            SiteIssuedGameTicket.Protocol,
            verifier.IssuerPublicKeySha256,
            Ticket = ticket
        });
        try
        {
            byte[] protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(handoffRoot);
            string path = Path.Combine(Path.GetFullPath(handoffRoot), Guid.NewGuid().ToString("N") + ".credential");
            // CreateNew never reuses or overwrites an existing handoff.
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            file.Write(protectedData);
            return path;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }
}
