using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvira.Launcher.Services;

/// <summary>
/// Client of the local server's host service, a separate program installed in the workspace as
/// <c>GARVIRA ServerHost/GARVIRA ServerHost.exe</c>. It listens on the named pipe
/// <c>GARVIRA.ServerHost.&lt;workspace key&gt;</c>; each connection carries one JSON request line
/// (<see cref="HostRequest"/>, camelCase) and one JSON reply line (<see cref="HostReply"/>).
/// </summary>
public sealed class ServerHostClient(string workspace)
{
    const int ConnectMilliseconds = 2000;
    const int ReplyMilliseconds = 30_000;
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static bool IsInstalled(string workspace)
        => File.Exists(Path.Combine(workspace, "GARVIRA ServerHost", "GARVIRA ServerHost.exe"));

    public Task<HostReply> StartAsync(int port, CancellationToken token)
        => SendAsync(new("start", port, false, null, null), token);

    public async Task<HostReply> SendAsync(HostRequest request, CancellationToken token)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName("ServerHost", workspace),
            PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(ConnectMilliseconds, token); }
        catch (TimeoutException) { throw new TimeoutException("Служба локального сервера не отвечает."); }
        return await ExchangeAsync<HostReply>(pipe, request, ReplyMilliseconds, token)
            ?? throw new IOException("Служба локального сервера не ответила.");
    }

    /// <summary>
    /// One pipe per workspace: the key is the start of the SHA-256 of the full workspace path,
    /// upper-cased because Windows paths ignore case.
    /// </summary>
    internal static string PipeName(string program, string workspace)
        => "GARVIRA." + program + "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant())))[..16];

    /// <summary>
    /// Writes the request as one JSON line and reads one reply line of at most 64 KiB. Null when
    /// the other side closes without a reply; <see cref="TimeoutException"/> when no reply comes
    /// within <paramref name="replyMilliseconds"/>.
    /// </summary>
    internal static async Task<T?> ExchangeAsync<T>(Stream stream, object request, int replyMilliseconds,
        CancellationToken token) where T : class
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(replyMilliseconds);
        try
        {
            byte[] line = JsonSerializer.SerializeToUtf8Bytes(request, Options);
            await stream.WriteAsync(line.Append((byte)'\n').ToArray(), deadline.Token);
            await stream.FlushAsync(deadline.Token);
            using var reply = new MemoryStream();
            byte[] buffer = new byte[4096];
            while (true)
            {
                int read = await stream.ReadAsync(buffer, deadline.Token);
                if (read == 0) break;
                int end = Array.IndexOf(buffer, (byte)'\n', 0, read);
                reply.Write(buffer, 0, end < 0 ? read : end);
                if (reply.Length > 64 * 1024) throw new InvalidDataException("Ответ локального сервера слишком большой.");
                if (end >= 0) break;
            }
            return reply.Length == 0 ? null : JsonSerializer.Deserialize<T>(reply.ToArray(), Options);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("Локальный сервер не ответил вовремя.");
        }
    }
}

public sealed record HostRequest(string Command, int Port, bool LocalPreview, string? AccessToken, string? Nickname);

/// <summary><see cref="Ticket"/> is set by an accepted "join": the signed game join ticket.</summary>
public sealed record HostReply(bool Accepted, string Message = "", string? Ticket = null);
