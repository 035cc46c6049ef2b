/*
 * Downloads the game client from the site either as one signed archive or as a delta of whole
 * content-addressed blobs plus byte ranges of chunked files. Small JSON endpoints give account
 * rights and a signed manifest envelope, which is verified against the constructor's public key
 * before any transfer. PrepareAsync streams the archive into a fresh folder, hashes it and renames
 * it into place. PrepareDeltaAsync compares the signed install with the target file list, reuses
 * local chunks, and runs blob and range downloads through a shared pool of Parallel slots. Between
 * steps, and at least every ten seconds of streaming, the session and permission callbacks run
 * again, and a shared progress timestamp decides when retrying stops.
 */
using Garvira.Desktop.Shared;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Launcher.Services;

public sealed partial class SiteClientDownloadClient(HttpClient http, string publicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==")
{
    private readonly HttpClient _http = http;
    /// <summary>
    /// Verifies manifest envelopes in VerifyGame and is passed to GameReleaseDelta when reading the
    /// signed local install.
    /// </summary>
    private readonly string _publicKey = publicKey;
    /// <summary>
    /// Default base for Request and CheckResponse; CheckResponse requires the final request URI to
    /// be exactly origin plus path.
    /// </summary>
    public const string Origin = "https://game-site.example";
    /// <summary>
    /// Each path is appended to an origin string, so each must begin with a slash.
    /// </summary>
    public const string AccessPath = "/api/garvira/v1/client/access", RightsPath = "/api/garvira/v1/client/rights", ManifestPath = "/api/garvira/v1/client/manifest", ArchivePath = "/api/garvira/v1/client/archive", FilesPath = "/api/garvira/v1/client/files", BlobsPath = "/api/garvira/v1/client/blobs/";
    /// <summary>
    /// Used only for the full archive request in PrepareAsync; every other request goes to Origin.
    /// </summary>
    public const string RelayOrigin = "https://dl.game-site.example";
    public const string DownloadsFolder = "Downloads";
    /// <summary>
    /// MaxRuns caps how many runs Runs returns for one file by widening the merge gap; Parallel is
    /// both the semaphore size for concurrent downloads and how many of the largest chunked files
    /// are added to the disk-space estimate.
    /// </summary>
    internal const int MaxRuns = 40, Parallel = 6;
    /// <summary>
    /// PauseAsync gives up only once consecutive failures reach this count and no bytes have
    /// arrived for StallLimit.
    /// </summary>
    internal const int GiveUpFailures = 10;
    /// <summary>
    /// Set for the length of one delta transfer and cleared afterwards, so blob and range downloads
    /// can report a failing peer to it.
    /// </summary>
    private Sharing.PeerSource _peers;
    /// <summary>
    /// Kept after the transfer ends, so PeerBytes can still report what the last attempt received
    /// from peers.
    /// </summary>
    private Sharing.PeerSource _lastPeers;
    /// <summary>
    /// Builds an authenticated GET that asks not to be cached; the caller owns and disposes the
    /// message.
    /// </summary>
    private static HttpRequestMessage Request(string path, string bearer,
        string origin = Origin)
    {
        // The token must be 1 to 128 characters, all ASCII letters, digits or - . _ ~ + / =;
        // anything else throws before a request is built, so no other characters can reach the
        // header.
        if (bearer.Length is < 1 or > 128 || bearer.Any(c =>
            !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_' or '~' or '+' or '/' or '=')))
            throw new InvalidOperationException("Сессия сайта не подтверждена.");
        return new(HttpMethod.Get, origin + path)
        {
            Headers =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", bearer),
                CacheControl = new() { NoStore = true, NoCache = true },
            },
        };
    }
    /// <summary>
    /// Turns a response into either a return or an exception: failures become user messages keyed
    /// by status, and odd successes become InvalidDataException.
    /// </summary>
    private static void CheckResponse(HttpResponseMessage response, string path,
        string origin = Origin)
    {
        // 403, 401, 503 and 409 each get their own message; any other failure status gets the
        // generic one.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(response.StatusCode switch
            {
                HttpStatusCode.Forbidden => "Скачивание запрещено для этого аккаунта.",
                HttpStatusCode.Unauthorized => "Права скачивания не подтверждены сайтом.",
                HttpStatusCode.ServiceUnavailable => "Публикация игрового клиента пока закрыта.",
                HttpStatusCode.Conflict => "Выпуск игры изменился. Обновите список версий и повторите загрузку.",
                _ => "Не удалось подтвердить скачивание на сайте.",
            });
        // A success still fails unless it is exactly 200 and carries Cache-Control no-store. If
        // the request URI is known it must equal origin plus path, so a 204, 206, cacheable
        // response or redirect to another URL is rejected.
        if (response.StatusCode != HttpStatusCode.OK || response.Headers.CacheControl?.NoStore != true
            || response.RequestMessage?.RequestUri is { } uri && uri.AbsoluteUri != origin + path)
            throw new InvalidDataException("Некорректный ответ службы скачивания.");
    }
    /// <summary>
    /// Timestamp of the most recent received block, shared through Interlocked by all concurrent
    /// downloads; Touch updates it and Stalled measures from it.
    /// </summary>
    private long _progressAt = Stopwatch.GetTimestamp();
    /// <summary>
    /// Target size of one ranged request cut from a run by Segments; 64 MiB unless changed
    /// internally.
    /// </summary>
    internal long SegmentBytes { get; set; } = 64L * 1024 * 1024;
    /// <summary>
    /// Greedily cuts a run into consecutive chunk groups no larger than size, keeps only the needed
    /// offsets of each group, and drops groups that need nothing. For chunks of 40, 30 and 50 MiB
    /// with size 64 MiB, the groups are [40], [30] and [50], because 40+30 and 30+50 both exceed
    /// 64.
    /// </summary>
    internal static IEnumerable<ChunkRun> Segments(ChunkRun run, long size)
    {
        for (int start = 0; start < run.Span.Length;)
        {
            int end = start;
            long bytes = 0;
            // The end == start case always takes at least one chunk, so a chunk larger than size
            // becomes its own segment instead of looping forever.
            while (end < run.Span.Length && (end == start || bytes + run.Span[end].Bytes <= size))
                bytes += run.Span[end++].Bytes;
            var span = run.Span[start..end];
            // Only offsets that are both in this group and in the run's Need stay needed; the
            // other chunks in the group are read and discarded.
            var need = new HashSet<long>(span.Select(chunk => chunk.Offset).Where(run.Need.Contains));
            if (need.Count > 0) yield return new(span, need);
            start = end;
        }
    }
    /// <summary>
    /// Groups the chunks that missing selects into runs. Two missing chunks share a run when the
    /// unneeded bytes between them are at most gap, and the run span includes those in-between
    /// chunks. With no missing chunks the loop body never runs and an empty list comes back.
    /// </summary>
    internal static List<ChunkRun> Runs(GameChunk[] chunks, Func<GameChunk, bool> missing)
    {
        var indexes = Enumerable.Range(0, chunks.Length).Where(i => missing(chunks[i])).ToArray();
        // Missing chunks at offset 0 (1 MiB) and at 4 MiB leave a 3 MiB gap, which exceeds the
        // starting 2 MiB, so they form two runs until doubling makes gap 4 MiB.
        long gap = 2L * 1024 * 1024;
        while (true)
        {
            var all = new List<ChunkRun>();
            int first = 0;
            // The loop runs to indexes.Length inclusive, so the last group is closed by the i ==
            // indexes.Length test.
            for (int i = 1; i <= indexes.Length; i++)
                if (i == indexes.Length || chunks[indexes[i]].Offset - chunks[indexes[i - 1]].Offset
                    - chunks[indexes[i - 1]].Bytes > gap)
                {
                    // The span covers every chunk from the first to the last missing index of the
                    // group, including unneeded chunks between them.
                    var span = chunks[indexes[first]..(indexes[i - 1] + 1)];
                    // Need holds the offsets of only the missing chunks in the span.
                    all.Add(new(span, indexes[first..i].Select(index => chunks[index].Offset).ToHashSet()));
                    first = i;
                }
            // Doubling the gap merges neighbouring runs until at most MaxRuns remain, trading
            // extra bytes for fewer requests.
            if (all.Count <= MaxRuns) return all;
            gap *= 2;
        }
    }
    /// <summary>
    /// Fetches the raw file list for the signed release within 30 seconds. A 404 returns null, and
    /// PrepareDeltaAsync turns that into SiteWithoutFiles. The bytes are returned unparsed so the
    /// caller can store them exactly as received.
    /// </summary>
    private async Task<byte[]> ReadFilesAsync(string bearer, UpdateArtifact artifact, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        using var request = Request(FilesPath, bearer);
        request.Headers.Accept.ParseAdd("application/json");
        // Ties the request to the exact release by its signed SHA-256.
        request.Headers.Add("X-Garvira-Client-Release", artifact.Sha256);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        CheckResponse(response, FilesPath);
        // A missing Content-Length compares as false, so such bodies pass here and are capped
        // while reading.
        if (response.Content.Headers.ContentLength > 16 * 1024 * 1024)
            throw new InvalidDataException("Список файлов игры слишком большой.");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        for (int count; (count = await stream.ReadAsync(buffer, deadline.Token)) != 0;)
        {
            // The 16 MiB cap is checked before each write, so a server that sends more than it
            // announced is stopped.
            if (output.Length + count > 16 * 1024 * 1024) throw new InvalidDataException("Список файлов игры слишком большой.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Reads a small JSON body with a 5 second limit. It requires the application/json media type,
    /// caps the body at 64 KiB and caps nesting depth at 8; with allowMissing a 404 returns null
    /// instead of throwing.
    /// </summary>
    private async Task<JsonDocument> ReadJson(string path, string bearer, CancellationToken token, bool allowMissing = false)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        using var request = Request(path, bearer);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        if (allowMissing && response.StatusCode == HttpStatusCode.NotFound) return null;
        CheckResponse(response, path);
        if (response.Content.Headers.ContentType?.MediaType != "application/json"
            || response.Content.Headers.ContentLength > 64 * 1024)
            throw new InvalidDataException("Некорректный ответ службы скачивания.");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        for (int count; (count = await stream.ReadAsync(buffer, deadline.Token)) != 0;)
        {
            if (output.Length + count > 64 * 1024) throw new InvalidDataException("Ответ службы скачивания слишком большой.");
            output.Write(buffer, 0, count);
        }
        // A deadline that fires after the last read finished still fails the call instead of
        // parsing the body.
        deadline.Token.ThrowIfCancellationRequested();
        return JsonDocument.Parse(output.ToArray(), new() { MaxDepth = 8 });
    }
    /// <summary>
    /// True only for an object whose property names are exactly the given set in any order; an
    /// extra, missing or repeated name makes the sorted sequences differ.
    /// </summary>
    private static bool Fields(JsonElement value, params string[] names)
    {
        return value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Select(x => x.Name)
            .Order().SequenceEqual(names.Order());
    }
    /// <summary>
    /// Prefers the rights endpoint, which also carries join and ban flags, and falls back to the
    /// older access endpoint only when rights returns 404. Both require schemaVersion to be the
    /// integer 1 and every flag to be a JSON boolean, so a string or number throws.
    /// </summary>
    public async Task<ClientDownloadAccess> ReadAccessAsync(string bearer, CancellationToken token)
    {
        // The block disposes the rights document before any fallback request is made.
        using (var rights = await ReadJson(RightsPath, bearer, token, true))
        {
            if (rights is not null)
            {
                var value = rights.RootElement;
                if (!Fields(value, "schemaVersion", "downloadAllowed", "publicationAvailable", "joinAllowed", "banned")
                    || !value.GetProperty("schemaVersion").TryGetInt32(out int version) || version != 1
                    || new[] { "downloadAllowed", "publicationAvailable", "joinAllowed", "banned" }.Any(name =>
                        value.GetProperty(name).ValueKind is not JsonValueKind.True and not JsonValueKind.False))
                    throw new InvalidDataException("Некорректные права аккаунта.");
                return new(value.GetProperty("downloadAllowed").GetBoolean()
                        ? ClientDownloadPermission.Allowed : ClientDownloadPermission.Denied,
                    value.GetProperty("publicationAvailable").GetBoolean(),
                    value.GetProperty("joinAllowed").GetBoolean(), value.GetProperty("banned").GetBoolean());
            }
        }
        // Fallback shape with three fields; the result uses the record's two-argument form.
        using var document = await ReadJson(AccessPath, bearer, token);
        var root = document.RootElement;
        if (!Fields(root, "schemaVersion", "downloadAllowed", "publicationAvailable")
            || !root.GetProperty("schemaVersion").TryGetInt32(out int schema) || schema != 1
            || root.GetProperty("downloadAllowed").ValueKind is not JsonValueKind.True
                and not JsonValueKind.False
            || root.GetProperty("publicationAvailable").ValueKind is not JsonValueKind.True
                and not JsonValueKind.False)
            throw new InvalidDataException("Некорректные права скачивания.");
        return new(root.GetProperty("downloadAllowed").GetBoolean()
            ? ClientDownloadPermission.Allowed : ClientDownloadPermission.Denied,
            root.GetProperty("publicationAvailable").GetBoolean());
    }
    /// <summary>
    /// The manifest must be exactly {payload, signature} with two strings, and it is verified
    /// before returning, so callers only receive an envelope that passes VerifyGame; PrepareAsync
    /// and PrepareDeltaAsync verify it again.
    /// </summary>
    public async Task<SignedArtifact> ReadManifestAsync(string bearer, CancellationToken token)
    {
        using var document = await ReadJson(ManifestPath, bearer, token);
        var root = document.RootElement;
        if (!Fields(root, "payload", "signature")
            || root.GetProperty("payload").ValueKind != JsonValueKind.String
            || root.GetProperty("signature").ValueKind != JsonValueKind.String)
            throw new InvalidDataException("Некорректное описание игры.");
        var envelope = new SignedArtifact(root.GetProperty("payload").GetString(),
            root.GetProperty("signature").GetString());
        VerifyGame(envelope);
        return envelope;
    }
    /// <summary>
    /// Checks the signature with the configured key, then accepts only a Game artifact that is not
    /// local-tests-only and whose Package names the archive path, either relative or as the full
    /// default-origin URL.
    /// </summary>
    private UpdateArtifact VerifyGame(SignedArtifact envelope)
    {
        var artifact = Garvira.Desktop.Shared.SignedUpdate.Verify(envelope, _publicKey);
        if (artifact.Product != "Game" || artifact.LocalTestsOnly
            || artifact.Package is not (ArchivePath or "https://game-site.example/api/garvira/v1/client/archive"))
            throw new InvalidDataException("Публичный пакет игры не допущен к защищённой загрузке.");
        return artifact;
    }
    /// <summary>
    /// Downloads the whole archive into a new GUID-named folder under the workspace's Downloads
    /// folder, verifies its hash, and returns the signed manifest path, package path and artifact.
    /// </summary>
    public async Task<PreparedUpdate> PrepareAsync(string workspace, SignedArtifact envelope, string bearer,
        Action checkSession, Func<CancellationToken, Task> recheckPermission,
        IProgress<double> progress, CancellationToken token, ClientTransferControl transfer = null)
    {
        var artifact = VerifyGame(envelope);
        // The session is checked before and after the permission await, so a session that ended
        // during that await stops the download.
        checkSession();
        await recheckPermission(token);
        checkSession();
        // An existing archive that ReuseArchiveAsync accepts for this envelope skips the network
        // and reports 100.
        var reused = await ReuseArchiveAsync(DownloadsRoot(workspace), envelope, artifact, token);
        if (reused is not null) { progress?.Report(100); return reused; }
        GamePackageBudget.EnsureDownloadSpace(workspace, null, artifact);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The overall limit comes from the artifact, presumably scaled to its size; it covers
        // headers, body, hashing and the final checks.
        deadline.CancelAfter(GamePackageBudget.DownloadTimeout(artifact));
        using var request = Request(ArchivePath, bearer, RelayOrigin);
        request.Headers.Add("X-Garvira-Client-Release", artifact.Sha256);
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
        // Only the wait for response headers is limited to 30 seconds; setting the timer to
        // infinite afterwards stops it from cutting off a long body.
        headers.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            headers.Token);
        headers.CancelAfter(Timeout.InfiniteTimeSpan);
        CheckResponse(response, ArchivePath, RelayOrigin);
        checkSession();
        // An announced length must equal the signed size; without one, the streamed count is
        // checked instead.
        if (response.Content.Headers.ContentLength is { } size && size != artifact.Bytes)
            throw new InvalidDataException("Размер пакета игры не совпадает.");
        // A new folder per attempt, so FileMode.CreateNew below cannot collide with an earlier
        // partial file.
        string directory = Path.Combine(DownloadsRoot(workspace), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string partial = Path.Combine(directory, "package.zip.partial"), package = Path.Combine(directory, "package.zip");
        string manifest = Path.Combine(directory, "signed-package.json");
        // On any failure, cancellation included, the catch deletes only the partial archive and
        // rethrows; the folder and its manifest stay.
        try
        {
            // The envelope is written before the data, so the folder always carries the manifest
            // the package will be checked against.
            DesktopProfileStore.AtomicWrite(manifest, JsonSerializer.Serialize(envelope, DesktopProfileStore.JsonOptions));
            await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
            await using (var output = new FileStream(partial, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            {
                var buffer = new byte[128 * 1024];
                long received = 0;
                long lastCheck = Stopwatch.GetTimestamp();
                while (true)
                {
                    // The transfer gate is awaited before and after each read, and it receives the
                    // session and permission callbacks.
                    if (transfer is not null) await transfer.WaitAsync(checkSession, recheckPermission, deadline.Token);
                    int count = await ReadWithIdleTimeoutAsync(input, buffer, TimeSpan.FromSeconds(30),
                        deadline.Token);
                    if (count == 0) break;
                    if (transfer is not null) await transfer.WaitAsync(checkSession,
                        recheckPermission, deadline.Token);
                    deadline.Token.ThrowIfCancellationRequested();
                    checkSession();
                    // Permission is rechecked at most every ten seconds of streaming rather than
                    // on every block.
                    if (Stopwatch.GetElapsedTime(lastCheck) >= TimeSpan.FromSeconds(10))
                    {
                        await recheckPermission(deadline.Token);
                        checkSession();
                        lastCheck = Stopwatch.GetTimestamp();
                    }
                    // Overflow throws, and any byte past the signed size aborts at once instead of
                    // filling the disk.
                    received = checked(received + count);
                    if (received > artifact.Bytes) throw new InvalidDataException("Размер пакета игры превышен.");
                    await output.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
                    transfer?.Report(received, artifact.Bytes);
                    progress?.Report(received * 100d / artifact.Bytes);
                }
                // A stream that ends short of the signed size counts as interrupted.
                if (received != artifact.Bytes) throw new InvalidDataException("Загрузка пакета игры прервана.");
            }
            // The whole file is hashed before the final permission and session checks, so a right
            // revoked during hashing leaves no package.zip.
            await SignedUpdate.VerifyFileAsync(partial, artifact, deadline.Token);
            await recheckPermission(deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            checkSession();
            // package.zip appears only after verification, so its presence means a complete,
            // verified archive.
            File.Move(partial, package);
            return new(manifest, package, artifact);
        }
        catch { if (File.Exists(partial)) File.Delete(partial); throw; }
    }
    /// <summary>
    /// Builds a delta update in a folder keyed by the release hash and returns an outcome: no
    /// signed install, no site file list, no savings, or prepared. Whole changed files are fetched
    /// as blobs; chunked files are fetched as needed ranges and assembled with local chunks.
    /// </summary>
    public async Task<DeltaPreparation> PrepareDeltaAsync(string workspace,
        SignedArtifact envelope, string bearer, string gameRoot,
        Action checkSession, Func<CancellationToken, Task> recheckPermission,
        IProgress<double> progress, CancellationToken token, ClientTransferControl transfer = null)
    {
        var artifact = VerifyGame(envelope);
        // The signed install is read only on Windows; elsewhere the result is always
        // NoSignedInstall.
        var installed = OperatingSystem.IsWindows()
            ? GameReleaseDelta.ReadInstalledOrNothing(gameRoot, _publicKey) : null;
        if (installed is null)
            return new(DeltaOutcome.NoSignedInstall, null);
        // Resets the shared stall clock so time since an earlier run does not count against this
        // one.
        Touch();
        // A signed install with no files is a first install, and the no-savings check below is
        // skipped for it.
        bool firstInstall = installed.Files.Length == 0;
        checkSession();
        await recheckPermission(token);
        checkSession();
        byte[] filesBytes = await ReadFilesAsync(bearer, artifact, token);
        if (filesBytes is null) return new(DeltaOutcome.SiteWithoutFiles, null);
        checkSession();
        var target = GameReleaseDelta.ReadTarget(filesBytes, artifact);
        // The folder name comes from the release hash, so a retry of the same release finds its
        // earlier blobs and parts.
        string downloads = DownloadsRoot(workspace), directory = DeltaDirectory(workspace, artifact);
        // A 32-hex-digit hash prefix also parses as an N-format GUID, so delta folders of other
        // releases are removed here too, along with GUID folders that have blobs.
        RemoveOtherPartialUpdates(downloads, directory);
        Directory.CreateDirectory(Path.Combine(directory, "blobs"));
        string manifest = Path.Combine(directory, "signed-package.json");
        DesktopProfileStore.AtomicWrite(manifest, JsonSerializer.Serialize(envelope, DesktopProfileStore.JsonOptions));
        await File.WriteAllBytesAsync(Path.Combine(directory, "garvira-files.json"), filesBytes, token);
        // Hashes that GameReleaseDelta.ReadMissing reports for this folder are forced into the
        // download list and rehashed below.
        var damaged = GameReleaseDelta.ReadMissing(directory).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Changed files plus the damaged ones, deduplicated by hash ignoring case, so identical
        // content is fetched once.
        var needed = GameReleaseDelta.Needed(target, installed)
            .Concat(target.Files.Where(file => damaged.Contains(file.Sha256)))
            .DistinctBy(file => file.Sha256, StringComparer.OrdinalIgnoreCase).ToList();
        // Blobs already present at full size are dropped; damaged ones are also rehashed, and
        // Ready deletes them on a mismatch.
        needed.RemoveAll(file => Ready(GameReleaseDelta.BlobPath(directory, file.Sha256), file,
            damaged.Contains(file.Sha256)));
        long total = 0, done = 0;
        object counters = new();
        // Called from concurrent downloads; done and total change under the lock, and the
        // percentage is capped at 100, with 100 reported when total is zero.
        void AddBytes(long bytes)
        {
            long current, target;
            lock (counters) { done += bytes; current = done; target = total; }
            transfer?.Report(current, target);
            progress?.Report(target == 0 ? 100 : Math.Min(100, current * 100d / target));
        }
        // DownloadBlobAsync reports a running total per file; this wrapper turns it into
        // increments so resumed bytes are counted once.
        Task DownloadTracked(GameReleaseFile file, CancellationToken cancel)
        {
            long last = 0;
            return DownloadBlobAsync(bearer, artifact, file,
                GameReleaseDelta.BlobPath(directory, file.Sha256), checkSession, recheckPermission, received =>
                {
                    long diff = received - last; last = received; AddBytes(diff);
                }, transfer, cancel);
        }
        // The chunk index is found by its fixed path and matters only when some files still need
        // downloading.
        var indexFile = target.Files.FirstOrDefault(file => file.Path == "garvira-chunks.json");
        var chunked = new List<(GameReleaseFile file, GameChunkedFile index, string local,
            Dictionary<string, GameChunk> have, List<ChunkRun> runs)>();
        if (indexFile is not null && needed.Count > 0)
        {
            // Index bytes come from any installed file with the same hash, then from a verified
            // blob in this folder, and otherwise are downloaded first.
            byte[] indexBytes = LocalCopy(gameRoot, installed, indexFile)
                ?? (Ready(GameReleaseDelta.BlobPath(directory, indexFile.Sha256), indexFile, true)
                    ? await File.ReadAllBytesAsync(GameReleaseDelta.BlobPath(directory, indexFile.Sha256), token) : null);
            if (indexBytes is null)
            {
                // Total is set to the index size so progress during this single download is
                // meaningful.
                total = indexFile.Bytes;
                await DownloadTracked(indexFile, token);
                // Removed from the list so the main pass does not fetch it again.
                needed.RemoveAll(file => file.Sha256 == indexFile.Sha256);
                indexBytes = await File.ReadAllBytesAsync(GameReleaseDelta.BlobPath(directory, indexFile.Sha256), token);
            }
            var index = GameChunks.ReadIndex(indexBytes);
            var installedIndexFile = installed.Files.FirstOrDefault(file => file.Path == "garvira-chunks.json");
            var installedBytes = installedIndexFile is null ? null : LocalCopy(gameRoot, installed, installedIndexFile);
            var installedIndex = installedBytes is null ? null : GameChunks.ReadIndex(installedBytes);
            // Iterates a copy because matched files are removed from needed inside the loop.
            foreach (var file in needed.ToArray())
            {
                // A file whose path and hash are not both in the index stays in needed and is
                // fetched whole.
                var entry = index.FirstOrDefault(entry => entry.Path == file.Path
                    && entry.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase));
                if (entry is null) continue;
                var old = installed.Files.FirstOrDefault(old => old.Path == file.Path);
                string source = old is not null ? Path.Combine(gameRoot, old.Path.Replace('/', '\\')) : "";
                // With no usable old file, every chunk is missing. A file that already has a
                // .partial blob stays in needed so the whole-file download resumes.
                if (old is null || !File.Exists(source) || new FileInfo(source).Length != old.Bytes)
                {
                    if (!File.Exists(GameReleaseDelta.BlobPath(directory, file.Sha256) + ".partial"))
                    {
                        chunked.Add((file, entry, "", new Dictionary<string, GameChunk>(StringComparer.OrdinalIgnoreCase),
                            Runs(entry.Chunks, _ => true)));
                        needed.Remove(file);
                    }
                    continue;
                }
                // Chunk hashes of the old file come from the installed index unless the old hash
                // is damaged; otherwise the file is split on the thread pool.
                var installedMatch = damaged.Contains(old.Sha256) ? null
                    : installedIndex?.FirstOrDefault(own => own.Path == old.Path
                        && own.Sha256.Equals(old.Sha256, StringComparison.OrdinalIgnoreCase))?.Chunks;
                var chunks = installedMatch ?? await Task.Run(() =>
                {
                    using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                        1024 * 1024, FileOptions.SequentialScan);
                    return GameChunks.Split(stream, token, null);
                }, token);
                var have = new Dictionary<string, GameChunk>(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first occurrence when the same chunk hash appears more than
                // once.
                foreach (var chunk in chunks) have.TryAdd(chunk.Sha256, chunk);
                var runs = Runs(entry.Chunks, chunk => !have.ContainsKey(chunk.Sha256));
                chunked.Add((file, entry, source, have, runs)); needed.Remove(file);
            }
        }
        // Run bytes include the unneeded chunks inside each span, so the total is what will
        // actually be transferred.
        total = done + needed.Sum(file => file.Bytes) + chunked.Sum(item => item.runs.Sum(run => run.Bytes));
        // If the delta would move at least as many bytes as the full archive, the folder is
        // deleted, ignoring IO and access errors, and NoSavings is returned.
        if (!firstInstall && total >= artifact.Bytes)
        {
            try { Directory.Delete(directory, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new(DeltaOutcome.NoSavings, null);
        }
        // Space is reserved for the remaining bytes plus the full sizes of the Parallel largest
        // chunked files.
        GamePackageBudget.EnsureSpace(directory, total - done + chunked.Select(item => item.file.Bytes)
            .OrderDescending().Take(Parallel).Sum());
        AddBytes(0);
        // The peer source is keyed by the hash of the installed file list and exists only when
        // UsePeers is set.
        var peers = UsePeers
            ? new Garvira.Launcher.Services.Sharing.PeerSource(_http, bearer, artifact.InstalledFilesSha256)
            : null;
        try
        {
            // The outer finally disposes the peer source whatever happens; _peers is cleared
            // earlier, when the transfers end.
            _peers = peers; _lastPeers = peers;
            using var slots = new SemaphoreSlim(Parallel);
            Exception first = null;
            // Each unit waits for one of the Parallel slots. Once an error is recorded, queued
            // work is skipped but its slot is still released. The first error is kept with
            // CompareExchange and rethrown below.
            async Task Queue(Func<CancellationToken, Task> work)
            {
                await slots.WaitAsync(token);
                try { if (Volatile.Read(ref first) is null) await work(token); }
                catch (Exception error) { Interlocked.CompareExchange(ref first, error, null); throw; }
                finally { slots.Release(); }
            }
            Task DownloadWhole(GameReleaseFile file) => Queue(cancel =>
                DownloadTracked(file, cancel));
            // Fetches every segment of every run into the parts folder, then assembles the file
            // from local and downloaded chunks. If Assemble returns false, the parts are deleted,
            // the file's size is added to total, and the whole blob is queued instead.
            async Task DownloadFile(GameReleaseFile file, GameChunkedFile index, string local,
                Dictionary<string, GameChunk> have, List<ChunkRun> runs)
            {
                string parts = GameReleaseDelta.PartsPath(directory, file.Sha256);
                Directory.CreateDirectory(parts);
                IEnumerable<ChunkRun> Segments(ChunkRun run) => SiteClientDownloadClient.Segments(run, SegmentBytes);
                await Task.WhenAll(runs.SelectMany(Segments).Select(run => Queue(cancel =>
                    DownloadRangeAsync(bearer, artifact, file, run, parts, checkSession, recheckPermission,
                        AddBytes, transfer, cancel))));
                // Once any download has failed, assembly is skipped and the recorded error
                // surfaces from the outer WhenAll.
                if (Volatile.Read(ref first) is not null) return;
                if (await Task.Run(() => GameReleaseDelta.Assemble(
                    directory, index, local, have, token), token)) return;
                Directory.Delete(parts, true); lock (counters) total += file.Bytes; await Queue(cancel => DownloadTracked(file, cancel));
            }
            try
            {
                await Task.WhenAll(needed.Select(file => DownloadWhole(file))
                    .Concat(chunked.Select(item => DownloadFile(item.file, item.index, item.local,
                        item.have, item.runs))));
            }
            catch when (first is not null && !token.IsCancellationRequested)
            {
                // Rethrows the first recorded error with its stack instead of whichever exception
                // WhenAll surfaced; when the caller cancelled, the original exception propagates.
                // The finally clears _peers either way.
                ExceptionDispatchInfo.Throw(first);
            }
            finally { _peers = null; }
            // One last permission and session check before the prepared folder is handed back.
            await recheckPermission(token);
            checkSession();
            progress?.Report(100);
            return new(DeltaOutcome.Prepared, new(manifest, directory, artifact));
        }
        finally { peers?.Dispose(); }
    }
    public static string DownloadsRoot(string workspace)
        => Path.Combine(workspace, DownloadsFolder);
    public static string DownloadsWorkspace(string workspace, string gameRoot)
    {
        try
        {
            string game = Path.GetFullPath(gameRoot);
            // Downloads go beside the game folder unless it shares the workspace's drive root;
            // D:\Games\Garvira gives D:\Games\GARVIRA Launcher. A game at a drive root, or an
            // unparsable path, falls back to the workspace.
            if (string.Equals(Path.GetPathRoot(game), Path.GetPathRoot(Path.GetFullPath(workspace)),
                StringComparison.OrdinalIgnoreCase)) return workspace;
            // Trimming the trailing separator makes a path like D:\Games\Game\ yield D:\Games as
            // its parent.
            string parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(game));
            return parent is null ? workspace : Path.Combine(parent, "GARVIRA Launcher");
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException
            or PathTooLongException) { return workspace; }
    }
    /// <summary>
    /// Fixed location under the workspace, separate from the Downloads folder.
    /// </summary>
    public static string LegacyDownloadsRoot(string workspace)
        => Path.Combine(workspace, "Desktop Shared", "updates", "downloads");
    /// <summary>
    /// Needs a hash of at least 32 characters; lowercasing maps one release to one folder whatever
    /// the hex case.
    /// </summary>
    public static string DeltaDirectory(string workspace, UpdateArtifact artifact)
        => Path.Combine(DownloadsRoot(workspace), artifact.Sha256[..32].ToLowerInvariant());
    /// <summary>
    /// Deletes sibling folders whose names parse as N-format GUIDs and that contain blobs, keeping
    /// the given folder; a folder that cannot be deleted is left for a later run.
    /// </summary>
    private static void RemoveOtherPartialUpdates(string downloads, string keep)
    {
        if (!Directory.Exists(downloads)) return;
        foreach (string old in Directory.EnumerateDirectories(downloads))
        {
            if (Path.GetFullPath(old).Equals(Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(Path.GetFileName(old), "N", out _)
                || !Directory.Exists(Path.Combine(old, "blobs"))) continue;
            try { Directory.Delete(old, true); }
            catch (IOException) { /* старая копия занята; следующая загрузка повторит удаление */ }
            catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Size is checked first; with verify the content is hashed too, and a mismatching file is
    /// deleted so it will be downloaded again.
    /// </summary>
    private static bool Ready(string path, GameReleaseFile file, bool verify)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes) return false;
        if (!verify) return true;
        using var input = File.OpenRead(path);
        if (Convert.ToHexString(SHA256.HashData(input)).Equals(file.Sha256,
            StringComparison.OrdinalIgnoreCase)) return true;
        // The stream is closed before deleting because an open handle can block the delete on
        // Windows.
        input.Close(); File.Delete(path); return false;
    }
    /// <summary>
    /// Finds an installed file with the same content hash at any path, reads it only if it is at
    /// most 16 MiB and of the recorded size, and returns its bytes only if they hash to the
    /// expected value.
    /// </summary>
    private static byte[] LocalCopy(string gameRoot, GameReleaseFiles installed, GameReleaseFile file)
    {
        var own = installed.Files.FirstOrDefault(own => own.Sha256.Equals(file.Sha256,
            StringComparison.OrdinalIgnoreCase));
        if (own is null || own.Bytes > 16 * 1024 * 1024) return null;
        string path = Path.Combine(gameRoot, own.Path.Replace('/', '\\'));
        if (!File.Exists(path) || new FileInfo(path).Length != own.Bytes) return null;
        byte[] bytes = File.ReadAllBytes(path);
        return Convert.ToHexString(SHA256.HashData(bytes)).Equals(file.Sha256,
            StringComparison.OrdinalIgnoreCase) ? bytes : null;
    }
    /// <summary>
    /// Span is a contiguous slice of the index including unneeded chunks, and Need holds the wanted
    /// offsets, so Bytes counts the whole span.
    /// </summary>
    internal sealed record ChunkRun(GameChunk[] Span, HashSet<long> Need)
    { public long Bytes => Span.Sum(chunk => chunk.Bytes); }
    /// <summary>
    /// Optional hook that replaces each computed retry delay.
    /// </summary>
    internal Func<TimeSpan, TimeSpan> BusyDelay { get; set; }
    /// <summary>
    /// How long no bytes may arrive anywhere before repeated failures end the download.
    /// </summary>
    internal TimeSpan StallLimit { get; set; } = TimeSpan.FromMinutes(5);
    private void Touch() => Interlocked.Exchange(ref _progressAt, Stopwatch.GetTimestamp());
    private bool Stalled => Stopwatch.GetElapsedTime(Interlocked.Read(ref _progressAt)) >= StallLimit;
    /// <summary>
    /// A server hint is clamped to 1 to 120 seconds. Otherwise the delay is 2^(f-1) seconds with f
    /// clamped to 1..6, capped at 30 and scaled by a random 0.5 to 1. For example, failures = 3
    /// gives 4 s, so 2 to 4 s, and failures = 10 clamps to 6, giving 32 capped to 30, so 15 to 30
    /// s.
    /// </summary>
    internal static TimeSpan Backoff(int failures, TimeSpan? retryAfter)
        => retryAfter is { } server ? TimeSpan.FromSeconds(Math.Clamp(server.TotalSeconds, 1, 120))
            : TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Clamp(failures, 1, 6) - 1))
                * (0.5 + Random.Shared.NextDouble() / 2));
    private async Task PauseAsync(int failures, TimeSpan? retryAfter, CancellationToken token)
    {
        // Because the stall clock is shared, bytes arriving in any other download keep this one
        // retrying.
        if (failures >= GiveUpFailures && Stalled) throw new DownloadUnavailableException();
        var delay = Backoff(failures, retryAfter);
        await Task.Delay(BusyDelay?.Invoke(delay) ?? delay, token);
    }
    internal bool UsePeers { get; set; } = true;
    /// <summary>Байты, полученные от участников сети в последней попытке.</summary>
    public long PeerBytes => _lastPeers is { } peers ? Interlocked.Read(ref peers.PeerBytes) : 0;
    /// <summary>
    /// Network errors, timeouts that did not come from the caller's token, and IO errors are
    /// retried; InvalidDataException never counts as transient.
    /// </summary>
    private static bool Transient(Exception error, CancellationToken token)
        => !token.IsCancellationRequested
            && error is HttpRequestException or OperationCanceledException or IOException
            && error is not InvalidDataException;
    /// <summary>
    /// Downloads one blob into target.partial, resuming across attempts, verifies its SHA-256 and
    /// moves it over target.
    /// </summary>
    private async Task DownloadBlobAsync(string bearer, UpdateArtifact artifact, GameReleaseFile file,
        string target, Action checkSession, Func<CancellationToken, Task> recheckPermission,
        Action<long> report, ClientTransferControl transfer, CancellationToken token)
    {
        string partial = target + ".partial";
        if (file.Bytes == 0)
        {
            // An empty file needs no request; its expected hash must be the hash of zero bytes.
            if (!Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty)).Equals(file.Sha256,
                StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Файл игры повреждён в списке.");
            await File.WriteAllBytesAsync(target, [], token); report(0); return;
        }
        long lastCheck = Stopwatch.GetTimestamp();
        bool fromPeer = false, allowPeer = true;
        int attempt = 1;
        long Size() => File.Exists(partial) ? new FileInfo(partial).Length : 0;
        for (; ; attempt++)
        {
            long before = Size();
            Sharing.PeerSource.Peer used = null;
            // A partial already at full size skips the network and goes straight to hashing.
            bool complete = before == file.Bytes && File.Exists(partial);
            if (!complete) try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(GamePackageBudget.DownloadTimeout(artifact));
                // OpenBlobAsync gets the current partial length and returns the response, the
                // offset its body starts at, and the peer if one served it; offset 0 recreates the
                // file, anything else appends.
                var (response, offset, peer) = await OpenBlobAsync(bearer, artifact, file,
                    File.Exists(partial) ? new FileInfo(partial).Length : 0, deadline.Token, allowPeer);
                used = peer; fromPeer |= peer != null;
                using (response)
                {
                    checkSession();
                    await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
                    await using var output = new FileStream(partial,
                        offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write,
                        FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                    var buffer = new byte[128 * 1024];
                    // Reporting the starting offset counts already resumed bytes toward progress.
                    long received = offset; report(received);
                    while (true)
                    {
                        if (transfer is not null) await transfer.WaitAsync(checkSession,
                            recheckPermission, deadline.Token);
                        int count = await ReadWithIdleTimeoutAsync(input, buffer,
                            TimeSpan.FromSeconds(30), deadline.Token);
                        if (count == 0) break;
                        checkSession();
                        if (Stopwatch.GetElapsedTime(lastCheck) >= TimeSpan.FromSeconds(10))
                        { await recheckPermission(deadline.Token); checkSession(); lastCheck = Stopwatch.GetTimestamp(); }
                        received = checked(received + count);
                        if (received > file.Bytes) throw new InvalidDataException("Размер файла игры превышен.");
                        await output.WriteAsync(buffer.AsMemory(0, count), deadline.Token);
                        if (used != null) Interlocked.Add(ref _lastPeers.PeerBytes, count);
                        Touch(); report(received);
                    }
                    // A short body is thrown as IOException so it is treated as transient and
                    // resumed.
                    if (received != file.Bytes) throw new IOException("Загрузка файла игры прервана.");
                }
            }
            catch (Exception error) when (used is not null && !token.IsCancellationRequested
                && (Transient(error, token) || error is InvalidDataException))
            {
                // The peer is reported as failed. Corrupt data also disables peers for this file
                // and discards the partial. attempt is reset and the loop retries without pausing.
                _peers?.Fail(used);
                if (error is InvalidDataException) { allowPeer = false; File.Delete(partial); }
                attempt = 0; continue;
            }
            catch (Exception error) when (Transient(error, token))
            {
                // When the partial grew this attempt, backoff restarts at one failure.
                if (Size() > before) attempt = 0;
                await PauseAsync(Math.Max(1, attempt), null, token);
                continue;
            }
            await using var verified = File.OpenRead(partial);
            // A matching hash ends the loop; otherwise the partial is deleted.
            if (Convert.ToHexString(await SHA256.HashDataAsync(verified, token))
                .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) break;
            verified.Close(); File.Delete(partial);
            // A full-size partial from an earlier run that fails its hash is simply downloaded
            // again once.
            if (complete) continue;
            // A mismatch after peer data gets one more try from the server with peers disabled;
            // any other mismatch throws.
            if (fromPeer && allowPeer) allowPeer = false; else throw new
                InvalidDataException("Файл игры повреждён при загрузке.");
        }
        File.Move(partial, target, true);
    }
    /// <summary>
    /// Fetches one segment as one stream starting at the first pending chunk and reading through
    /// the last one. Each needed chunk is hashed and saved as a file named by its offset; other
    /// chunks in between are read and discarded.
    /// </summary>
    private async Task DownloadRangeAsync(string bearer, UpdateArtifact artifact, GameReleaseFile file,
        ChunkRun run, string parts, Action checkSession, Func<CancellationToken, Task> recheckPermission,
        Action<long> report, ClientTransferControl transfer, CancellationToken token)
    {
        string Local(GameChunk chunk) => Path.Combine(parts, chunk.Offset.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        // Readiness is judged by file size only; a saved chunk file reaches its final name only
        // after its hash matched.
        bool Ready(GameChunk chunk) => File.Exists(Local(chunk))
            && new FileInfo(Local(chunk)).Length == chunk.Bytes;
        bool WantedMissing(GameChunk chunk) => run.Need.Contains(chunk.Offset) && !Ready(chunk);
        bool Missing(GameChunk chunk) => !Ready(chunk);
        long lastCheck = Stopwatch.GetTimestamp();
        // The buffer fits the largest chunk in the span, so each chunk is read into one slice.
        var buffer = new byte[run.Span.Max(chunk => chunk.Bytes)];
        var pending = run.Span.Where(WantedMissing).ToArray();
        // Unneeded span chunks and chunks saved earlier count as done. With A (10, needed), B (20,
        // unneeded) and C (30, needed, saved), this reports 50 now and 10 once A arrives, adding
        // up to run.Bytes.
        report(run.Bytes - pending.Sum(chunk => chunk.Bytes)); // what is already on disk
        bool allowPeer = true;
        int attempt = 1;
        while (true)
        {
            // Chunks saved by an earlier attempt drop out before the next request is opened.
            pending = pending.Where(Missing).ToArray();
            if (pending.Length == 0) return;
            // Used to tell whether a failed attempt still saved chunks.
            int before = pending.Length;
            Sharing.PeerSource.Peer used = null;
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(GamePackageBudget.DownloadTimeout(artifact));
                var (response, offset, peer) = await OpenBlobAsync(bearer, artifact, file,
                    pending[0].Offset, deadline.Token, allowPeer);
                used = peer;
                using (response)
                {
                    checkSession();
                    await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
                    // The body may start before the requested offset; the leading bytes are
                    // discarded in buffer-sized pieces.
                    long skip = pending[0].Offset - offset;
                    while (skip > 0)
                    {
                        await Read(buffer.AsMemory(0, (int)Math.Min(skip, buffer.Length)));
                        skip -= Math.Min(skip, buffer.Length);
                    }
                    long last = pending[^1].Offset;
                    // Every chunk between the first and last pending offsets is read, because the
                    // stream is sequential even where data is unneeded.
                    foreach (var chunk in run.Span.Where(chunk => chunk.Offset >= pending[0].Offset
                        && chunk.Offset <= last))
                    {
                        var slice = buffer.AsMemory(0, chunk.Bytes);   // await-safe: memory, not span
                        await Read(slice);
                        // A chunk that another attempt already saved is skipped instead of being
                        // hashed and written twice.
                        if (run.Need.Contains(chunk.Offset) && !Ready(chunk))
                        {
                            if (!Convert.ToHexString(SHA256.HashData(slice.Span)).Equals(
                            chunk.Sha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Часть файла игры повреждена при загрузке.");
                            string path = Local(chunk);
                            // Writing to .partial and then moving means a file at the final name
                            // is always complete.
                            await File.WriteAllBytesAsync(path + ".partial", slice.ToArray(),
                                deadline.Token);
                            File.Move(path + ".partial", path, true);
                            report(chunk.Bytes);
                        }
                    }
                    // Fills target exactly; an early end of stream throws IOException, so the
                    // attempt is retried.
                    async Task Read(Memory<byte> target)
                    {
                        while (target.Length > 0)
                        {
                            if (transfer is not null) await transfer.WaitAsync(checkSession,
                                recheckPermission, deadline.Token);
                            int count = await ReadWithIdleTimeoutAsync(input, target, TimeSpan.FromSeconds(30),
                                deadline.Token);
                            if (count == 0) throw new IOException("Загрузка части игры прервана.");
                            if (used != null) Interlocked.Add(ref _lastPeers.PeerBytes, count);
                            Touch(); checkSession();
                            if (Stopwatch.GetElapsedTime(lastCheck) >= TimeSpan.FromSeconds(10))
                            { await recheckPermission(deadline.Token); checkSession(); lastCheck = Stopwatch.GetTimestamp(); }
                            target = target[count..];
                        }
                    }
                }
                // All pending chunks in this segment were read, so the loop ends.
                break;
            }
            catch (Exception error) when (used is not null && !token.IsCancellationRequested
                && (Transient(error, token) || error is InvalidDataException))
            {
                // A failing peer is reported, and corrupt data disables peers for this segment;
                // attempt becomes 1 again after the increment below.
                _peers?.Fail(used);
                if (error is InvalidDataException) { allowPeer = false; }
                attempt = 0;
            }
            catch (Exception error) when (Transient(error, token))
            {
                // Chunks saved during the failed attempt reset the backoff.
                if (pending.Count(Missing) < before) attempt = 0;
                await PauseAsync(Math.Max(1, attempt), null, token);
            }
            attempt++;
        }
    }
    /// <summary>A stalled stream is cancelled after the idle limit instead of waiting forever.</summary>
    internal static async ValueTask<int> ReadWithIdleTimeoutAsync(
        Stream input, Memory<byte> buffer, TimeSpan idleLimit, CancellationToken token)
    {
        // A new linked source per read restarts the idle timer on each call; its cancellation
        // surfaces as OperationCanceledException, which Transient treats as retryable.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(idleLimit);
        return await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
    }
}
