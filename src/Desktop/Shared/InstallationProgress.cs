namespace Garvira.Desktop.Shared;

internal sealed class MeasuredProgress(InstallationProgress target) : IProgress<OperationUpdate> {
    public void Report(OperationUpdate value) {
        target.Measure(value.CompletedBytes, value.TotalBytes);
    }
}
public static class VerifiedFileCache {
    public static string? Path { get; set; }
    public static string UserPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARVIRA", "verified-game-files.json");
    const int MaxEntries = 150000, KeepEntries = 100000;
    /// <summary>
    /// Whole UTC days since DateTime.MinValue, used as the last-used mark.
    /// </summary>
    static int Today => (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerDay);
    static readonly object Gate = new();
    static Dictionary<(uint V, ulong I), Entry>? loaded;
    static string? loadedFrom;
    static DateTime loadedStamp;
    public sealed record Identity(uint Volume, ulong Index, long Size, long WriteTicks, long ChangeTicks);
    sealed record Entry(uint V, ulong I, long S, long W, long C, string H, int T = 0);
    public static bool Known(Identity id, string sha256) {
        lock (Gate) {
            var c = Load();
            if (c == null || !c.TryGetValue((id.Volume, id.Index), out var e) || e.S != id.Size || e.W != id.WriteTicks || e.C != id.ChangeTicks || !e.H.Equals(sha256, StringComparison.OrdinalIgnoreCase)) return false;
            // The refreshed day stays in memory until the next Remember saves.
            if (e.T != Today) c[(id.Volume, id.Index)] = e with { T = Today };
            return true;
        }
    }
    public static void Remember(IEnumerable<(Identity Id, string Hash)> verified) {
        lock (Gate) {
            if (Load() is not { } c || Path is not { } path) return;
            foreach (var (id, hash) in verified) c[(id.Volume, id.Index)] = new(id.Volume, id.Index, id.Size, id.WriteTicks, id.ChangeTicks, hash.ToLowerInvariant(), Today);
            // Trimming starts only above 150000 entries and cuts to the 100000 most recently used,
            // so it does not run on every save.
            if (c.Count > MaxEntries)
                foreach (var e in c.Values.OrderByDescending(e => e.T).Skip(KeepEntries).ToArray()) c.Remove((e.V, e.I));
            try {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                // Write to a temporary file and then replace, so a failed write never leaves a
                // partial list.
                var staged = path + ".tmp";
                File.WriteAllBytes(staged, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(c.Values));
                File.Move(staged, path, true);
                // Record our own write time so the next Load does not re-read the file just saved.
                loadedStamp = File.GetLastWriteTimeUtc(path);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
    public static void Forget() {
        lock (Gate) {
            loaded = [];
            try { if (Path is { } p && File.Exists(p)) File.Delete(p); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
    static Dictionary<(uint V, ulong I), Entry>? Load() {
        if (Path is not { } path) return null;
        var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
        // Reuse the in-memory copy only while the path and the file's write time are unchanged, so
        // a file rewritten by another process is read again.
        if (loaded != null && loadedFrom == path && stamp == loadedStamp) return loaded;
        loadedFrom = path; loadedStamp = stamp;
        loaded = [];
        try {
            if (File.Exists(path) && new FileInfo(path).Length < 128 * 1024 * 1024)
                foreach (var e in System.Text.Json.JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(path)) ?? [])
                    if (e is { H.Length: 64 }) loaded[(e.V, e.I)] = e;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) {
            // An unreadable or malformed file counts as an empty cache.
            loaded.Clear();
        }
        return loaded;
    }
}
/// <summary>
/// Progress of one install. Nothing is reported until the transaction binds it; from then on
/// every change rewrites the progress file that the launcher polls ({"stage","bytes","total"},
/// bytes and total counted within the current stage) and prints a GARVIRA_INSTALL_PROGRESS line
/// with the run's running totals for InstallProgressWatch.
/// </summary>
public sealed class InstallationProgress {
    const string Prefix = "GARVIRA_INSTALL_PROGRESS ";
    readonly object gate = new();
    readonly string run = Guid.NewGuid().ToString("N");
    bool bound;
    string? file;
    long sequence, bytes, total, processedBytes, completedFiles;
    int stage;
    internal void Bind(string? progressFile) {
        lock (gate) { bound = true; file = progressFile; }
    }
    /// <summary>
    /// Stages 1-6: preparation, assembling files, checking files (3 and 4), replacing the previous
    /// version, trial start. Byte counts restart with each stage.
    /// </summary>
    public void Stage(int value) {
        lock (gate) { stage = value; bytes = 0; total = 0; Publish(); }
    }
    public void Advance(long bytes, long files) {
        lock (gate) { this.bytes += bytes; processedBytes += bytes; completedFiles += files; Publish(); }
    }
    public void Measure(long completedBytes, long totalBytes) {
        lock (gate) {
            // Only growth counts towards the run's processed bytes, so that total never goes back.
            processedBytes += Math.Max(0, completedBytes - bytes);
            bytes = completedBytes; total = totalBytes;
            Publish();
        }
    }
    /// <summary>
    /// SHA-256 of the rest of the stream; every block read is reported as processed bytes.
    /// </summary>
    public static async Task<byte[]> HashAsync(Stream stream, InstallationProgress? progress) {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0) {
            hash.AppendData(buffer, 0, read);
            progress?.Advance(read, 0);
        }
        return hash.GetHashAndReset();
    }
    void Publish() {
        if (!bound) return;
        sequence++;
        // A progress file that cannot be written is skipped; it must not fail the install.
        try {
            if (file is not null)
                DesktopProfileStore.AtomicWrite(file, System.Text.Json.JsonSerializer.Serialize(new { stage, bytes, total }));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Console.WriteLine(Prefix + System.Text.Json.JsonSerializer.Serialize(new { run, sequence, stage, processedBytes, completedFiles }));
    }
}
