/*
 * Tests the installed-client checks against a TestRelease that installs files and signs their
 * lists with its own key. The same release installs the game, signs envelopes and supplies the
 * trusted key. This lets each test damage an install and see what CheckLocalCore,
 * RecordChangedCore, VerifyInstalledCore and ClientPackageVerifier report.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Download;

/// <summary>
/// The installed checks keep their verified-files cache in the test's folder, not the user's; the
/// cache path is process-wide, so the peer seeder's tests, which set it too, do not run alongside.
/// </summary>
[Collection(nameof(VerifiedFileCache))]
public sealed class ClientVerificationTests : IDisposable
{
    /// <summary>
    /// A new release, with its own key and folder, for every test instance.
    /// </summary>
    private readonly TestRelease release = new();

    /// <summary>
    /// The cache goes inside the release folder, so disposing the release deletes it too.
    /// </summary>
    public ClientVerificationTests() => VerifiedFileCache.Path = Path.Combine(release.Root, "verified-game-files.json");

    public void Dispose()
    {
        // The process-wide path is cleared before the folder holding the cache is removed.
        VerifiedFileCache.Path = null;
        release.Dispose();
    }

    [Fact]
    public void CheckLocalFindsAnIntactInstallNamesChangedAndMissingFilesAndTrustsNoOtherKey()
    {
        string game = Path.Combine(release.Root, "game");
        // Three files; the tests below change one, delete one and add a third.
        release.Install(game, new()
        {
            ["GARVIRA.exe"] = RandomNumberGenerator.GetBytes(2_000), ["a.pck"] = RandomNumberGenerator.GetBytes(3_000),
            ["b.pck"] = RandomNumberGenerator.GetBytes(1_000),
        });

        var intact = ClientVerificationService.CheckLocalCore(game, null, default, release.PublicKey);
        // Same size, new content: only the hash can show the change.
        File.WriteAllBytes(Path.Combine(game, "a.pck"), RandomNumberGenerator.GetBytes(3_000));
        File.Delete(Path.Combine(game, "b.pck"));
        File.WriteAllText(Path.Combine(game, "extra.txt"), "x");
        var damaged = ClientVerificationService.CheckLocalCore(game, null, default, release.PublicKey);
        // A second release with its own key, used only for its public key.
        using var other = new TestRelease();
        var untrusted = ClientVerificationService.CheckLocalCore(game, null, default, other.PublicKey);

        Assert.True(intact.Intact);
        Assert.Equal(3, intact.FileCount);
        Assert.False(damaged.Intact);
        // The list was readable, so the damage was found file by file.
        Assert.True(damaged.ListReadable);
        Assert.Equal(["a.pck"], damaged.Changed);
        Assert.Equal(["b.pck"], damaged.Missing);
        Assert.Equal(["extra.txt"], damaged.Extra);
        Assert.False(untrusted.Intact);
        // Under a foreign key the file list itself is refused, so no files are compared.
        Assert.False(untrusted.ListReadable);
    }

    [Fact]
    public void AFileTheCheckFindsChangedIsRecordedForTheRepairsDelta()
    {
        string game = Path.Combine(release.Root, "game"), workspace = Path.Combine(release.Root, "workspace");
        byte[] pack = RandomNumberGenerator.GetBytes(3_000);
        var artifact = release.Install(game, new() { ["GARVIRA.exe"] = RandomNumberGenerator.GetBytes(2_000), ["a.pck"] = pack });
        // Replaces a.pck after the install was signed.
        File.WriteAllBytes(Path.Combine(game, "a.pck"), RandomNumberGenerator.GetBytes(3_000));

        var report = ClientVerificationService.CheckLocalCore(game, null, default, release.PublicKey);
        // Records the files the check found changed into the workspace for the repair.
        ClientVerificationService.RecordChangedCore(workspace, release.Sign(artifact), game, report.Changed, release.PublicKey);

        // The recorded entry is the hash of the released a.pck, not of the replaced bytes, so the
        // repair fetches the released content.
        Assert.Equal([TestRelease.Sha(pack)], GameReleaseDelta.ReadMissing(SiteClientDownloadClient.DeltaDirectory(workspace, artifact)));
    }

    [Fact]
    public void VerifyClientAcceptsTheSignedInstallAndRefusesAChangedFile()
    {
        string game = Path.Combine(release.Root, "game");
        var artifact = release.Install(game, new() { ["GARVIRA.exe"] = RandomNumberGenerator.GetBytes(4_000) });
        var envelope = release.Sign(artifact);

        // The returned count equals the only file's 4,000 bytes.
        Assert.Equal(4_000, ClientVerificationService.VerifyInstalledCore(envelope, game, null, default, release.PublicKey));
        // Same length, different content, so the refusal comes from the content check.
        File.WriteAllBytes(Path.Combine(game, "GARVIRA.exe"), RandomNumberGenerator.GetBytes(4_000));
        Assert.Throws<InvalidDataException>(() =>
            ClientVerificationService.VerifyInstalledCore(envelope, game, null, default, release.PublicKey));
    }

    [Fact]
    public async Task PackageCheckNamesTheInstalledFileThatDiffersFromTheArchive()
    {
        // Creates client/data and takes client as the install root.
        string client = Directory.CreateDirectory(Path.Combine(release.Root, "client", "data")).Parent!.FullName;
        string package = Path.Combine(release.Root, "package.zip");
        // Each archive entry is also written to disk with the same text, so the first check
        // passes.
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (var (name, text) in new[] { ("GARVIRA.exe", "exe"), ("data/world.pck", "world") })
            {
                using (var entry = new StreamWriter(archive.CreateEntry(name).Open())) entry.Write(text);
                File.WriteAllText(Path.Combine(client, name), text);
            }
        var artifact = TestRelease.Game("00", File.ReadAllBytes(package));
        await ClientPackageVerifier.VerifyDetailedAsync(package, client, null, default, artifact);

        // Same length, different case; the error must still name this file.
        File.WriteAllText(Path.Combine(client, "data", "world.pck"), "WORLD");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            ClientPackageVerifier.VerifyDetailedAsync(package, client, null, default, artifact));
        // The file is named by its archive path, with a forward slash.
        Assert.Contains("data/world.pck", error.Message);
    }
}
