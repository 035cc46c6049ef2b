using System.Security.Cryptography;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Download;

public sealed class ClientVerificationTests
{
    [Fact]
    public void CheckLocalFindsAnIntactInstallAndNamesChangedAndMissingFiles()
    {
        using var release = new TestRelease();
        VerifiedFileCache.Path ??= Path.Combine(Path.GetTempPath(), "garvira-tests-verified-files.json");
        string game = Path.Combine(release.Root, "game");
        release.Install(game, new()
        {
            ["GARVIRA.exe"] = RandomNumberGenerator.GetBytes(2_000), ["a.pck"] = RandomNumberGenerator.GetBytes(3_000),
            ["b.pck"] = RandomNumberGenerator.GetBytes(1_000),
        });

        var intact = ClientVerificationService.CheckLocalCore(game, null, default, release.PublicKey);
        File.WriteAllBytes(Path.Combine(game, "a.pck"), RandomNumberGenerator.GetBytes(3_000));
        File.Delete(Path.Combine(game, "b.pck"));
        File.WriteAllText(Path.Combine(game, "extra.txt"), "x");
        var damaged = ClientVerificationService.CheckLocalCore(game, null, default, release.PublicKey);

        Assert.True(intact.Intact);
        Assert.Equal(3, intact.FileCount);
        Assert.False(damaged.Intact);
        Assert.True(damaged.ListReadable);
        Assert.Equal(["a.pck"], damaged.Changed);
        Assert.Equal(["b.pck"], damaged.Missing);
        Assert.Equal(["extra.txt"], damaged.Extra);
    }

    [Fact]
    public void CheckLocalDoesNotTrustAListSignedByAnotherKey()
    {
        using var release = new TestRelease();
        using var other = new TestRelease();
        string game = Path.Combine(release.Root, "game");
        release.Install(game, new() { ["GARVIRA.exe"] = RandomNumberGenerator.GetBytes(100) });

        var report = ClientVerificationService.CheckLocalCore(game, null, default, other.PublicKey);

        Assert.False(report.Intact);
        Assert.False(report.ListReadable);
    }
}
