/*
 * Turns the admission service's status into a Russian user-facing message with a diagnostic tag
 * and caches the result. CheckAsync lets one caller at a time through a semaphore. It reuses the
 * last observation within 10 seconds of the previous check, unless that observation's
 * ValidUntilUtc has passed. Otherwise it queries the client, maps the state or the failure to a
 * message, and schedules the next check 10 seconds later.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Launcher.Services;

public sealed record PublicServerObservation(string Message, DateTimeOffset CheckedAtUtc, DateTimeOffset? ValidUntilUtc, string Diagnostic);

public sealed class PublicServerMonitor
{
    private PublicAdmissionClient _client;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private PublicServerObservation? _last;
    private DateTimeOffset _nextCheck;

    public PublicServerMonitor(PublicAdmissionClient client, Func<DateTimeOffset>? now = null)
    {
        _client = client;
        _now = now ?? (static () => DateTimeOffset.UtcNow);
    }

    public async Task<PublicServerObservation> CheckAsync(CancellationToken token = default)
    {
        await _refresh.WaitAsync(token);
        try
        {
            token.ThrowIfCancellationRequested();
            // Example: after a check at 12:00:00, a call at 12:00:05 returns the cached result
            // unless ValidUntilUtc is at or before 12:00:05.
            if (_last is not null && _now() < _nextCheck && (_last.ValidUntilUtc is null || _last.ValidUntilUtc > _now())) return _last;
            try
            {
                var status = await _client.GetStatusAsync(token);
                // Unknown states fall to the generic not-ready message.
                var message = status.State switch
                {
                    "maintenance" => "Игровой сервер на обслуживании.",
                    "offline" => "Игровой сервер выключен.",
                    "ready" => "Сервер отвечает. Допуск в игру проверяется при запуске.",
                    _ => "Игровой сервер ещё не готов к входу."
                };
                _last = new(message, _now(), status.ValidUntilUtc, "state=" + status.State);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                _last = new("Сервер не ответил вовремя. Проверка повторится автоматически.", _now(), null, "timeout");
            }
            catch (PublicAdmissionUnavailableException ex)
            {
                _last = new(ex.Message, _now(), null, "HTTP " + (int)ex.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or JsonException or ArgumentException or InvalidOperationException or CryptographicException or FormatException)
            {
                _last = new("Не удалось узнать состояние сервера.", _now(), null, "unverified-response");
            }
            // Failures wait the same 10 seconds before the next real query.
            _nextCheck = _now().AddSeconds(10);
            return _last;
        }
        finally { _refresh.Release(); }
    }
}
