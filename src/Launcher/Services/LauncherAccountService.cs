/*
 * Keeps the launcher's sign-in state for one configured site origin and gates every feature that
 * needs a confirmed account. Sign-in, restore and verify post JSON to the site's auth endpoints
 * through PostAsync and parse the user with ReadAccount. They then set Current and the bearer in
 * _token. Remembered sessions and per-nickname device tokens are stored in files encrypted with
 * DPAPI for the current user. _sessionGeneration is the shared guard: SignOut and Dispose
 * increment it, and each async path captures it first and discards its result if it changed across
 * an await. Download, manifest and game-admission methods reverify, call the injected clients,
 * then recheck generation, bearer and account id before returning.
 */
using System.Net.Http;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Models;

namespace Garvira.Launcher.Services;

public sealed partial class LauncherAccountService : IDisposable
{
    /// <summary>
    /// Download client that serves the access read, the manifest and package preparation; every
    /// call here passes it the bearer captured for the current session.
    /// </summary>
    readonly SiteClientDownloadClient _downloads;
    /// <summary>
    /// Ages the cached download access with monotonic timestamps. A caller can inject its own
    /// TimeProvider; otherwise the system clock is used.
    /// </summary>
    readonly TimeProvider _accessClock;
    /// <summary>
    /// Timestamp taken when _clientAccess was last stored; ClientAccess stops reporting the cached
    /// value 15 seconds after it.
    /// </summary>
    long _clientAccessObserved;
    /// <summary>
    /// Account id the cached _clientAccess belongs to; the cache is reported only while Current
    /// carries this id.
    /// </summary>
    string? _clientAccessAccount;
    readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose releases an injected
    /// client never.
    /// </summary>
    readonly bool _ownsClient;
    readonly LauncherPresenceService? _presence;
    /// <summary>
    /// Parsed ApiOrigin. It stays null when the setting is not an absolute URI, and in that case
    /// _configurationError is also set.
    /// </summary>
    readonly Uri? _origin;
    readonly string _preferencesPath;
    readonly string _sessionPath;
    readonly string _devicePath;
    /// <summary>
    /// Non-null when the mode or the origin in settings is invalid. SignInAsync returns it as the
    /// error, and RestoreAsync will not read the saved session while it is set.
    /// </summary>
    readonly string? _configurationError;
    /// <summary>
    /// Bearer from the last successful sign-in or restore; null after sign-out, rejection or
    /// disposal.
    /// </summary>
    string? _token;
    /// <summary>
    /// Incremented by SignOut and Dispose. Async methods capture it before awaiting and treat a
    /// later mismatch as the session having ended in the meantime.
    /// </summary>
    int _sessionGeneration;
    /// <summary>
    /// Launch id of the public game preparation whose identity checks are still allowed to pass; a
    /// newer launch or the release callback clears or replaces it.
    /// </summary>
    string? _activePublicLaunchId;
    /// <summary>
    /// Admits one PreparePublicGameAsync at a time; the zero-timeout wait makes a second caller
    /// fail instead of queuing.
    /// </summary>
    readonly SemaphoreSlim _publicAdmissionPreparation = new(1, 1);

