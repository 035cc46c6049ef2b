using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvira.Desktop.Shared;

namespace Garvira.Tests.Updater;

public sealed class UpdateTransactionTests : IDisposable
{
    private readonly string workspace = Directory.CreateTempSubdirectory("garvira-transaction-").FullName;
    private string Current => Path.Combine(workspace, "GARVIRA Game", "current");

    public void Dispose() => Directory.Delete(workspace, true);

    /// <summary>A release key made for the test, signing as SignedUpdate verifies (DER over the UTF-8 payload).</summary>
    internal static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    internal static string PublicKey => Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    internal static SignedArtifact Sign(UpdateArtifact artifact)
    {
        string payload = JsonSerializer.Serialize(artifact, DesktopProfileStore.JsonOptions);
        return new(payload, Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static byte[] FileList(Dictionary<string, byte[]> files) => JsonSerializer.SerializeToUtf8Bytes(
        new GameReleaseFiles([.. files.Select(file => new GameReleaseFile(file.Key, Sha(file.Value), file.Value.Length))]), DesktopProfileStore.JsonOptions);

    internal static UpdateArtifact Game(byte[] filesJson, byte[]? package = null) => new()
    {
        Product = "Game", Version = "1.2.0", Package = "package.zip", Sha256 = Sha(package ?? []), Bytes = package?.Length ?? 0, InstalledFilesSha256 = Sha(filesJson)
    };

    /// <summary>Writes files and their signed release into folder, as an install leaves them.</summary>
    private static UpdateArtifact Install(string folder, Dictionary<string, byte[]> files)
    {
        Directory.CreateDirectory(folder);
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        File.WriteAllBytes(Path.Combine(folder, "garvira-files.json"), FileList(files));
        var artifact = Game(FileList(files));
        File.WriteAllText(Path.Combine(folder, "garvira-release.json"), JsonSerializer.Serialize(Sign(artifact), DesktopProfileStore.JsonOptions));
        return artifact;
    }

    /// <summary>A package zip of files in folder and the artifact that describes it.</summary>
    internal static (string Zip, UpdateArtifact Artifact) Package(string folder, Dictionary<string, byte[]> files)
    {
        string zip = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (name, bytes) in files)
                using (var entry = archive.CreateEntry(name).Open()) entry.Write(bytes);
        return (zip, Game([], File.ReadAllBytes(zip)));
    }

    private UpdateTransaction InstalledOld()
    {
        Directory.CreateDirectory(Current);
        File.WriteAllText(Path.Combine(Current, "GARVIRA.exe"), "old");
        return new UpdateTransaction(workspace, "Game");
    }

    [Fact]
    public async Task GoodPackageIsInstalledAndThePreviousBuildKeptAsBackup()
    {
        var transaction = InstalledOld();
        var (zip, artifact) = Package(workspace, new() { ["GARVIRA.exe"] = "new"u8.ToArray() });
        string? probed = null;

        string backup = await transaction.ApplyAsync(zip, artifact, exe => Task.FromResult((probed = exe) is not null && File.ReadAllText(exe) == "new"));

        Assert.Equal(transaction.Executable, probed);
        Assert.Equal("new", File.ReadAllText(transaction.Executable));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "GARVIRA.exe")));
        Assert.False(File.Exists(transaction.JournalPath));
    }

    [Fact]
    public async Task LauncherUpdateKeepsTheSignInState()
    {
        string launcher = Path.Combine(workspace, "GARVIRA Launcher");
        Directory.CreateDirectory(Path.Combine(launcher, "user-state"));
        File.WriteAllText(Path.Combine(launcher, "user-state", "account.dpapi"), "session");
        var (zip, artifact) = Package(workspace, new() { ["GARVIRA Launcher.exe"] = "new"u8.ToArray() });

        await new UpdateTransaction(launcher, "Launcher", launcher).ApplyAsync(zip, artifact, _ => Task.FromResult(true));

        Assert.Equal("session", File.ReadAllText(Path.Combine(launcher, "user-state", "account.dpapi")));
    }

    [Fact]
    public async Task ThrowingStartupCheckRollsBackToThePreviousFiles()
    {
        var transaction = InstalledOld();
        var (zip, artifact) = Package(workspace, new() { ["GARVIRA.exe"] = "new"u8.ToArray() });

        var error = await Assert.ThrowsAsync<IOException>(() => transaction.ApplyAsync(zip, artifact, _ => throw new IOException("smoke failed")));

        Assert.Contains("smoke failed", error.Message);
        Assert.Equal("old", File.ReadAllText(transaction.Executable));
        Assert.False(File.Exists(transaction.JournalPath));
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(Current)!, ".garvira-failed-*"));
    }

    [Fact]
    public async Task DeltaTakesChangedFilesFromBlobsAndTheRestFromTheInstalledBuild()
    {
        Install(Current, new() { ["GARVIRA.exe"] = "exe"u8.ToArray(), ["data.pck"] = "old data"u8.ToArray() });
        string delta = Directory.CreateDirectory(Path.Combine(workspace, "delta", "blobs")).Parent!.FullName;
        byte[] list = FileList(new() { ["GARVIRA.exe"] = "exe"u8.ToArray(), ["data.pck"] = "new data"u8.ToArray() });
        File.WriteAllBytes(Path.Combine(delta, "garvira-files.json"), list);
        File.WriteAllBytes(GameReleaseDelta.BlobPath(delta, Sha("new data"u8.ToArray())), "new data"u8.ToArray());
        var artifact = Game(list);

        await new UpdateTransaction(workspace, "Game").ApplyDeltaAsync(delta, artifact, _ => Task.FromResult(true), Sign(artifact), new InstallationProgress());

        Assert.Equal("new data", File.ReadAllText(Path.Combine(Current, "data.pck")));
        using var installed = InstalledGameRelease.OpenCore(Current, null, PublicKey, default, null, artifact, null, false);
        Assert.Equal(artifact, installed.Artifact);
    }

    [Fact]
    public async Task DeltaRefusesADamagedInstalledFileAndRecordsItAsMissing()
    {
        Install(Current, new() { ["GARVIRA.exe"] = "exe"u8.ToArray(), ["data.pck"] = "data"u8.ToArray() });
        File.WriteAllText(Path.Combine(Current, "data.pck"), "dat!");
        string delta = Directory.CreateDirectory(Path.Combine(workspace, "delta")).FullName;
        byte[] list = FileList(new() { ["GARVIRA.exe"] = "exe"u8.ToArray(), ["data.pck"] = "data"u8.ToArray() });
        File.WriteAllBytes(Path.Combine(delta, "garvira-files.json"), list);
        var artifact = Game(list);

        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateTransaction(workspace, "Game")
            .ApplyDeltaAsync(delta, artifact, _ => Task.FromResult(true), Sign(artifact), new InstallationProgress()));

        Assert.Equal([Sha("data"u8.ToArray())], GameReleaseDelta.ReadMissing(delta));
        Assert.Equal("dat!", File.ReadAllText(Path.Combine(Current, "data.pck")));
    }

    [Fact]
    public void InstalledReleaseIsHeldAndNoticesDamageAndLaterChanges()
    {
        var artifact = Install(Current, new() { ["GARVIRA.exe"] = "exe"u8.ToArray(), ["data.pck"] = "data"u8.ToArray() });

        using (var opened = InstalledGameRelease.OpenCore(Current, null, PublicKey, default, null, artifact, null, false))
        {
            Assert.Equal(Path.Combine(Current, "GARVIRA.exe"), opened.Executable);
            Assert.Equal(7, opened.HashedBytes);
            opened.AssertCurrent();
            File.AppendAllText(Path.Combine(Current, "data.pck"), "!");
            Assert.Throws<InvalidDataException>(opened.AssertCurrent);
        }
        Assert.Throws<InvalidDataException>(() => InstalledGameRelease.OpenCore(Current, null, PublicKey, default, null, null, null, false));
    }
}
