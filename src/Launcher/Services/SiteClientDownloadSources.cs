using Garvira.Desktop.Shared;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Garvira.Launcher.Services;

/// <summary>
/// Where package bytes come from besides a fresh archive download: a finished archive kept from an
/// earlier run, and single blobs from a peer or the site.
/// </summary>
public sealed partial class SiteClientDownloadClient
{
    /// <summary>
    /// A finished Downloads/&lt;guid&gt;/package.zip whose signed-package.json is this very envelope,
    /// used after its size and hash are checked again. A folder whose package fails the check is
    /// deleted. Null when there is none.
    /// </summary>
    private static async Task<PreparedUpdate?> ReuseArchiveAsync(string downloadsRoot, SignedArtifact envelope,
        UpdateArtifact artifact, CancellationToken token)
    {
        if (!Directory.Exists(downloadsRoot)) return null;
        foreach (string directory in Directory.EnumerateDirectories(downloadsRoot))
        {
            string package = Path.Combine(directory, "package.zip"), manifest = Path.Combine(directory, "signed-package.json");
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _) || !File.Exists(package)
                || !File.Exists(manifest) || new FileInfo(manifest).Length > 64 * 1024) continue;
            try
            {
                if (JsonSerializer.Deserialize<SignedArtifact>(await File.ReadAllBytesAsync(manifest, token),
                    DesktopProfileStore.JsonOptions) != envelope) continue;
            }
            catch (JsonException) { continue; }
            try
            {
                await SignedUpdate.VerifyFileAsync(package, artifact, token);
                return new(manifest, package, artifact);
            }
            catch (InvalidDataException)
            {
                try { Directory.Delete(directory, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return null;
    }

    /// <summary>
    /// A GET of one blob from offset on: from a peer when allowPeer and a peer answers, else from
    /// the site's blobs path. Offset in the result is where the body really starts: 0 when the
    /// server sent the whole blob, the requested offset for a partial answer. A timeout, 429 or 5xx
    /// throws HttpRequestException, which the callers retry; a refusal throws as CheckResponse
    /// does. A peer whose answer is unusable is marked failed and the site is asked instead.
    /// </summary>
    private async Task<(HttpResponseMessage Response, long Offset, Sharing.PeerSource.Peer? Peer)> OpenBlobAsync(
        string bearer, UpdateArtifact artifact, GameReleaseFile file, long offset, CancellationToken token,
        bool allowPeer)
    {
        if (allowPeer && _peers is { } peers
            && await peers.OpenAsync(file.Sha256.ToLowerInvariant(), offset, token) is ({ } fromPeer, _, { } peer))
        {
            try { return (fromPeer, BodyStart(fromPeer, file, offset), peer); }
            catch { fromPeer.Dispose(); peers.Fail(peer); }
        }
        string path = BlobsPath + file.Sha256.ToLowerInvariant();
        using var request = Request(path, bearer);
        request.Headers.Add("X-Garvira-Client-Release", artifact.Sha256);
        if (offset > 0) request.Headers.Range = new(offset, null);
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        try
        {
            if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                || (int)response.StatusCode >= 500)
                throw new HttpRequestException("Сервер загрузки ответил " + (int)response.StatusCode + ".", null, response.StatusCode);
            if (response.StatusCode != HttpStatusCode.PartialContent) CheckResponse(response, path);
            return (response, BodyStart(response, file, offset), null);
        }
        catch { response.Dispose(); throw; }
    }

    /// <summary>
    /// 200 carries the whole blob; 206 must start exactly at offset and name the blob's size.
    /// </summary>
    private static long BodyStart(HttpResponseMessage response, GameReleaseFile file, long offset)
    {
        if (response.StatusCode == HttpStatusCode.OK)
            return response.Content.Headers.ContentLength is { } size && size != file.Bytes
                ? throw new InvalidDataException("Размер файла игры не совпадает.") : 0;
        if (response.StatusCode != HttpStatusCode.PartialContent)
            throw new HttpRequestException("Участник сети ответил " + (int)response.StatusCode + ".", null, response.StatusCode);
        if (response.Content.Headers.ContentRange is not { From: { } from, Length: { } length } || from != offset
            || length != file.Bytes)
            throw new InvalidDataException("Некорректный диапазон файла игры.");
        return from;
    }
}
