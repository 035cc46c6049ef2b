/*
 * Turns one status exchange with the local server into a ServerProbeResult. CheckAsync reads the
 * profile address on each call, connects and asks for status within one 1.5-second budget, and
 * maps a reply, no reply or a network failure to a result instead of an exception. Only
 * cancellation of the caller's own token propagates.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Services;

/// <summary>
/// Asks the local game server on its control channel: a TCP connection to the profile's address
/// and the given port, one request line <c>{"command":"status"}</c> and one reply line
/// <c>{"ready":true,"message":"...","protocolVersion":"...","accountJoinVersion":1}</c>. Cheap
/// enough for the 300 ms readiness polls.
/// </summary>
public sealed class LocalServerProbe(DesktopProfileStore profiles)
{
    const int TimeoutMilliseconds = 1500;

    sealed record StatusReply(bool Ready, string? Message, string? ProtocolVersion, int? AccountJoinVersion);

    public async Task<ServerProbeResult> CheckAsync(int port, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            // The connect and the exchange share this one deadline, so a slow connect leaves less
            // time for the reply.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeoutMilliseconds);
            using var client = new TcpClient();
            await client.ConnectAsync(profiles.Load().Address, port, deadline.Token);
            StatusReply? reply = await ServerHostClient.ExchangeAsync<StatusReply>(
                client.GetStream(), new { command = "status" }, TimeoutMilliseconds, deadline.Token);
            if (reply is null) return new(false, "Локальный сервер не ответил.", null, null);
            // The elapsed time runs from before the connect, so it includes connection setup as
            // well as the reply.
            return new(reply.Ready,
                reply.Message ?? (reply.Ready ? "Локальный сервер готов." : "Локальный сервер запускается."),
                new ServerSnapshot(reply.ProtocolVersion, reply.AccountJoinVersion),
                clock.Elapsed.TotalMilliseconds);
        }
        catch (Exception error) when (!token.IsCancellationRequested && error is SocketException
            or IOException or TimeoutException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // An expired deadline arrives here as OperationCanceledException or TimeoutException;
            // with the caller's token untouched, it becomes a not-ready result with no snapshot or
            // timing.
            return new(false, "Локальный сервер не отвечает.", null, null);
        }
    }
}

public sealed record ServerProbeResult(bool Ready, string Message, ServerSnapshot? Snapshot, double? ResponseMilliseconds);

public sealed record ServerSnapshot(string? ProtocolVersion, int? AccountJoinVersion);
