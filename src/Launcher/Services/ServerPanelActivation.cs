using System.IO.Pipes;

namespace Garvira.Launcher.Services;

/// <summary>
/// Asks a running server panel (the separate program
/// <c>GARVIRA ServerPanel/dist/desktop/GARVIRA ServerPanel.exe</c>) to start the local server, as
/// its <c>--start-local</c> switch does. The panel listens on the named pipe
/// <c>GARVIRA.ServerPanel.&lt;workspace key&gt;</c>: one request line
/// <c>{"command":"start-local"}</c>, one reply line <see cref="PanelActivationReply"/>.
/// </summary>
public static class ServerPanelActivation
{
    /// <summary>
    /// Throws <see cref="TimeoutException"/> when no panel answers within the timeout, and null
    /// when the panel closes the pipe without a reply.
    /// </summary>
    public static async Task<PanelActivationReply?> RequestStartAsync(string workspace, CancellationToken token, int timeoutMs)
    {
        await using var pipe = new NamedPipeClientStream(".", ServerHostClient.PipeName("ServerPanel", workspace),
            PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeoutMs, token);
        return await ServerHostClient.ExchangeAsync<PanelActivationReply>(
            pipe, new { command = "start-local" }, timeoutMs, token);
    }
}

public sealed record PanelActivationReply(bool Accepted, string Message = "");
