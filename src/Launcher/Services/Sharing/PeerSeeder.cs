/*
 * Serves the installed game's files to other players over a minimal HTTP/1.1 GET server, one file
 * per SHA-256, with each request gated by a peer pass. Start runs RunAsync, which reads the signed
 * release and its file table, binds the first free port from 18790 up, and starts the accept loop.
 * Every two minutes it refreshes the router mapping and announces the share to the site. If the
 * site reports the port unreachable, an inbox loop polls for site-arranged meetings, and punched
 * sockets are served like accepted ones. Every connection shares the eight slots and one throttle,
 * and DisposeAsync cancels the loops, waits for them and announces the stop.
 */
using Garvira.Desktop.Shared;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Formats.Asn1;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Garvira.Launcher.Services.Sharing;

/// <summary>
/// Раздаёт файлы установленного релиза по знакомому HTTP Range — clients тянут их как любое
/// другое зеркало, только хэш проверяет обязательно. Слушает 18790–18799;
/// при старте пробует открыть порт на роутере через <see cref="PortMapper"/>, каждые две минуты
/// сообщает сайту, что раздаёт и виден ли порт снаружи.
/// Bandwidth limiter — общий token bucket на 8 слотов: N клиентов делят одну и ту же скорость.
/// </summary>
public sealed class PeerSeeder : IAsyncDisposable
{
    /// <summary>
    /// First of ten candidate ports; RunAsync tries FirstPort through FirstPort + 9 in order.
    /// </summary>
    public const int FirstPort = 18790;

    /// <summary>
    /// One token for the run loop, accept loop, inbox and every meeting or connection; DisposeAsync
    /// cancels it first.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly HttpClient site;
    private readonly Func<string?> bearer;
    private readonly string gameRoot;
    private readonly Throttle throttle;
    /// <summary>
    /// At most eight connections are served at once; ServeAsync takes a slot with Wait(0), so a
    /// ninth connection gets 503 instead of waiting in line.
    /// </summary>
    private readonly SemaphoreSlim slots = new(8, 8);
    /// <summary>
    /// Keyed by the file's SHA-256 hex, case-insensitively, so a request path in upper-case hex
    /// still matches; ReadRelease replaces the whole map.
    /// </summary>
    private Dictionary<string, (string Path, long Bytes)> files = new(StringComparer.OrdinalIgnoreCase);
    private TcpListener? listener;
    private PortMapper? mapper;
    private Task? running;
    private long sent;
    /// <summary>
    /// Lower-case hash of the installed file set; stays empty until ReadRelease succeeds. Pass
    /// checks, the inbox query and announcements all use the current value.
    /// </summary>
    private string release = "";
    private readonly Func<string, bool> passCheck;
    private readonly PeerMeeting meeting;
    private Task? inbox;
    /// <summary>
    /// Last answer from AnnounceAsync: true, false, or null when there was no login or no answer.
    /// </summary>
    private bool? reachable;
    /// <summary>
    /// Number of punched connections, incremented with Interlocked from meeting callbacks.
    /// </summary>
    private int met;
    /// <summary>
    /// Written by the inbox task and read by RunAsync and Connectable, hence volatile.
    /// </summary>
    private volatile bool inboxWorks;
    /// <summary>
    /// Open file sends per remote address; an entry is removed once its count drops back to zero.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, int> sending = new();
    /// <summary>
    /// Start times of meetings taken in the last minute; TakeMeet locks on this queue itself.
    /// </summary>
    private readonly Queue<DateTime> recentMeets = new();

    /// <summary>
    /// True — достижим через интернет (сайт проверил порт снаружи) или раздача идёт через встречи;
    /// false — сайт не смог достучаться; <c>null</c> — сайт пока не ответил.
    /// </summary>
    public bool? Connectable => reachable == true || inboxWorks ? true : reachable;
    /// <summary>
    /// Read with Volatile because MeetAsync callbacks increment it on other threads.
    /// </summary>
    public int MetConnections => Volatile.Read(ref met);

