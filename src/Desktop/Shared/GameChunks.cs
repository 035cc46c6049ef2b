using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Desktop.Shared;

/// <summary>
/// One piece of a file: its offset, its length and the SHA-256 of its bytes.
/// </summary>
public sealed record GameChunk(long Offset, int Bytes, string Sha256);

/// <summary>
/// A file of a build, by its '/'-separated path relative to the build folder, with its chunks.
/// </summary>
public sealed record GameChunkedFile(string Path, string Sha256, GameChunk[] Chunks);

/// <summary>
/// Content-defined chunking of game files, and the chunk index garvira-chunks.json that ships in
/// each build. Cut points follow the bytes themselves (a gear rolling hash), so the same bytes
/// always give the same chunks and an insertion only changes the chunks around it; chunks are
/// 256 KiB to 4 MiB, about 1 MiB on average.
/// </summary>
public static class GameChunks
{
    public const string IndexName = "garvira-chunks.json";
    private const int MinBytes = 256 * 1024, MaxBytes = 4 * 1024 * 1024;
    // The top 20 bits of the gear hash are zero about once per MiB.
    private const ulong CutMask = 0xFFFFF00000000000;
    private static readonly ulong[] Gear = CreateGear();

    /// <summary>
    /// Writes &lt;directory&gt;/garvira-chunks.json for every file below the directory except the
    /// index itself, in ordinal path order.
    /// </summary>
    public static void WriteIndex(string directory)
    {
        string root = Path.GetFullPath(directory);
        string index = Path.Combine(root, IndexName);
        var files = new List<GameChunkedFile>();
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Where(file => !file.Equals(index, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(file => file, StringComparer.Ordinal))
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            GameChunk[] chunks = Split(stream, CancellationToken.None, null, whole);
            files.Add(new GameChunkedFile(Path.GetRelativePath(root, file).Replace('\\', '/'),
                Convert.ToHexStringLower(whole.GetHashAndReset()), chunks));
        }

        DesktopProfileStore.AtomicWrite(index, JsonSerializer.Serialize(files, DesktopProfileStore.JsonOptions));
    }

    public static GameChunkedFile[] ReadIndex(byte[] json)
    {
        return JsonSerializer.Deserialize<GameChunkedFile[]>(json, DesktopProfileStore.JsonOptions)
            ?? throw new InvalidDataException("Список частей файлов пуст.");
    }

    /// <summary>
    /// Splits the rest of the stream; progress receives the bytes read so far.
    /// </summary>
    public static GameChunk[] Split(Stream stream, CancellationToken token, IProgress<long>? progress)
    {
        return Split(stream, token, progress, null);
    }

    private static GameChunk[] Split(Stream stream, CancellationToken token, IProgress<long>? progress, IncrementalHash? whole)
    {
        var chunks = new List<GameChunk>();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1024 * 1024];
        long offset = 0, position = 0;
        int length = 0, read;
        ulong gear = 0;
        while ((read = stream.Read(buffer)) > 0)
        {
            token.ThrowIfCancellationRequested();
            whole?.AppendData(buffer, 0, read);
            int start = 0;
            for (int i = 0; i < read; i++)
            {
                // No cut before the minimum size, so the hash only starts rolling there.
                if (++length < MinBytes)
                {
                    continue;
                }

                gear = (gear << 1) + Gear[buffer[i]];
                if (length < MaxBytes && (gear & CutMask) != 0)
                {
                    continue;
                }

                hash.AppendData(buffer, start, i + 1 - start);
                chunks.Add(new GameChunk(offset, length, Convert.ToHexStringLower(hash.GetHashAndReset())));
                offset += length;
                length = 0;
                gear = 0;
                start = i + 1;
            }

            hash.AppendData(buffer, start, read - start);
            position += read;
            progress?.Report(position);
        }

        if (length > 0)
        {
            chunks.Add(new GameChunk(offset, length, Convert.ToHexStringLower(hash.GetHashAndReset())));
        }

        return chunks.ToArray();
    }

    /// <summary>
    /// A fixed table from a fixed seed (SplitMix64): every build and every launcher must cut at
    /// the same places.
    /// </summary>
    private static ulong[] CreateGear()
    {
        var table = new ulong[256];
        ulong state = 0x4741525649524131;
        for (int i = 0; i < table.Length; i++)
        {
            ulong z = state += 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            table[i] = z ^ (z >> 31);
        }

        return table;
    }
}
