using System.Security.Principal;

namespace Garvira.Desktop.Shared;

/// <summary>
/// Local-test signing as LocalTestSigningAnchor pins it: only on the pinned machine, for the
/// pinned Windows user, into test storage under G:\GarviraTest, and only for local-test packages.
/// </summary>
internal static class LocalTestUpdateTrust
{
    private const string TestScope = @"G:\GarviraTest";

    public static string PublicAnchorSha256 => LocalTestSigningAnchor.KeyId;

    public static void AssertScope(string workspace)
    {
        if (!OperatingSystem.IsWindows() || !Environment.MachineName.Equals(LocalTestSigningAnchor.MachineName, StringComparison.OrdinalIgnoreCase)
            || WindowsIdentity.GetCurrent().User?.Value != LocalTestSigningAnchor.UserSid)
            throw new UnauthorizedAccessException("Local test signing is pinned to another machine and user.");
        if (LocalTestGameStorage.Read(workspace)?.Target is not { } target
            || !target.StartsWith(TestScope + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Local test signing needs test storage under " + TestScope + ".");
    }

    public static UpdateArtifact Verify(SignedArtifact signed, string workspace)
    {
        AssertScope(workspace);
        var artifact = SignedUpdate.Verify(signed, LocalTestSigningAnchor.PublicKey);
        if (!artifact.LocalTestsOnly) throw new InvalidDataException("Local test signing covers only local-test packages.");
        return artifact;
    }
}