    /// <summary>Сколько разных игроков забирают файлы прямо сейчас — по адресу, не по слоту.</summary>
    public int ActivePlayers => sending.Count(pair => pair.Value > 0);

    /// <summary>Как это видит человек в настройках: выключено, запускается, занят или отдано.</summary>
    public string State { get; private set; } = "Раздача запускается…";

    /// <summary>
    /// Release is still empty here; the passCheck lambda reads the field on every call, so passes
    /// are checked against whatever ReadRelease set later.
    /// </summary>
    public PeerSeeder(HttpClient site, Func<string?> bearer, string gameRoot, long bytesPerSecond)
    {
        this.site = site;
        this.bearer = bearer;
        this.gameRoot = gameRoot;
        throttle = new(bytesPerSecond);
        // Пропуск должен быть выписан на этот релиз и ещё не истечь.
        passCheck = pass => PeerPass.Valid(pass, release, DateTimeOffset.UtcNow);
        meeting = new(site, bearer);
    }

    /// <summary>Только проверка: раздача из <paramref name="files"/>, без установленной игры.</summary>
    internal PeerSeeder(Dictionary<string, (string Path, long Bytes)> files, string release,
        long bytesPerSecond, Func<string, bool> passCheck)
    {
        // The test path has no real site: bearer returns null, so AnnounceAsync never sends, and
        // the empty gameRoot keeps DisposeAsync from announcing.
        site = new();
        bearer = () => null;
        gameRoot = "";
        this.files = files;
        this.release = release;
        this.passCheck = passCheck;
        throttle = new(bytesPerSecond);
        meeting = new(site, bearer);
    }

    /// <summary>То же, но встречи идут через переданный <paramref name="meeting"/>.</summary>
    internal PeerSeeder(Dictionary<string, (string Path, long Bytes)> files, string release,
        long bytesPerSecond, Func<string, bool> passCheck, PeerMeeting meeting)
        : this(files, release, bytesPerSecond, passCheck) => this.meeting = meeting;

    /// <summary>
    /// Слушает на loopback на свободном порту, без роутера и без объявления сайту;
    /// возвращает выбранный порт.
    /// </summary>
    internal int ListenOnLoopback()
    {
        // Port 0 lets the OS pick a free port; the backlog of 32 matches the one in RunAsync.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start(32);
        listener = socket;
        Port = ((IPEndPoint)socket.LocalEndpoint).Port;
        // Setting running also makes a later Start a no-op, because Start assigns only when
        // running is null.
        running = AcceptAsync(socket, stop.Token);
        return Port;
    }

    /// <summary>Вызывается при смене состояния раздачи.</summary>
    public event Action? Changed;

    public long SentBytes => Interlocked.Read(ref sent);

    /// <summary>0 — не слушает; иначе конкретный порт 18790–18799.</summary>
    public int Port { get; private set; }

    /// <summary>0 — без ограничения.</summary>
    public long BytesPerSecond
    {
        // Throttle reads Rate at the start of each WaitAsync, so a change takes effect on the next
        // chunk of every transfer.
        get => throttle.Rate;
        set => throttle.Rate = value;
    }

    /// <summary>
    /// The ??= makes repeated calls harmless: only the first one starts RunAsync on the thread
    /// pool.
    /// </summary>
    public void Start() => running ??= Task.Run(() => RunAsync(stop.Token));

    public async ValueTask DisposeAsync()
    {
        // Order matters: cancel first, then stop the listener so a pending accept ends, then await
        // both loops. The stop announcement uses CancellationToken.None because the seeder token
        // is already cancelled, and the token source is disposed last, after nothing observes it.
        stop.Cancel();
        listener?.Stop();
        if (running is not null) try { await running; } catch (OperationCanceledException) { } catch (SocketException) { }
        if (inbox is not null) try { await inbox; } catch (OperationCanceledException) { } catch (SocketException) { }
        if (release.Length > 0 && gameRoot.Length > 0)  // тот, кто не раздавал, и сообщать ничего не должен
            await AnnounceAsync(false, Port, CancellationToken.None);
        if (mapper is not null) await mapper.DisposeAsync();
        stop.Dispose();
    }

