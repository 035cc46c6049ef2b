using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Desktop.Shared;

/// <summary>
/// File algebra of a delta update. A delta folder holds blobs/&lt;sha256&gt; (whole files),
/// parts/&lt;sha256&gt;/&lt;offset&gt; (downloaded chunks), garvira-files.json and signed-package.json of
/// the target release, and missing.json, the hashes that an earlier install found damaged.
/// </summary>
public static class GameReleaseDelta
{
    /// <summary>
    /// The files of the signed release installed in gameRoot that are still on disk with their
    /// listed size; an empty list when the folder holds no release files at all. Null when the
    /// folder holds files that are not a verified release.
    /// </summary>
    public static GameReleaseFiles? ReadInstalledOrNothing(string gameRoot, string publicKey)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        string releasePath = Path.Combine(root, "garvira-release.json"), filesPath = Path.Combine(root, "garvira-files.json");
        try
        {
            if (!File.Exists(releasePath) && !File.Exists(filesPath))
                return !Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any() ? new([]) : null;
            // The same caps as the installed release: 64 KiB for the envelope, 16 MiB for the list.
            if (new FileInfo(releasePath).Length > 65536 || new FileInfo(filesPath).Length > 16777216) return null;
            var release = SignedUpdate.Verify(JsonSerializer.Deserialize<SignedArtifact>(File.ReadAllBytes(releasePath),
                DesktopProfileStore.JsonOptions) ?? throw new InvalidDataException(), publicKey);
            var files = ReadTarget(File.ReadAllBytes(filesPath), release);
            // A file that is gone or has another size can't be reused, so it counts as needed.
            return files with
            {
                Files = files.Files.Where(file => new FileInfo(Path.Combine(root, file.Path)) is { Exists: true } info
                    && info.Length == file.Bytes).ToArray(),
            };
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException
            or JsonException or CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The target file list, accepted only when it hashes to the signed release's value.</summary>
    public static GameReleaseFiles ReadTarget(byte[] filesJson, UpdateArtifact artifact)
        => InstalledGameRelease.Decode(filesJson, artifact);

    /// <summary>Hashes listed in missing.json (a JSON array of strings); none when it is absent.</summary>
    public static IEnumerable<string> ReadMissing(string directory)
    {
        string path = Path.Combine(directory, "missing.json");
        if (!File.Exists(path) || new FileInfo(path).Length > 16777216) return [];
        try { return JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(path)) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Adds hashes to missing.json, so the next delta fetches them even if the install has them.</summary>
    public static void RecordMissing(string directory, IEnumerable<string> hashes)
        => DesktopProfileStore.AtomicWrite(Path.Combine(directory, "missing.json"), JsonSerializer.Serialize(
            ReadMissing(directory).Concat(hashes).Distinct(StringComparer.OrdinalIgnoreCase)));

    /// <summary>Target files whose content no installed file has, whatever its path.</summary>
    public static IEnumerable<GameReleaseFile> Needed(GameReleaseFiles target, GameReleaseFiles installed)
    {
        var have = installed.Files.Select(file => file.Sha256).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return target.Files.Where(file => !have.Contains(file.Sha256));
    }

    public static string BlobPath(string directory, string sha256)
        => Path.Combine(directory, "blobs", sha256.ToLowerInvariant());

    public static string PartsPath(string directory, string sha256)
        => Path.Combine(directory, "parts", sha256.ToLowerInvariant());

    /// <summary>
    /// Builds the blob of file from its downloaded parts (named by offset) and, for chunks not
    /// downloaded, the chunk of the same hash in localSource. Every chunk and the whole file are
    /// hashed; false when a piece is missing or does not match, and nothing is left behind then.
    /// On success the parts folder is removed.
    /// </summary>
    public static bool Assemble(string directory, GameChunkedFile file, string localSource,
        Dictionary<string, GameChunk> have, CancellationToken token)
    {
        string blob = BlobPath(directory, file.Sha256), partial = blob + ".partial", parts = PartsPath(directory, file.Sha256);
        Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
        using var local = localSource.Length > 0 && File.Exists(localSource)
            ? new FileStream(localSource, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024) : null;
        bool done = false;
        try
        {
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            using (var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                foreach (var chunk in file.Chunks.OrderBy(chunk => chunk.Offset))
                {
                    token.ThrowIfCancellationRequested();
                    string part = Path.Combine(parts, chunk.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    byte[] bytes;
                    if (File.Exists(part)) bytes = File.ReadAllBytes(part);
                    else if (local is not null && have.TryGetValue(chunk.Sha256, out var source) && source.Bytes == chunk.Bytes)
                    {
                        bytes = new byte[chunk.Bytes];
                        local.Position = source.Offset;
                        local.ReadExactly(bytes);
                    }
                    else return false;
                    if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(chunk.Sha256, StringComparison.OrdinalIgnoreCase))
                        return false;
                    output.Write(bytes);
                    whole.AppendData(bytes);
                }
                if (!Convert.ToHexString(whole.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            File.Move(partial, blob, true);
            done = true;
        }
        catch (EndOfStreamException) { return false; }
        finally { if (!done) File.Delete(partial); }
        try { Directory.Delete(parts, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return true;
    }
}
