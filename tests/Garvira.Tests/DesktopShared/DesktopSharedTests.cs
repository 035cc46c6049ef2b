/*
 * Exercises the shared desktop pieces directly against a temporary root. Covers profile save, load
 * and recovery, atomic file replacement, ECDSA-signed update envelopes, the package size and hash
 * check, the chunk index, and the per-process session log. No test depends on another, and Dispose
 * deletes the root recursively.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvira.Desktop.Shared;

namespace Garvira.Tests.DesktopShared;

/// <summary>
/// The profile store, signed envelopes, chunk index and owned processes as the update helper and
/// the launcher use them. Envelopes are signed with a key the test makes.
/// </summary>
public sealed class DesktopSharedTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, deleted recursively in Dispose.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("garvira-shared-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ProfileSurvivesSaveLoadAndABrokenFileIsRecoveredWithAWarning()
    {
        // ClientRoot is relative, so the resolved path below shows it is taken against the store
        // root.
        var saved = new DesktopProfile { ClientRoot = "Game", Port = 9000, ShareGame = true };
        new DesktopProfileStore(_root).Save(saved);
        var store = new DesktopProfileStore(_root);
        // A second store on the same root reads back an equal record, so the save reached disk.
        Assert.Equal(saved, store.Load());
        Assert.Equal(Path.Combine(_root, "Game"), store.ResolveClientRoot(saved));
        Assert.Null(store.RecoveryWarning);

        // The profile lives at Desktop Shared/profile.json under the root; this truncated JSON
        // cannot be parsed.
        File.WriteAllText(Path.Combine(_root, "Desktop Shared", "profile.json"), "{\"port\":");
        var recovered = new DesktopProfileStore(_root);
        // Load still returns the saved profile despite the broken file, and RecoveryWarning
        // reports the recovery.
        Assert.Equal(saved, recovered.Load());
        Assert.NotNull(recovered.RecoveryWarning);
    }

    [Fact]
    public void AtomicWriteReplacesWholeAndLeavesNoPartialFile()
    {
        string path = Path.Combine(_root, "report.json");
        // The second write must replace "old" whole.
        DesktopProfileStore.AtomicWrite(path, "old");
        DesktopProfileStore.AtomicWrite(path, "new");
        Directory.CreateDirectory(Path.Combine(_root, "folder"));

        // Writing onto a directory path fails with an IOException.
        Assert.ThrowsAny<IOException>(() => DesktopProfileStore.AtomicWrite(Path.Combine(_root, "folder"), "lost"));
        // The failed write leaves the earlier file untouched.
        Assert.Equal("new", File.ReadAllText(path));
        // Only the two entries remain, so none of the three writes left a temporary file behind.
        Assert.Equal(["folder", "report.json"], Directory.EnumerateFileSystemEntries(_root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void VerifyAcceptsOnlyTheUnchangedEnvelopeUnderItsKey()
    {
        // Two separate P-256 keys: one signs, the other is a wrong public key to check against.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var artifact = new UpdateArtifact { Product = "Game", Version = "1.2.0", Sha256 = "AB", Bytes = 3 };
        // The payload is serialized with the store's own JsonOptions and signed as a DER sequence
        // over its UTF-8 bytes.
        string payload = JsonSerializer.Serialize(artifact, DesktopProfileStore.JsonOptions);
        byte[] signature = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var signed = new SignedArtifact(payload, Convert.ToBase64String(signature));

        Assert.Equal(artifact, SignedUpdate.Verify(signed, publicKey));
        // Flipping one bit of the signature must break verification.
        signature[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => SignedUpdate.Verify(signed with { Signature = Convert.ToBase64String(signature) }, publicKey));
        // Same signature over a payload with an edited version must be refused.
        Assert.Throws<InvalidDataException>(() => SignedUpdate.Verify(signed with { Payload = payload.Replace("1.2.0", "9.2.0") }, publicKey));
        // A valid signature under a different public key is refused.
        Assert.Throws<InvalidDataException>(() => SignedUpdate.Verify(signed, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
        // The built-in release key is not the test's key.
        Assert.Throws<InvalidDataException>(() => SignedUpdate.Verify(signed));
    }

    [Fact]
    public async Task VerifyFileRefusesAPackageOfTheWrongSizeOrHash()
    {
        string package = Path.Combine(_root, "package.zip");
        // A three-byte package whose SHA-256, as upper-case hex, and size go into the artifact.
        File.WriteAllBytes(package, [1, 2, 3]);
        var artifact = new UpdateArtifact { Sha256 = Convert.ToHexString(SHA256.HashData([1, 2, 3])), Bytes = 3 };

        await SignedUpdate.VerifyFileAsync(package, artifact);
        // Only the size is wrong here.
        await Assert.ThrowsAsync<InvalidDataException>(() => SignedUpdate.VerifyFileAsync(package, artifact with { Bytes = 4 }));
        // Only the hash is wrong: 64 zeros.
        await Assert.ThrowsAsync<InvalidDataException>(() => SignedUpdate.VerifyFileAsync(package, artifact with { Sha256 = new string('0', 64) }));
    }

    [Fact]
    public void ChunkIndexRoundTripsAndSplittingTheFileAgainGivesItsChunks()
    {
        // 5 MiB plus 17 bytes, so the file cannot fit a single chunk. Seed 7 makes the content the
        // same on every run.
        var bytes = new byte[5 * 1024 * 1024 + 17];
        new Random(7).NextBytes(bytes);
        Directory.CreateDirectory(Path.Combine(_root, "data"));
        File.WriteAllBytes(Path.Combine(_root, "data", "world.pck"), bytes);
        File.WriteAllText(Path.Combine(_root, "GARVIRA.exe"), "exe");

        // WriteIndex writes garvira-chunks.json into the root it scans.
        GameChunks.WriteIndex(_root);
        GameChunkedFile[] index = GameChunks.ReadIndex(File.ReadAllBytes(Path.Combine(_root, "garvira-chunks.json")));

        // Paths are relative with forward slashes. "GARVIRA.exe" sorts before "data/..." because
        // 'G' comes before 'd' in ordinal order, and the index file itself is not listed.
        Assert.Equal(["GARVIRA.exe", "data/world.pck"], index.Select(file => file.Path));
        GameChunkedFile world = index[1];
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), world.Sha256, ignoreCase: true);
        Assert.True(world.Chunks.Length > 1);
        // The chunk sizes add up to the whole file, with no gap or overlap.
        Assert.Equal(bytes.Length, world.Chunks.Sum(chunk => chunk.Bytes));
        using var stream = new MemoryStream(bytes);
        // Splitting the same bytes again, with no progress callback, yields the indexed chunks
        // exactly.
        Assert.Equal(world.Chunks, GameChunks.Split(stream, CancellationToken.None, null));
    }

    [Fact]
    public async Task OwnedProcessLogsItsOutputAndExitCodeToItsSessionLog()
    {
        var log = new SessionLog(Path.Combine(_root, "logs"), "helper");
        // The shell writes one line to stdout and one to stderr, then exits with 3.
        await using var process = OwnedProcess.Start(
            new ProcessCommand("/bin/sh", ["-c", "echo hello; echo oops >&2; exit 3"], _root), log);
        // Completion must finish before the log is read, so the exit line is already written.
        await process.Completion;

        string text = File.ReadAllText(process.LogPath);
        Assert.Equal(3, process.ExitCode);
        Assert.Contains("][OUT] hello", text);
        Assert.Contains("][ERR] oops", text);
        // The exit code line is the last thing in the log.
        Assert.EndsWith("Exit code: 3" + Environment.NewLine, text);
    }
}