    private void Say(string text)
    {
        // Changed handlers run on whichever pool thread called Say.
        State = text;
        Changed?.Invoke();
    }

    private async Task RunAsync(CancellationToken token)
    {
        if (!ReadRelease())
        {
            Say("Раздача недоступна: установленная игра не прошла проверку.");
            return;
        }
        // The loop ends at the first port that binds, because listener is then non-null.
        for (var port = FirstPort; port < FirstPort + 10 && listener is null; port++)
            try
            {
                // An IPv6 any-address socket with DualMode set also accepts IPv4 clients, whose
                // addresses arrive IPv4-mapped.
                var socket = new TcpListener(IPAddress.IPv6Any, port);
                // принимаем и IPv4, и IPv6 на одном сокете
                socket.Server.DualMode = true;
                socket.Start(32);
                listener = socket;
                Port = port;
            }
            catch (SocketException) { }  // занят другим игроком на этой машине — пробуем следующий
        if (listener is null)
        {
            Say("Раздача недоступна: порты 18790–18799 заняты.");
            return;
        }
        // The mapper is created only after a local port is bound, because it maps that port.
        mapper = new(Port);
        var accepted = AcceptAsync(listener, token);
        // MinValue makes the first pass map at once; after that the mapping is refreshed every 30
        // minutes. If the mapper returns null, the local port is announced instead.
        var mappedAt = DateTime.MinValue;
        int? external = null;
        while (!token.IsCancellationRequested)
        {
            if (DateTime.UtcNow - mappedAt > TimeSpan.FromMinutes(30))
            {
                external = await mapper.MapAsync(token);
                mappedAt = DateTime.UtcNow;
            }
            // Handlers are notified even when State does not change, because Connectable may have
            // changed.
            reachable = await AnnounceAsync(true, external ?? Port, token);
            Changed?.Invoke();
            // Порт снаружи не открыть — раздаём через встречи, которые устраивает сайт.
            if (reachable == false && inbox is null)
                inbox = Task.Run(() => InboxAsync(token), CancellationToken.None);
            // The four texts follow reachable and inboxWorks. Right after the inbox starts,
            // inboxWorks is still false, so the first unreachable pass shows one of the failure
            // texts. A null external port means the router refused the mapping; otherwise the
            // mapping exists but the site could not reach it.
            Say(reachable switch
            {
                true => "Раздача идёт" + (SentBytes > 0 ? $" · отдано {Size(SentBytes)}" : "") + ".",
                false when inboxWorks => "Раздача идёт через встречу на сайте" + (SentBytes > 0 ? $" · отдано {Size(SentBytes)}" : "") + ".",
                false => external is null
                    ? $"Роутер не открыл порт {Port} — раздавать не получится, скачивать у других можно."
                    : "Порт открыт на роутере, но из интернета не отвечает — раздавать не получится.",
                _ => "Сайт пока не ответил о раздаче."
            });
            // Two-minute announce cadence; cancellation leaves the loop instead of throwing.
            try { await Task.Delay(TimeSpan.FromMinutes(2), token); } catch (OperationCanceledException) { break; }
        }
        // RunAsync completes only after the accept loop has ended, so DisposeAsync waits for both.
        await accepted;
    }