    /// <summary>
    /// Cancels every download operation whose token was linked to _clientSessionCancellation and
    /// resets the cached access to Unconfirmed. Without dispose, a fresh source replaces the old
    /// one so later downloads can link to it. With dispose, the flag is set and later calls return
    /// at once.
    /// </summary>
    void InvalidateClientDownloads(bool dispose = false)
    {
        if (_clientDownloadsDisposed) return;
        // Cancel runs before Dispose so that linked sources already created from this token
        // observe the cancellation.
        _clientSessionCancellation.Cancel();
        _clientSessionCancellation.Dispose();
        _clientAccess = ClientDownloadAccess.Unconfirmed;
        if (dispose) _clientDownloadsDisposed = true;
        else _clientSessionCancellation = new();
    }
    /// <summary>
    /// Returns the cached access only when it belongs to the current verified account and was
    /// stored in the current generation. Its age must also be from 0 up to under 15 seconds;
    /// otherwise the result is Unconfirmed. Example: a value stored at t is returned at t+14 s and
    /// becomes Unconfirmed at t+15 s.
    /// </summary>
    public ClientDownloadAccess ClientAccess => Current is {BackendVerified: true} account
        && account.Id == _clientAccessAccount
        && _clientAccessGeneration == _sessionGeneration
        && _accessClock.GetElapsedTime(_clientAccessObserved) is var age
        && age >= TimeSpan.Zero && age < TimeSpan.FromSeconds(15) ? _clientAccess : ClientDownloadAccess.Unconfirmed;
    /// <summary>
    /// Applies the same account and generation checks as ClientAccess but no age limit, so a stale
    /// last result can still be shown.
    /// </summary>
    public ClientDownloadAccess LastClientAccess => Current is not {BackendVerified: true} account
        || account.Id != _clientAccessAccount || _clientAccessGeneration != _sessionGeneration ? ClientDownloadAccess.Unconfirmed : _clientAccess;
    /// <summary>
    /// Throws InvalidOperationException unless the service is not disposed, is not in preview and
    /// uses the fixed site origin. The generation, bearer and verified account id must also all
    /// equal the values captured before an await. Download code calls it after each await and hands
    /// it over as a callback, so a sign-out or account switch aborts preparation.
    /// </summary>
    void CheckClientSession(int generation, string? bearer, string account)
    {
        if (_clientDownloadsDisposed || IsLocalPreview || _origin?.AbsoluteUri != "https://garvira.example/"
            || generation != _sessionGeneration || bearer != _token
            || Current is not {BackendVerified: true} current || current.Id != account) throw new InvalidOperationException("Аккаунт изменился. Подготовка скачивания отменена.");
    }
    /// <summary>
    /// The single shared in-flight access read. _accessReadGeneration records the generation it
    /// started in, and both fields are guarded by _accessReadLock.
    /// </summary>
    Task<ClientDownloadAccess>? _accessRead;
    int _accessReadGeneration;
    readonly object _accessReadLock = new();
    /// <summary>
    /// Linked into every download-related token; InvalidateClientDownloads cancels and replaces it
    /// whenever the session changes.
    /// </summary>
    CancellationTokenSource _clientSessionCancellation = new();
    bool _clientDownloadsDisposed;
    ClientDownloadAccess _clientAccess = ClientDownloadAccess.Unconfirmed;
    /// <summary>
    /// Starts at -1. The session generation starts at 0 and is only incremented, so nothing counts
    /// as cached until a read stores a generation.
    /// </summary>
    int _clientAccessGeneration = -1;
    /// <summary>
    /// Deduplicates concurrent access reads. While a read started in the current generation is
    /// running, callers share that task. While a read from an older generation is running, they get
    /// Unavailable without a new request. Once the earlier read has completed, the next call starts
    /// a fresh one under the lock.
    /// </summary>
    public Task<ClientDownloadAccess> ReadClientAccessAsync(CancellationToken token = default)
    {
        Task<ClientDownloadAccess> result;
        lock (_accessReadLock)
        {
            result = _accessRead;
            if (result is not null && !result.IsCompleted)
            {
                // WaitAsync cancels only this caller's wait. The shared read keeps running under
                // the first caller's token.
                result = _accessReadGeneration == _sessionGeneration
                    ? _accessRead.WaitAsync(token) : Task.FromResult(new ClientDownloadAccess(
                        ClientDownloadPermission.Unavailable, false, null, null));
            }
            else
            {
                _accessReadGeneration = _sessionGeneration;
                result = _accessRead = ReadClientAccessCoreAsync(token);
            }
        }
        return result;
    }
    /// <summary>
    /// Returns Unconfirmed without any request in preview mode, for another origin, for an
    /// unverified account or when there is no bearer. Otherwise it reads access with a token that
    /// also cancels on session invalidation. The result is stored only if the captured session
    /// still matches afterwards.
    /// </summary>
    async Task<ClientDownloadAccess> ReadClientAccessCoreAsync(CancellationToken token)
    {
        if (IsLocalPreview || _origin?.AbsoluteUri != "https://garvira.example/"
            || Current is not {BackendVerified: true} account || string.IsNullOrEmpty(_token))
        {
            return ClientDownloadAccess.Unconfirmed;
        }
        int generation = _sessionGeneration;
        string bearer = _token;
        using CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(token, _clientSessionCancellation.Token);
        try
        {
            // Cleared first so that ClientAccess reports Unconfirmed while the request runs, not
            // an older answer.
            _clientAccess = ClientDownloadAccess.Unconfirmed;
            var access = await _downloads.ReadAccessAsync(
                bearer,
                session.Token);
            // Invalidation can arrive after the response. This check and CheckClientSession keep a
            // result for an ended session out of the cache.
            session.Token.ThrowIfCancellationRequested();
            CheckClientSession(generation, bearer, account.Id);
            // Account, generation and timestamp are stored together so that the ClientAccess
            // checks all refer to this one read.
            _clientAccess = access; _clientAccessAccount = account.Id; _clientAccessGeneration = generation; _clientAccessObserved = _accessClock.GetTimestamp();
            return access;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or IOException
            or InvalidDataException or InvalidOperationException or ArgumentException or FormatException or CryptographicException)
        {
            // Any listed failure yields Unavailable, including a mismatch thrown by
            // CheckClientSession. It is cached only when the generation is unchanged, so a failure
            // after sign-out does not overwrite later state.
            if (generation == _sessionGeneration) { _clientAccess = new(ClientDownloadPermission.Unavailable, false, null, null); _clientAccessAccount = account.Id; _clientAccessGeneration = generation; _clientAccessObserved = _accessClock.GetTimestamp(); }
            return new(ClientDownloadPermission.Unavailable, false, null, null);
        }
    }
    /// <summary>
    /// Reads access, sharing any read already in flight, and throws unless downloading is
    /// permitted.
    /// </summary>
    async Task RequireClientDownloadAsync(CancellationToken token)
        => RequireClientDownload(await ReadClientAccessAsync(token));
    /// <summary>
    /// Checks three things in order: an explicit Denied, then any permission other than Allowed,
    /// then whether the build is published. Each failure throws InvalidOperationException with a
    /// user-facing message.
    /// </summary>
    static void RequireClientDownload(ClientDownloadAccess access)
    {
        if (access.Permission == ClientDownloadPermission.Denied)
            throw new InvalidOperationException("Скачивание игры для вашего аккаунта закрыто.");
        if (access.Permission != ClientDownloadPermission.Allowed)
            throw new InvalidOperationException("Не удалось проверить доступ к скачиванию. Попробуйте ещё раз.");
        if (!access.PublicationAvailable)
            throw new InvalidOperationException("Игра ещё не выложена на сайт. Скачивание откроется позже.");
    }
    /// <summary>
    /// Serves as the recheck callback during transfers. It rereads access while the result is
    /// Unavailable, for up to 18 attempts with TransferRecheckDelay between them, then applies
    /// RequireClientDownload to the last result. With the default 10 s delay that is 17 waits,
    /// about 170 s, before the final attempt throws.
    /// </summary>
    async Task RecheckClientDownloadAsync(CancellationToken token)
    {
        for (int attempt = 1; ; attempt++)
        {
            ClientDownloadAccess access = await ReadClientAccessAsync(token);
            if (access.Permission != ClientDownloadPermission.Unavailable || attempt >= 18)
            {
                RequireClientDownload(access);
                return;
            }
            await Task.Delay(TransferRecheckDelay, token);
        }
    }
    /// <summary>
    /// Settable within the assembly; only RecheckClientDownloadAsync reads it.
    /// </summary>
    internal TimeSpan TransferRecheckDelay { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Captures generation, bearer and account id before any await, requires download permission,
    /// then fetches the signed manifest. The session is checked before and after the fetch, so a
    /// manifest fetched for one session is not returned once it has changed.
    /// </summary>
    public async Task<SignedArtifact> ReadClientManifestAsync(CancellationToken token = default)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token, _clientSessionCancellation.Token);
        // Reassigning token makes every later await observe both the caller's cancellation and
        // session invalidation.
        token = session.Token;
        int generation = _sessionGeneration;
        // These values are empty when nobody is signed in. The permission read then returns
        // Unconfirmed, and RequireClientDownload throws.
        string bearer = _token ?? "", account = Current?.Id ?? "";
        await RequireClientDownloadAsync(token);
        CheckClientSession(generation, bearer, account);
        SignedArtifact manifest = await _downloads.ReadManifestAsync(bearer, token);
        token.ThrowIfCancellationRequested();
        CheckClientSession(generation, bearer, account);
        return manifest;
    }
    /// <summary>
    /// Rereads the manifest and aborts if it differs from the artifact the caller compared against
    /// earlier. It then hands the download client the bearer, a closure that rechecks the captured
    /// session between steps, and RecheckClientDownloadAsync for permission retries during the
    /// transfer.
    /// </summary>
    public async Task<PreparedUpdate> PrepareClientDownloadAsync(
        string workspace,
        SignedArtifact expected,
        IProgress<double> progress,
        CancellationToken token = default,
        ClientTransferControl? transfer = null)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token, _clientSessionCancellation.Token);
        token = session.Token;
        int generation = _sessionGeneration;
        string bearer = _token ?? "", account = Current?.Id ?? "";
        SignedArtifact current = await ReadClientManifestAsync(token);
        CheckClientSession(generation, bearer, account);
        // A manifest change between the update check and this call aborts, and the caller must
        // check for updates again.
        if (current != expected) throw new InvalidOperationException("Версия игры изменилась. Повторите проверку обновлений.");
        return await _downloads.PrepareAsync(
            workspace,
            current,
            bearer,
            () => CheckClientSession(generation, bearer, account),
            RecheckClientDownloadAsync,
            progress,
            token,
            transfer);
    }
    /// <summary>
    /// Applies the same manifest and session checks as PrepareClientDownloadAsync, but asks for a
    /// delta against the installed files under gameRoot instead of a full package.
    /// </summary>
    public async Task<DeltaPreparation> PrepareClientDeltaAsync(string workspace, string gameRoot,
        SignedArtifact expected, IProgress<double> progress, CancellationToken token = default, ClientTransferControl? transfer = null)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token, _clientSessionCancellation.Token);
        token = session.Token;
        int generation = _sessionGeneration;
        string bearer = _token ?? "", account = Current?.Id ?? "";
        SignedArtifact current = await ReadClientManifestAsync(token);
        CheckClientSession(generation, bearer, account);
        if (current != expected)
            throw new InvalidOperationException("Версия игры изменилась. Повторите проверку обновлений.");
        return await _downloads.PrepareDeltaAsync(
            workspace, current, bearer, gameRoot,
            () => CheckClientSession(generation, bearer, account),
            RecheckClientDownloadAsync, progress, token, transfer);
    }
    /// <summary>
    /// Set after a successful server sign-in or verify, or by a local preview sign-in. Cleared on
    /// sign-out, failed or transient verification, a bad saved session and disposal.
    /// </summary>
    public LauncherAccount? Current { get; private set; }
    internal HttpClient SharingHttp => _http;
    /// <summary>
    /// Exposes the bearer to sharing features only for a backend-verified account outside preview;
    /// otherwise it is null.
    /// </summary>
    internal string? SharingBearer => Current is not { BackendVerified: true } || IsLocalPreview ? null : _token;
    public bool IsLocalPreview { get; }
    public bool SavedRemember { get; private set; }
    public string SavedNickname { get; private set; } = "";
    public string ModeLabel
        => IsLocalPreview ? "ЛОКАЛЬНЫЙ ТЕСТ" : "АККАУНТ GARVIRA";
    /// <summary>
    /// Records the mode and validates the origin without throwing; any problem is kept in
    /// _configurationError. Storage file names use the first 20 hex characters of a SHA-256 over
    /// origin and mode. Each distinct origin and mode pair therefore has its own preferences,
    /// session and device files.
    /// </summary>
    public LauncherAccountService(
        AuthenticationSettings settings,
        string storageRoot,
        HttpClient? http = null,
        LauncherPresenceService? presence = null,
        SiteClientDownloadClient? downloads = null,
        TimeProvider? accessClock = null)
    {
        _presence = presence;
        IsLocalPreview = string.Equals(
            settings.Mode,
            "LocalPreview",
            StringComparison.OrdinalIgnoreCase);
        // Only LocalPreview and Server are accepted, compared case-insensitively.
        if (!IsLocalPreview && !string.Equals(
            settings.Mode,
            "Server",
            StringComparison.OrdinalIgnoreCase))
            _configurationError = "Неизвестный режим входа.";
        // The origin must be absolute HTTPS with no user info, no path beyond "/", no query and no
        // fragment. Endpoint paths can then be joined with new Uri(_origin, path).
        if (!Uri.TryCreate(settings.ApiOrigin, UriKind.Absolute, out _origin)
            || _origin.Scheme != "https" || !string.IsNullOrEmpty(_origin.UserInfo)
            || _origin.AbsolutePath != "/" || _origin.Query.Length != 0
            || _origin.Fragment.Length != 0)
            _configurationError = "Для авторизации требуется корректный HTTPS-адрес GARVIRA.";

        // The hash is taken over the raw setting strings. Of the 64 hex characters, 20 (80 bits)
        // are kept.
        string scopeHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            settings.ApiOrigin + "|" + settings.Mode))).Substring(0, 20);
        _preferencesPath = Path.Combine(storageRoot, "account-" + scopeHash + ".json");
        _sessionPath = Path.Combine(storageRoot, "account-" + scopeHash + ".dpapi");
        _devicePath = Path.Combine(storageRoot, "account-" + scopeHash + ".device.dpapi");
        _http = http ?? SiteHttp.Create(TimeSpan.FromSeconds(10));
        // A client created here is owned by this service, and Dispose releases it.
        _ownsClient = http is null;
        _downloads = downloads ?? new(_http, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==");
        _accessClock = accessClock ?? TimeProvider.System;
        // Only the remembered nickname is loaded here; the saved session is read later by
        // RestoreAsync.
        LoadPreferences();
    }

    /// <summary>
    /// Returns an AccountResult rather than throwing for expected failures. Preview mode creates a
    /// local account after length checks. Server mode posts the credentials and any saved device
    /// token. On success it stores the account and bearer, confirms presence, and saves the
    /// encrypted session and device token when remember is set. The third result value carries the
    /// server's two-factor request.
    /// </summary>
    public async Task<AccountResult> SignInAsync(
        string nickname,
        string password,
        string code,
        bool remember,
        CancellationToken token = default,
        bool trustDevice = false)
    {
        int generation = _sessionGeneration;
        if (_configurationError is not null)
            return new(null, _configurationError, false);
        if (IsLocalPreview || _origin is null)
        {
            // An existing local account is returned as is; a second local sign-in does not switch
            // it.
            if (Current is not null) return new(Current, "", false);
            // Local names must be 3–40 characters and not rejected by HostNames.IsReserved;
            // passwords must be 8–128 characters.
            if (nickname.Length is < 3 or > 40 || password.Length is < 8 or > 128 || HostNames.IsReserved(nickname))
                return new(null, "Логин от 3 до 40 символов, пароль от 8 до 128. Аккаунт Minecraft использовать нельзя.", false);
            var local = new LauncherAccount(
                "локальный-" + nickname.ToLowerInvariant(),
                nickname,
                false);
            Current = local;
            TrySavePreferences(nickname, remember);
            return new(local, "", false);
        }
        // Server mode allows names up to 191 characters and a code that is empty or 6 or 8
        // characters long.
        if (nickname.Length is < 3 or > 191 || password.Length is < 8 or > 128
            || code.Length is not (0 or 6 or 8))
            return new(null, "Проверьте формат логина, пароля или кода.", false);

        var body = new
        {
            username = nickname,
            password,
            code,
            remember,
            trust = trustDevice,
            device = IsLocalPreview ? null : ReadDeviceToken(nickname),
        };
        try
        {
            using var reply = await PostAsync(
                "/api/auth/launcher", body, token);
            // A sign-out during the request wins, and the reply is ignored.
            if (generation != _sessionGeneration)
                return new(null, "Вход отменён.", false);
            // Rate-limit and 5xx replies return the server message without touching Current or any
            // saved state.
            if (!reply.Success && reply.IsTransient) return new(null, reply.Message, false);
            var account = reply.Success ? ReadAccount(reply.Root) : null;
            // A successful reply for a different account than the one already signed in is
            // rejected instead of switching accounts.
            if (account is null || (Current is not null && Current.Id != account.Id))
                return new(null, account is null ? reply.Message : "Не удалось подтвердить текущую сессию аккаунта.",
                    reply.RequiresTwoFactor);
            Current = account;
            // ReadText gives null when the reply has no string access_token. The account is then
            // set, but no session is saved.
            _token = ReadText(reply.Root, "access_token");
            ConfirmPresence(true);
            // Preferences are written whether or not remember is set; TrySavePreferences blanks
            // the nickname when it is not.
            TrySavePreferences(nickname, remember);
            if (remember && _token is not null) SaveSession(_token);
            if (remember)
            {
                string? deviceToken = reply.Root.TryGetProperty("device_token", out var value)
                    && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                // Only device tokens that pass IsDeviceToken are stored.
                if (deviceToken is { Length: > 0 } && IsDeviceToken(deviceToken))
                    SaveDeviceToken(nickname, deviceToken);
            }
            return new(account, "", false);
        }
        catch (OperationCanceledException) when (generation != _sessionGeneration)
        { return new(null, "Вход отменён.", false); }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or IOException or InvalidDataException)
        {
            if (generation != _sessionGeneration) return new(null, "Вход отменён.", false);
            return new(null, "Не удалось связаться с аккаунтом GARVIRA. Вход закрыт.", false);
        }
    }

    /// <summary>
    /// Reloads the encrypted remembered bearer and confirms it with VerifyAsync. Any file,
    /// decryption or format problem clears the in-memory session and presence and deletes the saved
    /// file. A corrupt or foreign file is therefore not read again on the next start.
    /// </summary>
    public async Task<AccountResult> RestoreAsync(CancellationToken token = default)
    {
        int generation = _sessionGeneration;
        if (IsLocalPreview || _configurationError is not null || !File.Exists(_sessionPath))
            return new(null, "", false);
        try
        {
            // Files over 16 KiB are rejected before decryption.
            if (new FileInfo(_sessionPath).Length > 16 * 1024)
                throw new InvalidDataException("Session size exceeded.");
            byte[] data = ProtectedData.Unprotect(
                File.ReadAllBytes(_sessionPath), null, DataProtectionScope.CurrentUser);
            SavedSession? saved = JsonSerializer.Deserialize<SavedSession>(
                data, DesktopProfileStore.JsonOptions);
            // The decrypted plaintext buffer is zeroed once it has been deserialized.
            Array.Clear(data);
            // A session saved for another origin, or with a blank token or one over 128
            // characters, is handled like a corrupt file and deleted.
            if (saved is null || saved.Origin != _origin!.AbsoluteUri || string.IsNullOrWhiteSpace(saved.Token)
                || saved.Token.Length > 128)
                throw new InvalidDataException("Session scope mismatch.");
            if (generation != _sessionGeneration) return new(null, "Вход отменён.", false);
            _token = saved.Token;
            return await VerifyAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is CryptographicException or IOException or InvalidDataException
            or JsonException or UnauthorizedAccessException)
        {
            // _token is cleared first so that nothing later can reuse the rejected bearer.
            _token = null;
            Current = null;
            InvalidateClientDownloads();
            _presence?.EndSession();
            ClearSavedSession();
            return new(null, "Сохранённая сессия недоступна. Войдите снова.", false);
        }
    }

    /// <summary>
    /// Posts the bearer to the verify endpoint and refreshes Current from the reply. Transient
    /// failures clear Current but keep the bearer and the saved file, so a later verify can
    /// succeed. A definite rejection or an account id change also drops the bearer and deletes the
    /// saved session. The game-admission methods here call it before asking for tickets.
    /// </summary>
    public async Task<AccountResult> VerifyAsync(CancellationToken token = default)
    {
        int generation = _sessionGeneration;
        if (IsLocalPreview)
            return new(
                Current,
                Current is null ? "Войдите в локальный тест." : "",
                false);
        if (_token is null)
            return new(null, "Войдите в аккаунт GARVIRA.", false);
        try
        {
            using var reply = await PostAsync(
                "/api/auth/verify", new { access_token = _token }, token);
            // The result is discarded if a sign-out happened while waiting.
            if (generation != _sessionGeneration) return new(null, "Сессия завершена.", false);
            if (!reply.Success && reply.IsTransient)
            {
                // Downloads and presence stop, but _token stays, so the same bearer can be
                // verified again later.
                Current = null; InvalidateClientDownloads(); _presence?.EndSession();
                return new(null, reply.Message, false);
            }
            var account = reply.Success ? ReadAccount(reply.Root) : null;
            if (account is null || (Current is not null && Current.Id != account.Id))
            {
                Current = null;
                _token = null;
                InvalidateClientDownloads();
                _presence?.EndSession();
                ClearSavedSession();
                return new(null, reply.Success ? "Сессия не подтверждена." : reply.Message, false);
            }
            Current = account;
            // false tells the presence service this is a reconfirmation, not a new login.
            ConfirmPresence(false);
            return new(account, "", false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or IOException or InvalidDataException
            or InvalidOperationException)
        {
            // Network and parse failures behave like a transient reply: Current is cleared and the
            // bearer kept, but only while the session is unchanged.
            if (generation == _sessionGeneration) { Current = null; InvalidateClientDownloads(); _presence?.EndSession(); }
            return new(null, "Не удалось подтвердить сессию. Вход временно закрыт.", false);
        }
    }

    /// <summary>
    /// Increments the generation first, so any await in progress sees the change. It then cancels
    /// downloads, clears memory and presence, and deletes the saved session. The remembered
    /// nickname and the device tokens are kept.
    /// </summary>
    public void SignOut()
    {
        _sessionGeneration++;
        InvalidateClientDownloads();
        Current = null;
        _token = null;
        _presence?.EndSession();
        ClearSavedSession();
    }

    /// <summary>
    /// Signs out locally at once, then asks the server to invalidate the old bearer. The task gives
    /// true when there was nothing to revoke or the server replied ok:true.
    /// </summary>
    public Task<bool> SignOutAsync(CancellationToken token = default)
    {
        string? accessToken = _token;
        SignOut();
        return accessToken is null || IsLocalPreview
            ? Task.FromResult(true) : RevokeSessionAsync(accessToken, token);
    }

    /// <summary>
    /// The revocation gets at most 3 s, inside PostAsync's own 10 s limit. Any failure yields
    /// false, since local sign-out has already happened.
    /// </summary>
    async Task<bool> RevokeSessionAsync(string accessToken, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            using var reply = await PostAsync(
                "/api/auth/invalidate", new { access_token = accessToken }, deadline.Token);
            return reply.Success && reply.Root.TryGetProperty("ok", out var value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException
            or JsonException or IOException or InvalidDataException or ArgumentException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Verifies the account and asks the host process through ServerHostClient for a join ticket.
    /// It sends the bearer for a server account or the name for a local preview account, then
    /// returns the result of GameJoinCredential.WriteHandoff for that ticket.
    /// </summary>
    public async Task<string> PrepareGameCredentialAsync(
        DesktopProfileStore profiles,
        ServerSnapshot snapshot,
        CancellationToken token = default)
    {
        int generation = _sessionGeneration;
        AccountResult verified = await VerifyAsync(token);
        // Local preview accounts pass without BackendVerified; server accounts must be
        // backend-verified.
        if (generation != _sessionGeneration || !verified.Success || Current is null
            || (!IsLocalPreview && !Current.BackendVerified))
            throw new InvalidOperationException("Сервер не подтвердил аккаунт для игрового входа.");
        var client = new ServerHostClient(profiles.WorkspaceRoot);
        HostReply reply = await client.SendAsync(new(
            "join",
            0,
            IsLocalPreview,
            IsLocalPreview ? null : _token,
            IsLocalPreview ? Current.Name : null),
            token);
        // Rechecked after the host call, because a sign-out may have happened during it.
        if (generation != _sessionGeneration || Current is null)
            throw new InvalidOperationException("Вход завершён во время подготовки игры.");
        if (!reply.Accepted || string.IsNullOrEmpty(reply.Ticket))
            throw new InvalidOperationException(reply.Message);
        return GameJoinCredential.WriteHandoff(
            profiles.WorkspaceRoot,
            reply.Ticket);
    }

    /// <summary>
    /// Requires the fixed site authority and reverifies. It then joins with the bearer and a
    /// subject of the origin URI, "|" and the account id; for id 42 the subject ends in "|42". The
    /// result is dropped if the generation or account changed while joining.
    /// </summary>
    public async Task<PublicGameAdmission> PreparePublicAdmissionAsync(
        PublicAdmissionClient admission, PublicGameStatus status,
        string buildFingerprint, CancellationToken token = default)
    {
        if (IsLocalPreview || _origin?.GetLeftPart(UriPartial.Authority) != "https://garvira.example")
            throw new InvalidOperationException("Для публичного входа требуется подтверждённый аккаунт сайта GARVIRA.");
        int generation = _sessionGeneration;
        AccountResult session = await VerifyAsync(token);
        if (generation != _sessionGeneration || !session.Success || Current is not { BackendVerified: true } account || string.IsNullOrEmpty(_token))
            throw new InvalidOperationException("Аккаунт не подтверждён для публичного входа.");
        PublicGameAdmission result = await admission.JoinAsync(status, _token, buildFingerprint,
            _origin.AbsoluteUri + "|" + account.Id, token);
        if (generation != _sessionGeneration || Current?.Id != account.Id)
            throw new InvalidOperationException("Вход завершён во время подготовки игры.");
        return result;
    }

    /// <summary>
    /// Makes the same origin, verification and post-join checks as PreparePublicAdmissionAsync, for
    /// the closed admission client, without a build fingerprint.
    /// </summary>
    public async Task<ClosedGameAdmission> PrepareClosedAdmissionAsync(
        ClosedAdmissionClient admission, ClosedGameStatus status, CancellationToken token = default)
    {
        if (IsLocalPreview || _origin?.GetLeftPart(UriPartial.Authority) != "https://garvira.example")
            throw new InvalidOperationException("Для защищённого входа требуется аккаунт сайта GARVIRA.");
        int generation = _sessionGeneration;
        AccountResult session = await VerifyAsync(token);
        if (generation != _sessionGeneration || !session.Success
            || Current is not { BackendVerified: true } account || string.IsNullOrEmpty(_token))
            throw new InvalidOperationException("Аккаунт не подтверждён для игрового входа.");
        ClosedGameAdmission result = await admission.JoinAsync(
            status, _token, _origin.AbsoluteUri + "|" + account.Id, token);
        if (generation != _sessionGeneration || Current?.Id != account.Id)
            throw new InvalidOperationException("Вход завершён во время подготовки игры.");
        return result;
    }

    /// <summary>
    /// Writes a credential file for the closed admission ticket only while its Subject still names
    /// the current account. If the caller cancels or the session ends during the write, the file is
    /// deleted again before throwing.
    /// </summary>
    public async Task<string> PrepareClosedCredentialAsync(
        ClosedAdmissionClient admission, ClosedGameStatus status,
        ClosedLauncherTrust trust, string handoffRoot, CancellationToken token = default)
    {
        int generation = _sessionGeneration;
        ClosedGameAdmission ticket = await PrepareClosedAdmissionAsync(admission, status, token);
        token.ThrowIfCancellationRequested();
        if (generation != _sessionGeneration || Current is not { BackendVerified: true } account
            || ticket.Subject != _origin!.AbsoluteUri + "|" + account.Id)
            throw new InvalidOperationException("Вход завершён во время подготовки игры.");
        string path = ClosedCredentialFile.Write(handoffRoot, ticket, trust,
            ticket.Subject, DateTimeOffset.UtcNow);
        if (token.IsCancellationRequested || generation != _sessionGeneration
            || Current?.Id != account.Id)
        {
            File.Delete(path);
            // Cancellation is reported in preference to the generic message when both apply.
            token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("Вход завершён во время подготовки игры.");
        }
        return path;
    }

    /// <summary>
    /// Sends JSON to an endpoint under _origin with a 10 s limit and wraps the parsed object reply.
    /// Redirects throw, 429 returns an empty synthetic reply, and bodies over 64 KiB or non-object
    /// JSON throw InvalidDataException. The caller owns the returned Reply and must dispose it to
    /// release the JsonDocument.
    /// </summary>
    private async Task<Reply> PostAsync(
        string path,
        object body,
        CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        token = deadline.Token;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_origin!, path))
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json")
        };
        request.Headers.Accept.ParseAdd("application/json");
        // ResponseHeadersRead lets the body be streamed and size-limited below, instead of being
        // buffered whole by HttpClient.
        using var response = await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            token);
        // Any 3xx that reaches this point is refused rather than read as an authentication reply.
        if (response.StatusCode is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest)
            throw new HttpRequestException("Authentication redirects are not accepted.");
        // Rate limiting returns before the body is read; the reply's IsTransient is then true.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            return new(JsonDocument.Parse("{}"), false,
                "Слишком много попыток. Подождите перед новым входом.",
                false, response.StatusCode);
        await using Stream stream = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[8192];
        // Example: with 60 KiB already buffered, an 8 KiB chunk would make 68 KiB, which exceeds
        // 64 KiB and aborts.
        for (int read; (read = await stream.ReadAsync(chunk, token)) > 0;)
        {
            if (buffer.Length + read > 64 * 1024)
                throw new InvalidDataException("Authentication response size exceeded.");
            await buffer.WriteAsync(chunk.AsMemory(0, read), token);
        }
        var document = JsonDocument.Parse(buffer.ToArray());
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            // Disposed here because no Reply takes ownership on this path.
            document.Dispose();
            throw new InvalidDataException("Authentication reply must be an object.");
        }
        string status = ReadText(root, "status") ?? "", reason = ReadText(root, "reason") ?? "";
        // A pending second factor is detected by either code "2fa_required" or status "pending"
        // with reason "2fa".
        bool pending = ReadText(root, "code") == "2fa_required"
            || (status == "pending" && reason == "2fa");
        // Success needs a 2xx status, no pending second factor, and a status other than pending,
        // error, failed or denied; a missing status counts as empty and passes.
        bool success = response.IsSuccessStatusCode && !pending
            && status is not ("pending" or "error" or "failed" or "denied");
        string message = response.StatusCode == HttpStatusCode.TooManyRequests
            ? "Слишком много попыток. Подождите перед новым входом."
            : ReadText(root, "message") ?? "Сервер отклонил вход.";
        // Messages longer than 400 characters are replaced by the generic rejection text.
        return new(document, success, message.Length <= 400
            ? message : "Сервер отклонил вход.", pending, response.StatusCode);
    }

    /// <summary>
    /// Builds an account only from a user object whose id is a non-zero unsigned 32-bit number and
    /// whose name ("username", else "name") is non-blank, at most 191 characters and free of
    /// control characters; otherwise it returns null. Optional fields that fail their checks become
    /// null instead of rejecting the account.
    /// </summary>
    private static LauncherAccount? ReadAccount(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("user", out var user)
            || user.ValueKind != JsonValueKind.Object
            || !user.TryGetProperty("id", out var id)
            || id.ValueKind != JsonValueKind.Number
            || !id.TryGetUInt32(out uint value)
            || value == 0)
            return null;
        string? name = ReadText(user, "username") ?? ReadText(user, "name");
        string? avatar = ReadText(user, "avatar_url");
        // Avatar paths must match the site-relative pattern; any other value is dropped.
        string? avatarAddress = avatar is not null && AvatarLink().IsMatch(avatar) ? avatar : null;
        string? role = null, roleColour = null;
        if (user.TryGetProperty("role", out var roleElement)
            && roleElement.ValueKind == JsonValueKind.Object)
        {
            role = ReadText(roleElement, "name")?.Trim();
            // Role names must be 1–40 characters after trimming, with no control characters.
            if (role is not { Length: > 0 and <= 40 } || role.Any(char.IsControl)) role = null;
            string? colour = ReadText(roleElement, "color");
            roleColour = colour is not null && RoleColour().IsMatch(colour) ? colour : null;
        }
        string? animated = ReadText(user, "avatar_animated_url");
        string? animatedAddress = animated is not null && AnimatedAvatarLink().IsMatch(animated)
            ? animated : null;
        AvatarCrop? avatarCrop = null;
        // Crop values must have x and y in [0, 1) and zoom in (0.005, 1]. If any of the three
        // fails, no crop is kept.
        if (user.TryGetProperty("avatar_crop", out var crop)
            && crop.ValueKind == JsonValueKind.Object
            && crop.TryGetProperty("x", out var x) && x.TryGetDouble(out double cropX)
            && crop.TryGetProperty("y", out var y) && y.TryGetDouble(out double cropY)
            && crop.TryGetProperty("s", out var s) && s.TryGetDouble(out double cropZoom)
            && cropX is >= 0 and < 1 && cropY is >= 0 and < 1
            && cropZoom is > 0.005 and <= 1)
            avatarCrop = new(cropX, cropY, cropZoom);
        // Only the date part of created_at is kept, and years outside 2020–2100 are dropped.
        DateTime? memberSince = user.TryGetProperty("created_at", out var created)
            && created.ValueKind == JsonValueKind.String && created.TryGetDateTime(out var parsed)
            && parsed.Year is >= 2020 and <= 2100 ? parsed.Date : null;
        return !string.IsNullOrWhiteSpace(name) && name.Length <= 191 && !name.Any(char.IsControl)
            ? new(
                value.ToString(),
                name,
                true,
                avatarAddress,
                role,
                roleColour,
                memberSince,
                avatarAddress is null ? null : animatedAddress,
                avatarCrop)
            : null;
    }

    /// <summary>
    /// Accepts #RRGGBB only, for example #1A2B3C.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex RoleColour();

    /// <summary>
    /// Matches, for example, /api/avatars/42?v= followed by 12 lowercase hex digits.
    /// </summary>
    [GeneratedRegex(@"^/api/avatars/[0-9]{1,10}\?v=[0-9a-f]{12}$")]
    private static partial Regex AvatarLink();

    [GeneratedRegex(@"^/api/avatars/[0-9]{1,10}/animated\?v=[0-9a-f]{12}$")]
    private static partial Regex AnimatedAvatarLink();
    /// <summary>
    /// Size limits for static and animated avatars: 614,400 and 10,485,760 bytes.
    /// </summary>
    const int MaxAvatarBytes = 600 * 1024;
    const int MaxAnimatedAvatarBytes = 10 * 1024 * 1024;
    /// <summary>
    /// The standard PNG file signature and the "GIF8" prefix shared by GIF87a and GIF89a, compared
    /// with the first downloaded bytes.
    /// </summary>
    static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    static readonly byte[] GifSignature = "GIF8"u8.ToArray();

    /// <summary>
    /// Fetches a site-relative avatar path that matches one of the avatar patterns. The kind sets
    /// type, signature, size limit and timeout (60 s animated, 10 s otherwise). Bytes are returned
    /// only when status, content type, size and signature all match. Preview mode, other paths and
    /// any listed failure return null.
    /// </summary>
    public async Task<byte[]?> ReadAvatarAsync(string path, CancellationToken token)
    {
        bool animated = AnimatedAvatarLink().IsMatch(path);
        if (IsLocalPreview || _origin is null || (!animated && !AvatarLink().IsMatch(path)))
            return null;
        string type = animated ? "image/gif" : "image/png";
        byte[] signature = animated ? GifSignature : PngSignature;
        int limit = animated ? MaxAnimatedAvatarBytes : MaxAvatarBytes;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(animated ? 60 : 10));
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_origin, path));
            request.Headers.Accept.ParseAdd(type);
            using var reply = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (reply.StatusCode != HttpStatusCode.OK || reply.Content.Headers.ContentType?.MediaType != type
                || reply.Content.Headers.ContentLength > limit) return null;
            await using Stream content = await reply.Content.ReadAsStreamAsync(deadline.Token);
            // One byte beyond the limit is allocated, so an oversize body is caught even without
            // Content-Length: filling all limit+1 bytes fails the total <= limit check.
            byte[] bytes = new byte[limit + 1];
            int total = 0;
            while (total < bytes.Length)
            {
                int read = await content.ReadAsync(bytes.AsMemory(total), deadline.Token);
                if (read == 0) break;
                total += read;
            }
            // More than 8 bytes are required, which covers the longer PNG signature before the
            // prefix is compared.
            return total > 8 && total <= limit
                && bytes.AsSpan(0, signature.Length).SequenceEqual(signature)
                ? bytes[..total] : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException) { return null; }
    }

    /// <summary>
    /// Returns null for a non-object root, a missing property or a non-string value.
    /// </summary>
    private static string? ReadText(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Shapes stored on disk: the encrypted session, the plain preferences, and the encrypted
    /// device tokens keyed by normalised nickname.
    /// </summary>
    private sealed record SavedSession(string Origin, string Token);
    private sealed record Preferences(string Nickname, bool Remember);
    private sealed record SavedDevices(string Origin, Dictionary<string, string> Tokens);

    /// <summary>
    /// Owns the JsonDocument behind Root, and Root is usable only until Dispose.
    /// </summary>
    private sealed class Reply : IDisposable
    {
        private readonly JsonDocument _document;

        public Reply(
            JsonDocument document,
            bool success,
            string message,
            bool requiresTwoFactor,
            HttpStatusCode statusCode)
        {
            _document = document;
            Success = success;
            Message = message;
            RequiresTwoFactor = requiresTwoFactor;
            StatusCode = statusCode;
        }

        public JsonElement Root => _document.RootElement;
        public bool Success { get; }
        public string Message { get; }
        public bool RequiresTwoFactor { get; }
        /// <summary>
        /// 429 and every 5xx count as transient, so callers keep their existing state instead of
        /// treating the reply as a rejection.
        /// </summary>
        public bool IsTransient => StatusCode == HttpStatusCode.TooManyRequests || StatusCode >= HttpStatusCode.InternalServerError;
        private HttpStatusCode StatusCode { get; }

        public void Dispose() => _document.Dispose();
    }
    /// <summary>
    /// Reads the small plaintext preferences file. Only a Remember=true entry with a nickname of at
    /// most 191 characters is applied; read or parse errors leave the defaults.
    /// </summary>
    void LoadPreferences()
    {
        try
        {
            if (!File.Exists(_preferencesPath)
                || new FileInfo(_preferencesPath).Length > 4 * 1024)
                return;
            Preferences? saved = JsonSerializer.Deserialize<Preferences>(
                File.ReadAllText(_preferencesPath), DesktopProfileStore.JsonOptions);
            if (saved?.Remember == true && saved.Nickname?.Length <= 191)
            {
                SavedNickname = saved.Nickname;
                SavedRemember = true;
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Writes via DesktopProfileStore.AtomicWrite. When remember is false, the nickname is blanked
    /// on disk and in memory. Write failures are ignored and leave the in-memory values unchanged.
    /// </summary>
    void TrySavePreferences(string nickname, bool remember)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_preferencesPath)!);
            DesktopProfileStore.AtomicWrite(_preferencesPath, JsonSerializer.Serialize(
                new Preferences(remember ? nickname : "", remember)));
            SavedNickname = remember ? nickname : "";
            SavedRemember = remember;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Serializes origin and bearer, encrypts them with DPAPI for the current user, zeroes the
    /// plaintext and overwrites the session file. A failure only means the session is not
    /// remembered.
    /// </summary>
    void SaveSession(string accessToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_sessionPath)!);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(new SavedSession(
                _origin!.AbsoluteUri, accessToken));
            byte[] encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            Array.Clear(data);
            File.WriteAllBytes(_sessionPath, encrypted);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
        }
    }

    /// <summary>
    /// Accepts exactly 43 characters made of ASCII letters, digits, '-' and '_'.
    /// </summary>
    static bool IsDeviceToken(string value) => value.Length == 43
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Trims and lowercases, so " Player" and "player" share one device-token entry.
    /// </summary>
    static string DeviceKey(string nickname) => nickname.Trim().ToLowerInvariant();

    /// <summary>
    /// Decrypts the device-token file and returns at most five entries that have a key of 1–191
    /// characters and a well-formed token. A missing, oversized, foreign-origin or unreadable file
    /// gives an empty dictionary.
    /// </summary>
    Dictionary<string, string> ReadDeviceTokens()
    {
        try
        {
            if (!File.Exists(_devicePath) || new FileInfo(_devicePath).Length > 16 * 1024)
                return [];
            byte[] data = ProtectedData.Unprotect(
                File.ReadAllBytes(_devicePath), null, DataProtectionScope.CurrentUser);
            SavedDevices? saved = JsonSerializer.Deserialize<SavedDevices>(
                data, DesktopProfileStore.JsonOptions);
            Array.Clear(data);
            return saved is null || saved.Origin != _origin!.AbsoluteUri || saved.Tokens is null
                ? [] : saved.Tokens
                    .Where(pair => pair.Key.Length is > 0 and <= 191
                        && IsDeviceToken(pair.Value))
                    .Take(5)
                    .ToDictionary();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException) { return []; }
    }

    string? ReadDeviceToken(string nickname)
        => ReadDeviceTokens().TryGetValue(DeviceKey(nickname), out string? token) ? token : null;

    /// <summary>
    /// Keeps at most five tokens: it removes this nickname's entry, keeps the last four others in
    /// enumeration order, then appends the new token. Example: five tokens for other names become
    /// their last four plus this one.
    /// </summary>
    void SaveDeviceToken(string nickname, string deviceToken)
    {
        try
        {
            Dictionary<string, string> tokens = ReadDeviceTokens();
            tokens.Remove(DeviceKey(nickname));
            Dictionary<string, string> updated = tokens.TakeLast(4)
                .Append(new(DeviceKey(nickname), deviceToken)).ToDictionary();
            Directory.CreateDirectory(Path.GetDirectoryName(_devicePath)!);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(new SavedDevices(
                _origin!.AbsoluteUri, updated));
            byte[] encrypted = ProtectedData.Protect(
                data, null, DataProtectionScope.CurrentUser);
            Array.Clear(data);
            File.WriteAllBytes(_devicePath, encrypted);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    /// <summary>
    /// Deletes only the remembered bearer; preferences and device tokens stay.
    /// </summary>
    void ClearSavedSession()
    {
        try
        {
            if (File.Exists(_sessionPath)) File.Delete(_sessionPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Notifies the presence service only for a verified account with a bearer on the fixed site
    /// origin. newLogin separates a fresh sign-in from a reverification.
    /// </summary>
    void ConfirmPresence(bool newLogin)
    {
        if (!IsLocalPreview && _origin?.AbsoluteUri == "https://garvira.example/"
            && Current is { BackendVerified: true } account && _token is not null) _presence?.ConfirmSession(account.Id, _token, newLogin);
    }

    public Task StopPresenceAsync() => _presence?.StopAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Increments the generation like SignOut, so pending awaits discard their results. It then
    /// stops download cancellation for good, disposes presence, and disposes the HttpClient only
    /// when owned. Saved files are left on disk.
    /// </summary>
    public void Dispose()
    {
        _sessionGeneration++;
        Current = null;
        _token = null;
        InvalidateClientDownloads(dispose: true);
        _presence?.Dispose();
        if (_ownsClient) _http.Dispose();
    }

    /// <summary>
    /// Runs one public game launch preparation at a time. It reverifies the account and builds a
    /// launch account with a subject, generation plus one, a fresh launch id and a 15-second
    /// validity window. It then requests a ticket and compares its name with the verified name. The
    /// result carries CheckIdentity for later rechecks and a release callback; on failure the
    /// launch id is cleared here.
    /// </summary>
    public async Task<PreparedPublicGameAdmission> PreparePublicGameAsync(
        IPublicGameTicketIssuer issuer,
        Garvira.Game.Shared.Network.PublicGameV2.PublicGameClientTrustPolicy installedPolicy, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(issuer); ArgumentNullException.ThrowIfNull(installedPolicy);
        // A zero timeout makes a concurrent call throw instead of waiting.
        if (!await _publicAdmissionPreparation.WaitAsync(0, token))
            throw new InvalidOperationException("Public game preparation already active.");
        string? launchId = null;
        try
        {
            if (_clientDownloadsDisposed || IsLocalPreview || _origin?.AbsoluteUri != "https://garvira.example/"
                || Current is not { BackendVerified: true } selected || string.IsNullOrEmpty(_token))
                throw new InvalidOperationException("A verified website account is required.");
            int generation = _sessionGeneration; string bearer = _token;
            using var session = CancellationTokenSource.CreateLinkedTokenSource(token, _clientSessionCancellation.Token);
            // Taken before the source is disposed: the checks below still run after this method returns.
            CancellationToken sessionToken = session.Token;
            // Recording the new id makes CheckSession fail for any earlier preparation that still
            // holds its callbacks.
            launchId = Guid.NewGuid().ToString("N"); _activePublicLaunchId = launchId;
            var verified = await VerifyAsync(session.Token);
            // A local function over the captured snapshot. CheckIdentity, which the returned
            // object holds, can still call it after this method has returned.
            void CheckSession()
            {
                token.ThrowIfCancellationRequested(); sessionToken.ThrowIfCancellationRequested();
                if (_clientDownloadsDisposed || generation != _sessionGeneration || bearer != _token
                    || _activePublicLaunchId != launchId || Current is not { BackendVerified: true } current || current.Id != selected.Id)
                    throw new InvalidOperationException("Public launch account changed.");
            }
            CheckSession();
            // The verified account must be the one selected before the await; its name becomes the
            // expected ticket name.
            if (!verified.Success || verified.Account?.Id != selected.Id) throw new InvalidOperationException("Public launch account could not be verified.");
            string name = verified.Account.Name;
            long observed = _accessClock.GetTimestamp();
            // Example: issued at Unix time 1000 gives ValidUntil 1015. CheckIdentity then fails
            // from second 1015 on, or once the monotonic age reaches 15 s, whichever comes first.
            long issued = _accessClock.GetUtcNow().ToUnixTimeSeconds();
            var account = new Garvira.Game.Shared.Network.PublicGameV2.PublicGameVerifiedLaunchAccount("https://garvira.example/|" + selected.Id,
                generation + 1L, launchId, issued, issued + 15);
            // Adds a name comparison and both 15-second expiry checks to CheckSession.
            void CheckIdentity()
            {
                CheckSession();
                TimeSpan age = _accessClock.GetElapsedTime(observed);
                if (Current?.Name != name || age < TimeSpan.Zero || age >= TimeSpan.FromSeconds(15)
                    || _accessClock.GetUtcNow().ToUnixTimeSeconds() >= account.ValidUntil) throw new InvalidOperationException("Public launch account confirmation expired.");
            }
            string ticket = await issuer.RequestAsync(bearer, installedPolicy, account, session.Token);
            CheckIdentity();
            // The ticket is verified locally against the installed policy and launch account, and
            // its name must equal the verified name.
            if (Garvira.Game.Shared.Network.PublicGameV2.PublicGameAdmissionTicket.VerifyForClient(ticket, installedPolicy, account, _accessClock.GetUtcNow()).Claims.Name != name)
                throw new InvalidOperationException("Public launch identity differs.");
            // The release callback clears the launch id only if no newer launch has replaced it.
            return new(ticket, installedPolicy, account, _accessClock, CheckIdentity, () => { if (_activePublicLaunchId == launchId) _activePublicLaunchId = null; });
        }
        catch { if (_activePublicLaunchId == launchId) _activePublicLaunchId = null; throw; }
        finally { _publicAdmissionPreparation.Release(); }
    }

    /// <summary>
    /// Reverifies the selected account and requests a ticket for the current bearer, with a subject
    /// built from the fixed origin and the account id. It then verifies the ticket locally against
    /// the registered scope. If the grant's name differs from the verified name, the grant is
    /// disposed and rejected.
    /// </summary>
    public async Task<SiteIssuedGameGrant> PrepareSiteGameAdmissionAsync(
        ISiteGameTicketIssuer issuer,
        SiteIssuedGameTicket verifier,
        SiteRegisteredGameScope registeredScope, CancellationToken token = default)
    {
        if (IsLocalPreview || _origin?.AbsoluteUri != "https://garvira.example/"
            || Current is not { BackendVerified: true } selected || string.IsNullOrEmpty(_token))
            throw new InvalidOperationException("A verified selected website account is required.");
        int generation = _sessionGeneration; string bearer = _token;
        // Compares generation, bearer and verified account id with the snapshot taken before the
        // awaits.
        bool Same()
            => generation == _sessionGeneration && _token == bearer
                && Current is { BackendVerified: true } current && current.Id == selected.Id;
        var session = await VerifyAsync(token); token.ThrowIfCancellationRequested();
        if (!session.Success || session.Account?.Id != selected.Id || !Same())
            throw new InvalidOperationException("Website account changed before game admission.");
        string verifiedName = session.Account.Name;
        string subject = "https://garvira.example/|" + selected.Id;
        string ticket = await issuer.RequestForCurrentBearerAsync(bearer, subject, token);
        token.ThrowIfCancellationRequested();
        // The name is rechecked as well, so a rename reported by a verify during the request also
        // aborts.
        if (!Same() || Current?.Name != verifiedName)
            throw new InvalidOperationException("Website account changed during game admission.");
        var grant = verifier.Verify(ticket, registeredScope,
            subject, DateTimeOffset.UtcNow);
        if (grant.Claims.Name != verifiedName)
        {
            grant.Dispose();
            throw new InvalidOperationException("Website account name does not match game admission.");
        }
        return grant;
    }

    /// <summary>
    /// Marked Windows-only. It obtains a grant and checks that its subject and name still match the
    /// current account, then writes the credential file. If the caller cancelled or the session
    /// changed, the file is deleted before throwing. The using declaration disposes the grant on
    /// every exit.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public async Task<string> PrepareSiteGameCredentialAsync(
        ISiteGameTicketIssuer issuer, SiteIssuedGameTicket verifier,
        SiteRegisteredGameScope registeredScope,
        string handoffRoot, CancellationToken token = default)
    {
        int generation = _sessionGeneration;
        using SiteIssuedGameGrant grant = await PrepareSiteGameAdmissionAsync(
            issuer, verifier, registeredScope, token);
        token.ThrowIfCancellationRequested();
        if (generation != _sessionGeneration || Current is not { BackendVerified: true } account
            || grant.Claims.Subject != "https://garvira.example/|" + account.Id || grant.Claims.Name != account.Name)
            throw new InvalidOperationException("Website account changed before credential handoff.");
        string path = SiteGameCredentialFile.Write(
            handoffRoot, grant, verifier, registeredScope, grant.Claims.Subject, DateTimeOffset.UtcNow);
        if (token.IsCancellationRequested || generation != _sessionGeneration || Current is not { BackendVerified: true } current
            || grant.Claims.Subject != "https://garvira.example/|" + current.Id || grant.Claims.Name != current.Name)
        {
            File.Delete(path);
            token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("Website account changed during credential handoff.");
        }
        return path;
    }
}
