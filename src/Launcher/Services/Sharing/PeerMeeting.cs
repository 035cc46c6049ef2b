using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;

namespace Garvira.Launcher.Services.Sharing;

/// <summary>
/// Peer meeting: bind a port, STUN-whoami, swap over the control channel, punch, adopt sockets.
/// Stateless over an injected HttpClient and token.
/// </summary>
public class PeerMeeting
{
    /// <summary>
    /// Default budget for one punch; both the listener and the dialer stop when it runs out.
    /// </summary>
    public static readonly TimeSpan PunchWindow = TimeSpan.FromSeconds(10);
    public const string WhoAmIPath = "/api/garvira/v1/client/peers/whoami";

    private HttpClient site;
    private Func<string?> bearer;

    public PeerMeeting(HttpClient site, Func<string?> bearer)
    {
        this.site = site;
        this.bearer = bearer;
    }

    /// <summary>Bind + listen BEFORE anything is advertised. Port 0 = ephemeral.</summary>
    public static Socket Bind(AddressFamily family, int port = 0)
    {
        Socket socket = new Socket(family, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // Needed because the listener and every dialer socket bind the same local port at
            // once; without it the second Bind fails with address in use.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // wire value: SO_REUSEADDR
            socket.Bind(new IPEndPoint(family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, port));
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>GET whoami through the port itself; point-checked host via the SocketsHttpHandler.</summary>
    public virtual async Task<IPEndPoint> WhoAmIAsync(int localPort, CancellationToken token)
    {
        SocketsHttpHandler handler = new SocketsHttpHandler
        {
            SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 },
            ConnectCallback = async (context, cancel) =>
            {
                // Only IPv4 is resolved and the first address is used, matching the IPv4 wildcard
                // bind on the next line.
                IPAddress host = (await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, AddressFamily.InterNetwork, cancel)).First();
                // Binding the probe to localPort makes the service observe the NAT mapping of the
                // very port that will be punched.
                Socket socket = Bind(AddressFamily.InterNetwork, localPort);
                try { await socket.ConnectAsync(new IPEndPoint(host, context.DnsEndPoint.Port), cancel); return new NetworkStream(socket, ownsSocket: true); }
                catch { socket.Dispose(); throw; }
            }
        };
        using HttpClient probe = new HttpClient(handler) { BaseAddress = site.BaseAddress, Timeout = TimeSpan.FromSeconds(5) };
        probe.DefaultRequestHeaders.UserAgent.ParseAdd(AppDiagnostics.UserAgent);
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, PeerMeeting.WhoAmIPath);
        System.Diagnostics.Debug.WriteLine(AppDiagnostics.MaskAuth(string.Concat(PeerMeeting.WhoAmIPath, " ", bearer() ?? "")));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer());
        using HttpResponseMessage response = await probe.SendAsync(request, token);
        // Endpoint accepts only ports 1024 to 65535 and an IPv4 or IPv6 literal; anything else
        // yields null and the throw below.
        using JsonDocument reply = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(token));
        IPEndPoint mapping = PeerMeeting.Endpoint(reply.RootElement);
        if (mapping is null) { throw new InvalidOperationException("whoami returned no valid endpoint"); }
        return mapping;
    }

    /// <summary>Exactly the shape-validated endpoint record or null — one gate for both parse sites.</summary>
    public static IPEndPoint? Endpoint(JsonElement root) =>
        root.TryGetProperty("address", out JsonElement raw) && root.TryGetProperty("port", out JsonElement port) && port.TryGetInt32(out int number)
            && number > 1023 && number < 65536 && IPAddress.TryParse(raw.GetString(), out IPAddress? address)
            && address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6
            ? new IPEndPoint(address, number)
            : null;

    /// <summary>Simultaneous open: connect the bound port until joined, or the window expires. Null when no one joined — check, then fail or relay. Sweep: every joined socket is handed to each and stays the caller's; the sweep ends when the window closes.</summary>
    public static async Task<Socket?> PunchAsync(int localPort, IPEndPoint remote, TimeSpan window, CancellationToken token, Action<Socket>? each = null)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(window);
        // Continuations run asynchronously so awaiting code never runs inline inside take on the
        // accept or dial thread.
        TaskCompletionSource<Socket> won = new TaskCompletionSource<Socket>(TaskCreationOptions.RunContinuationsAsynchronously);
        void take(Socket socket)
        {
            // In sweep mode nothing is disposed here; every socket goes to each, and won only
            // records the first.
            if (each is not null) { each(socket); won.TrySetResult(socket); } // ownership moves to the caller (sweep contract)
            else if (!won.TrySetResult(socket)) { socket.Dispose(); }
        }
        // Listener and dialers share localPort, so the remote sees the same mapped port whichever
        // side completes the connection.
        Socket listener = Bind(remote.AddressFamily, localPort);
        try
        {
            listener.Listen(4);
            Task loop = Task.Run(async () =>
            {
                while (!deadline.IsCancellationRequested)
                {
                    Socket socket;
                    try { socket = await listener.AcceptAsync(deadline.Token); }
                    catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
                    // Listener pool: conformance replaces the peer's port generation with connections arriving from the mapped IP — accepting only the advertised port can end at /offer-expired.
                    if (socket.RemoteEndPoint is IPEndPoint remoteEndPoint && (remoteEndPoint.Address.Equals(remote.Address) || (remoteEndPoint.Address.IsIPv4MappedToIPv6 && remoteEndPoint.Address.MapToIPv4().Equals(remote.Address))))
                    {
                        // Only the source address is compared, IPv4-mapped IPv6 included; the
                        // source port may differ from remote.Port.
                        take(socket);
                        if (each is null) { return; } // single-winner punch: one success decides
                    }
                    else { socket.Dispose(); }
                }
            }, CancellationToken.None);
            Task dialer = Task.Run(async () =>
            {
                while (!deadline.IsCancellationRequested && !won.Task.IsCompleted)
                {
                    // A fresh socket per attempt, since a failed connect leaves the socket
                    // unusable; ReuseAddress in Bind lets it share the port.
                    Socket socket = Bind(remote.AddressFamily, localPort);
                    try
                    {
                        using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                        attempt.CancelAfter(TimeSpan.FromSeconds(1)); // one blocked TCP SYN cannot spend the single 10 s conformance punch budget
                        await socket.ConnectAsync(remote, attempt.Token);
                        take(socket);
                        break;
                    }
                    catch (Exception exception) when (exception is OperationCanceledException or SocketException) { socket.Dispose(); }
                    // With the one second cap and this 250 ms pause, a 10 s window allows roughly
                    // eight attempts when every SYN stalls.
                    try { await Task.Delay(250, deadline.Token); } catch (OperationCanceledException) { break; }
                }
            }, CancellationToken.None);
            object? failure = null;
            Socket? result = null;
            try
            {
                try
                {
                    // sweep mode keeps the loop accepting until the window closes; single mode waits for the first winner.
                    if (each is null) { result = await won.Task.WaitAsync(deadline.Token); }
                    else { await Task.WhenAll(loop, dialer); result = null; }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { result = null; }
            }
            catch (Exception exception) { failure = exception; }
            // Cancel before disposing the listener so both loops see cancellation and exit instead
            // of retrying.
            deadline.Cancel();
            listener.Dispose(); // interrupt the pending accept
            // Waiting for both tasks means neither loop is still running or handing out sockets
            // once this method returns.
            try { await Task.WhenAll(loop, dialer); }
            catch (Exception exception) when (exception is OperationCanceledException or SocketException) { }
            if (each is null && won.Task.IsCompletedSuccessfully && token.IsCancellationRequested)
            {
                won.Task.Result.Dispose(); // a late-won socket must not leak past a caller cancellation
            }
            if (failure is not null) { if (failure is Exception infrastructure) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(infrastructure).Throw(); } throw (Exception)failure; }
            return result;
        }
        finally
        {
            listener.Dispose(); // idempotent backstop
        }
    }

    /// <summary>ACK-required control POST; a 401/403 throws AuthenticationException so the session blocks sharing.</summary>
    internal async Task<JsonDocument> CallAsync(HttpMethod method, string path, object? body, CancellationToken token)
    {
        using HttpRequestMessage request = new HttpRequestMessage(method, path);
        string value = bearer() ?? "";
        System.Diagnostics.Debug.WriteLine(Launcher.Services.AppDiagnostics.MaskAuth(string.Concat(method.Method, ' ', path, ' ', value)));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", value); // request copy only
        if (body is not null)
        {
            request.Content = System.Net.Http.Json.JsonContent.Create(body);
        }
        using HttpResponseMessage response = await site.SendAsync(request, token);
        byte[] text = await response.Content.ReadAsByteArrayAsync(token);
        // Both 401 and 403 map to AuthenticationException; every other non-2xx status becomes
        // InvalidOperationException.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            throw new AuthenticationException("tokens.ValidateTokenUnsuccessful"); // the caller distinguishes auth from infrastructure
        }
        if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
        {
            throw new InvalidOperationException(string.Concat("control POST ", path)); // the call site names the state; infrastructure always surfaces
        }
        // The caller owns the returned JsonDocument and must dispose it.
        return JsonDocument.Parse(text);
    }

    /// <summary>Exactly 32 hex characters (RFC 4122 discipline).</summary>
    internal static bool Hex32(string text) =>
        text is not null && text.Length == 32 && text.All(Uri.IsHexDigit);
}