    /// <summary>Читает подписанный релиз установленной игры и таблицу его файлов.</summary>
    private bool ReadRelease()
    {
        try
        {
            // Release data comes only from the files beside the installed game; any failure in the
            // chain turns into false through the catch below.
            var signedText = File.ReadAllBytes(Path.Combine(gameRoot, "garvira-release.json"));
            var envelope = JsonSerializer.Deserialize<SignedArtifact>(signedText, DesktopProfileStore.JsonOptions);
            if (envelope is null) return false;
            // The envelope is checked against the embedded public key before anything in it is
            // used.
            var artifact = SignedUpdate.Verify(envelope,
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==");
            var filesBytes = File.ReadAllBytes(Path.Combine(gameRoot, "garvira-files.json"));
            var currentRelease = GameReleaseDelta.ReadTarget(filesBytes, artifact);
            // Lower-cased so it matches pass checks and the inbox query regardless of how the
            // artifact wrote it.
            release = artifact.InstalledFilesSha256.ToLowerInvariant();
            files = new(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first path for a repeated hash; equal hashes mean equal content, so
            // either copy serves.
            foreach (var item in currentRelease.Files)
                files.TryAdd(
                    item.Sha256,
                    (Path.Combine(gameRoot, item.Path.Replace('/', Path.DirectorySeparatorChar)), item.Bytes));
            // Отдаём по кэшу прошлых проверок, даже если игру ещё не проверяли после запуска.
            VerifiedFileCache.Path ??= VerifiedFileCache.UserPath;
            return true;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException or System.Security.Cryptography.CryptographicException
            or FormatException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Ящик встреч: каждые 5 секунд забирает у сайта до четырёх встреч и на каждую идёт сам.
    /// После трёх неответов сервиса подряд ящик считается неработающим и ждёт 30 минут.
    /// </summary>
    internal async Task InboxAsync(CancellationToken token)
    {
        int silent = 0;  // неответы сервиса подряд
        while (!token.IsCancellationRequested)
        {
            TimeSpan wait;
            // Quiet turns a failed call into a null reply, which counts as one silence; the reply
            // document is disposed every round.
            using (var reply = await Quiet(meeting.CallAsync(HttpMethod.Get,
                $"/api/garvira/v1/client/peers/inbox?release={release}", null, token), token))
            {
                if (reply is null) { silent++; }
                else
                {
                    silent = 0;
                    inboxWorks = true;
                    // Any non-null reply counts as an answer and resets silence, even when it
                    // carries no meets array.
                    if (reply.RootElement.TryGetProperty("meets", out var meets)
                        && meets.ValueKind == JsonValueKind.Array)
                    {
                        // At most four entries are handled per poll, and TakeMeet still caps them
                        // at four per minute.
                        foreach (var item in meets.EnumerateArray().Take(4))
                        {
                            // Entries without a meet value that passes PeerMeeting.Hex32, or
                            // without a usable endpoint, are skipped.
                            if (!item.TryGetProperty("meet", out var meet) || !PeerMeeting.Hex32(meet.GetString())) continue;
                            var remote = PeerMeeting.Endpoint(item);
                            // потолок встреч в минуту
                            if (remote is not null && TakeMeet())
                            {
                                var name = meet.GetString()!;
                                // Each meeting runs on its own task; the poll loop does not wait
                                // for it.
                                _ = Task.Run(() => MeetAsync(name, remote, token), CancellationToken.None);
                            }
                        }
                    }
                }
            }
            // Example: three null replies in a row give a 30-minute wait, mark the inbox as not
            // working and reset the count, so three more silences are needed before the next long
            // wait.
            wait = silent >= 3 ? TimeSpan.FromMinutes(30) : TimeSpan.FromSeconds(5);
            if (silent >= 3) { inboxWorks = false; silent = 0; }
            try { await Task.Delay(wait, token); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Не больше четырёх встреч в минуту; лишние пропускаются.</summary>
    internal bool TakeMeet()
    {
        lock (recentMeets)
        {
            var now = DateTime.UtcNow;
            // Sliding one-minute window. Meets taken at 0, 10, 20 and 30 s make a fifth at 40 s
            // return false; at 61 s the first is older than a minute and is dropped, so a new one
            // is allowed.
            while (recentMeets.Count > 0 && now - recentMeets.Peek() > TimeSpan.FromMinutes(1))
                recentMeets.Dequeue();
            if (recentMeets.Count >= 4) return false;
            recentMeets.Enqueue(now);
            return true;
        }
    }

    /// <summary>
    /// Моя половинка встречи: резервирую локальный порт, узнаю у сайта, каким он виден снаружи,
    /// отвечаю на встречу и пробиваю соединение к <paramref name="remote"/>; пробитое соединение
    /// обслуживается как обычный запрос.
    /// </summary>
    internal async Task MeetAsync(string meet, IPEndPoint remote, CancellationToken token)
    {
        try
        {
            // The reserved socket stays open for the whole meeting, so the OS-chosen port stays
            // ours while the site observes it and the punch uses it.
            using var reserve = PeerMeeting.Bind(remote.AddressFamily, 0);
            var local = ((IPEndPoint)reserve.LocalEndPoint!).Port;
            // The site reports how this local port looks from outside; with no answer the meeting
            // is abandoned.
            var seen = await Quiet(meeting.WhoAmIAsync(local, token), token);
            if (seen is null) return;
            // The answer carries the external port the site saw, not the local one.
            using var answered = await Quiet(meeting.CallAsync(HttpMethod.Post,
                $"/api/garvira/v1/client/peers/meet/{meet}/answer", new { port = seen.Port }, token), token);
            if (answered is null) return;
            // Each socket the punch yields is counted and served with keep-alive on, so one
            // punched connection can carry several requests.
            await PeerMeeting.PunchAsync(local, remote, PeerMeeting.PunchWindow, token, socket =>
            {
                Interlocked.Increment(ref met);
                _ = Task.Run(() => ServeAsync(socket, true, token), CancellationToken.None);
            });
        }
        catch (Exception exc) when (exc is SocketException or IOException or ObjectDisposedException
            or OperationCanceledException) { }
    }

    /// <summary>
    /// Сообщает сайту, раздаём ли мы и на каком порту. Ответ <c>reachable</c> — смог ли сайт
    /// достучаться до порта снаружи; 403 — false; <c>null</c> — нет входа или сайт не ответил.
    /// </summary>
    private async Task<bool?> AnnounceAsync(bool share, int port, CancellationToken token)
    {
        var authorization = bearer();
        // Without a login no request is sent and the result is null ("unknown").
        if (authorization is null) return null;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // A 15-second cap on top of the caller's token, so a hung site does not stall the
            // two-minute loop.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "https://site.example/api/garvira/v1/client/peers/announce")
            {
                Content = JsonContent(new { share, release, port })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization);
            using var response = await site.SendAsync(request, deadline.Token);
            // Only 403 means false; any other failure status means null.
            if (!response.IsSuccessStatusCode) return response.StatusCode == System.Net.HttpStatusCode.Forbidden ? false : null;
            using var reply = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(deadline.Token));
            // A missing property gives false. A non-boolean value makes GetBoolean throw
            // InvalidOperationException, which the catch turns into null.
            return reply.RootElement.TryGetProperty("reachable", out var result) && result.GetBoolean();
        }
        catch (Exception exc) when (exc is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// The meeting service throws when it fails; here that counts as the silence (<c>null</c>) the
    /// inbox and the meeting expect. Cancelling the seeder itself still passes through.
    /// </summary>
    private static async Task<T?> Quiet<T>(Task<T> call, CancellationToken token) where T : class
    {
        try { return await call; }
        catch (Exception exc) when (exc is HttpRequestException or InvalidOperationException or JsonException
            or System.Security.Authentication.AuthenticationException
            || exc is OperationCanceledException && !token.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Default serializer options keep the anonymous members' names as written: share, release and
    /// port.
    /// </summary>
    private static StringContent JsonContent(object value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    private async Task AcceptAsync(TcpListener socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation, a socket error or a stopped listener ends the accept loop.
            try { client = await socket.AcceptTcpClientAsync(token); }
            catch (Exception exc) when (exc is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
            // Directly accepted connections are served without keep-alive: one request, then
            // close.
            _ = Task.Run(() => ServeAsync(client.Client, false, token), CancellationToken.None);
        }
    }

    private async Task ServeAsync(Socket client, bool keepAlive, CancellationToken token)
    {
        using (client)
        {
            // слот занят — запрос всё равно читаем: отвечаем честным 503, а не зависшим сокетом
            var busy = !slots.Wait(0);
            try
            {
                client.NoDelay = true;
                await using var stream = new NetworkStream(client);
                // игроков считаем по адресу
                var who = (client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
                if (who.IsIPv4MappedToIPv6) who = who.MapToIPv4();  // путь через v4 — тот же адрес
                // first is true only for the first request, which sets the shorter read deadline.
                // The loop ends when ServeOneAsync returns false, and after one request without
                // keep-alive.
                for (var first = true; await ServeOneAsync(stream, who, busy, keepAlive, first, token); first = false)
                    if (!keepAlive) break;
            }
            catch (Exception exc) when (exc is IOException or SocketException or OperationCanceledException
                or ObjectDisposedException or UnauthorizedAccessException) { }
            finally { if (!busy) slots.Release(); }
        }
    }

    /// <summary>
    /// Читает и отдаёт ровно один запрос; <c>false</c> — соединение дальше не использовать
    /// (ошибка, обрыв, без пропуска или неизвестный хэш).
    /// </summary>
    private async Task<bool> ServeOneAsync(NetworkStream stream, IPAddress who,
        bool busy, bool keepAlive, bool first, CancellationToken token)
    {
        // The deadline covers only reading the head; replies and the file transfer use the plain
        // token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // первый запрос ждём 10 секунд, следующие на живом соединении — 30
        deadline.CancelAfter(TimeSpan.FromSeconds(first ? 10 : 30));
        var head = await ReadHeadAsync(stream, deadline.Token);
        if (head is null) return false;
        // Example: "GET /garvira/blobs/<64 hex> HTTP/1.1" splits into exactly three parts;
        // anything else, or a method other than GET, gets 405.
        var lines = head.Split("\r\n");
        var request = lines[0].Split(' ');
        if (request.Length != 3 || request[0] != "GET")
        {
            await Plain(stream, 405, "", token);
            return false;
        }
        // The hello probe is answered without a pass and even when all slots are busy.
        if (request[1] == "/garvira/hello")
        {
            await Plain(stream, 200, "garvira-peer-1", token);
            return false;
        }
        if (busy)
        {
            await Plain(stream, 503, "", token);
            return false;
        }
        // Lines without a colon are dropped, and for a repeated header name the first value wins.
        var headers = lines.Skip(1).Select(line => line.Split(':', 2))
            .Where(pair => pair.Length == 2)
            .GroupBy(pair => pair[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First()[1].Trim(),
                StringComparer.OrdinalIgnoreCase);
        // Fifteen is the length of the "/garvira/blobs/" prefix; the rest must be exactly 64 hex
        // characters, so a query string or trailing slash gives 404.
        var sha256 = request[1].StartsWith("/garvira/blobs/", StringComparison.Ordinal)
            ? request[1][15..] : "";
        if (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
        {
            await Plain(stream, 404, "", token);
            return false;
        }
        // Twelve is the length of "GarviraPeer " including the space; the rest of the header is
        // the pass given to passCheck.
        if (!headers.TryGetValue("Authorization", out var authorization)
            || !authorization.StartsWith("GarviraPeer ", StringComparison.Ordinal) || !passCheck(authorization[12..]))
        {
            await Plain(stream, 403, "", token);
            return false;
        }
        if (!files.TryGetValue(sha256, out var file))
        {
            await Plain(stream, 404, "", token);
            return false;
        }
        // The count rises before sending and falls in finally, so ActivePlayers covers exactly the
        // transfers in progress.
        sending.AddOrUpdate(who, 1, (_, count) => count + 1);
        try
        {
            return await SendFileAsync(stream, file.Path, file.Bytes, sha256,
                headers.GetValueOrDefault("Range"), keepAlive, token);
        }
        finally
        {
            // TryRemove with a pair removes only if the value is still 0, so a send the same
            // address starts meanwhile keeps its entry.
            if (sending.AddOrUpdate(who, 0, (_, count) => count - 1) <= 0)
                sending.TryRemove(new KeyValuePair<IPAddress, int>(who, 0));
        }
    }

    /// <summary>
    /// Стримим файл кусками под ограничением скорости. Отдаём только файл, который совпадает
    /// с проверенным хэшем; иначе 404.
    /// </summary>
    private async Task<bool> SendFileAsync(NetworkStream stream, string path,
        long bytes, string sha, string? range, bool keepAlive, CancellationToken token)
    {
        // A buffer size of 1 turns off FileStream's own buffering, since reads already use 64 KiB
        // chunks. FileShare.Delete lets the game files be replaced while one is being served.
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Instead of rehashing, the file must match the table length and its handle identity must
        // be recorded in VerifiedFileCache for this hash; otherwise 404.
        if (source.Length != bytes || InstalledGameRelease.Identify(source.SafeFileHandle) is not { } identity
            || !VerifiedFileCache.Known(identity, sha))
        {
            await Plain(stream, 404, "", token);
            return false;
        }
        var start = 0L;
        var end = bytes - 1;
        if (range is not null)
        {
            // Only a single "bytes=start-end" or "bytes=start-" is accepted. A suffix like
            // "bytes=-500" or a list like "bytes=0-1,5-6" fails parsing and gets 416.
            var bounds = range.StartsWith("bytes=", StringComparison.Ordinal)
                ? range[6..].Split('-') : [];
            if (bounds.Length != 2 || !long.TryParse(bounds[0], out start) || start < 0 || start >= bytes
                || (bounds[1].Length > 0 && (!long.TryParse(bounds[1], out end) || end < start)))
            {
                await Plain(stream, 416, "", token);
                return false;
            }
            // Example: for a 1000-byte file, "bytes=900-2000" clamps end to 999, sending 100 bytes
            // with "Content-Range: bytes 900-999/1000".
            if (end >= bytes) end = bytes - 1;
        }
        var partial = range is not null;
        var remaining = end - start + 1;
        // With keep-alive the Connection header is omitted, because HTTP/1.1 connections stay open
        // by default.
        var head = $"HTTP/1.1 {(partial ? "206 Partial Content" : "200 OK")}\r\nContent-Type: application/octet-stream\r\n"
            + $"Content-Length: {remaining}\r\nCache-Control: no-store\r\n"
            + (keepAlive ? "" : "Connection: close\r\n")
            + (partial ? $"Content-Range: bytes {start}-{end}/{bytes}\r\n" : "") + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), token);
        source.Position = start;
        var buffer = new byte[65536];
        while (remaining > 0)
        {
            // Never reads past the requested range, even when it is shorter than the buffer.
            var got = await source.ReadAsync(buffer.AsMemory(
                0, (int)Math.Min(buffer.Length, remaining)), token);
            // A file shorter than its checked length ends the connection with an IOException,
            // which ServeAsync catches.
            if (got == 0) throw new IOException("short file");
            // The shared bucket is charged before writing, so all connections together stay under
            // the rate.
            await throttle.WaitAsync(got, token);
            using var writeDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each chunk gets its own 30-second write limit, so a reader that stops draining is
            // dropped.
            writeDeadline.CancelAfter(TimeSpan.FromSeconds(30));
            await stream.WriteAsync(buffer.AsMemory(0, got), writeDeadline.Token);
            Interlocked.Add(ref sent, got);
            remaining -= got;
        }
        // Returns true only for keep-alive connections, so the caller reads the next request on
        // them.
        return keepAlive;
    }

    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken token)
    {
        // A head longer than 8 KiB without a blank line ends with null.
        var buffer = new byte[8192];
        var used = 0;
        while (used < buffer.Length)
        {
            var got = await stream.ReadAsync(buffer.AsMemory(used), token);
            // The peer closed before a complete head, so null.
            if (got == 0) return null;
            used += got;
            // The whole buffer is decoded again after each read, so a terminator split across two
            // reads is still found; the blank line is not included in the result.
            var text = Encoding.ASCII.GetString(buffer, 0, used);
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return text[..end];
        }
        return null;
    }

    private static Task Plain(NetworkStream stream, int status, string body, CancellationToken token)
    {
        // Any status without its own text, such as 503, is labelled "Busy".
        var reason = status switch { 200 => "OK", 403 => "Forbidden", 404 => "Not Found",
            405 => "Method Not Allowed", 416 => "Range Not Satisfiable", _ => "Busy" };
        // Body length in characters equals its byte count because it is sent as ASCII; every plain
        // reply closes the connection, and callers stop after sending it.
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\n"
            + $"Cache-Control: no-store\r\nConnection: close\r\n\r\n{body}";
        return stream.WriteAsync(Encoding.ASCII.GetBytes(head), token).AsTask();
    }

    /// <summary>
    /// Below 1 GiB the size shows as whole megabytes, otherwise as gigabytes with one decimal and a
    /// ru-RU comma: 524,288,000 bytes gives "500 МБ", 1,610,612,736 gives "1,5 ГБ".
    /// </summary>
    internal static string Size(long bytes) => bytes < 1 << 30
        ? (bytes / 1_048_576.0).ToString("0", CultureInfo.GetCultureInfo("ru-RU")) + " МБ"
        : (bytes / 1_073_741_824.0).ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " ГБ";

    /// <summary>
    /// Общий на все соединения ограничитель скорости: token bucket с запасом не больше
    /// одной секунды раздачи.
    /// </summary>
    private sealed class Throttle(long rate)
    {
        /// <summary>
        /// All connections queue on one gate, so the bucket is updated by one caller at a time and
        /// a sleeping caller holds back the others.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        /// <summary>
        /// Bytes that may be sent now, capped at one second of the rate.
        /// </summary>
        private double allowance;
        private long last = Stopwatch.GetTimestamp();

        public long Rate { get; set; } = rate;

        /// <summary>Отработает <paramref name="bytes"/> со сносной паузой.</summary>
        public async Task WaitAsync(int bytes, CancellationToken token)
        {
            // The rate is read once, so a change made mid-call applies from the next call.
            var rate = Rate;
            if (rate <= 0) return;
            await gate.WaitAsync(token);
            try
            {
                var now = Stopwatch.GetTimestamp();
                // Refill equals elapsed seconds times the rate. Example: at 1,000,000 B/s with an
                // empty bucket, a 65,536-byte chunk waits about 0.066 s.
                allowance = Math.Min(rate, allowance + Stopwatch.GetElapsedTime(last, now).TotalSeconds * rate);
                last = now;
                if (allowance < bytes)
                {
                    await Task.Delay(TimeSpan.FromSeconds((bytes - allowance) / rate), token);
                    now = Stopwatch.GetTimestamp();
                    // The refill after the sleep covers the deficit, and the subtraction below
                    // brings the bucket back near zero.
                    allowance += Stopwatch.GetElapsedTime(last, now).TotalSeconds * rate;
                    last = now;
                }
                // The allowance can dip slightly below zero after a short sleep; the next call's
                // refill makes up for it.
                allowance -= bytes;
            }
            finally { gate.Release(); }
        }
    }
}
