using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Garvira.Launcher.Services.Sharing;

/// <summary>
/// Download side of sharing: asks the site once for the players seeding this release and a Peer
/// Pass for it, then opens blob ranges from them the way <see cref="PeerSeeder"/> serves them
/// (<c>GET /garvira/blobs/&lt;sha256&gt;</c>, <c>Authorization: GarviraPeer &lt;pass&gt;</c>). A
/// failing peer is left out for the rest of the download; with no peer left the caller takes the
/// site.
/// </summary>
public sealed class PeerSource : IDisposable
{
    public const string PeersUri = "https://site.example/api/garvira/v1/client/peers/list?release=";

    /// <summary>Bytes received from peers; the downloader adds to it with Interlocked.</summary>
    public long PeerBytes;

    private readonly HttpClient site;
    private readonly string bearer;
    private readonly string release;
    // Peers are reached directly: no proxy, no redirects, a short connect.
    private readonly HttpClient direct = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(5),
    }) { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Lazy<Task<(string? Pass, Peer[] Peers)>> listing;
    private int next;

    public sealed class Peer(IPEndPoint endpoint)
    {
        public IPEndPoint Endpoint { get; } = endpoint;
        internal volatile bool Failed;
    }

    public PeerSource(HttpClient site, string bearer, string release)
    {
        this.site = site;
        this.bearer = bearer;
        this.release = release;
        listing = new(ListAsync);
    }

    /// <summary>Leaves the peer out of later requests. <c>null</c> (the site served) is ignored.</summary>
    public void Fail(Peer? peer)
    {
        if (peer is not null) peer.Failed = true;
    }

    /// <summary>
    /// Opens the blob from <paramref name="offset"/> at the next working peer: its response, where
    /// the body really starts, and the peer. <c>null</c> when no peer can serve it.
    /// </summary>
    public async Task<(HttpResponseMessage Response, long Offset, Peer Peer)?> OpenAsync(
        string sha256, long offset, CancellationToken token)
    {
        var (pass, peers) = await listing.Value.WaitAsync(token);
        if (pass is null) return null;
        for (int tried = 0; tried < peers.Length; tried++)
        {
            // Round robin, so parallel transfers spread over the peers.
            var peer = peers[(int)((uint)Interlocked.Increment(ref next) % peers.Length)];
            if (peer.Failed) continue;
            using var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(Uri.UriSchemeHttp,
                peer.Endpoint.Address.ToString(), peer.Endpoint.Port, "/garvira/blobs/" + sha256).Uri);
            request.Headers.Authorization = new AuthenticationHeaderValue("GarviraPeer", pass);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            HttpResponseMessage response;
            try { response = await direct.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token); }
            catch (Exception exc) when (exc is HttpRequestException
                || exc is OperationCanceledException && !token.IsCancellationRequested)
            {
                peer.Failed = true;
                continue;
            }
            if (response.StatusCode == HttpStatusCode.OK) return (response, 0, peer);
            if (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.From is { } from)
                return (response, from, peer);
            // Busy (503) is worth another try later; any other answer means this peer can't serve us.
            if (response.StatusCode != HttpStatusCode.ServiceUnavailable) peer.Failed = true;
            response.Dispose();
        }
        return null;
    }

    private async Task<(string? Pass, Peer[] Peers)> ListAsync()
    {
        try
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var request = new HttpRequestMessage(HttpMethod.Get, PeersUri + Uri.EscapeDataString(release));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var response = await site.SendAsync(request, deadline.Token);
            if (!response.IsSuccessStatusCode) return (null, []);
            using var reply = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(deadline.Token));
            // Each peer is the same shape-checked endpoint record the meeting inbox uses.
            var peers = reply.RootElement.GetProperty("peers").EnumerateArray()
                .Select(PeerMeeting.Endpoint).OfType<IPEndPoint>().Select(endpoint => new Peer(endpoint)).ToArray();
            return (peers.Length > 0 ? reply.RootElement.GetProperty("pass").GetString() : null, peers);
        }
        catch (Exception exc) when (exc is HttpRequestException or OperationCanceledException or JsonException
            or InvalidOperationException or KeyNotFoundException) { return (null, []); }
    }

    public void Dispose() => direct.Dispose();
}
