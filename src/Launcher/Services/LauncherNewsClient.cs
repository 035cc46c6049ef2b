/*
 * Fetches up to six news items as JSON from one fixed origin and turns each into a LauncherNews
 * record. Any deviation rejects the whole batch with InvalidDataException. ReadAsync bounds the
 * request with a five-second limit linked to the caller's token, then checks the status, final
 * URI, declared length and media type. It reads the body in 4 KB chunks, capped at 131072 bytes,
 * and parses with a depth limit of 8. Each item's strings pass a local length and
 * control-character check. Its link is resolved through SafeDestination, and its image goes
 * through LauncherNewsImage.SafeAddress.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http;

namespace Garvira.Launcher.Services;

public sealed record LauncherNews(string Title, string Summary, string DateText,
    Uri Url, string? Image, bool IsLauncherRelease = false);

public sealed class LauncherNewsClient(HttpClient http)
{
    private static readonly Uri Origin = new("https://game.example");
    /// <summary>
    /// Resolves a relative or absolute link against Origin and returns it only if it stays on
    /// https, the origin's host and port 443, with no user info. For example, "/news/1" becomes an
    /// absolute URL on the origin, while an http link or another host throws.
    /// </summary>
    public static Uri SafeDestination(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 || value.Contains('\\')
            || value.Any(char.IsControl) || !Uri.TryCreate(Origin, value, out var url)
            || url.Scheme != Uri.UriSchemeHttps || url.Host != Origin.Host
            || url.Port != 443 || url.UserInfo.Length != 0)
        {
            throw new InvalidDataException("Invalid news destination.");
        }
        return url;
    }
    public async Task<IReadOnlyList<LauncherNews>> ReadAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Either the caller's cancellation or five seconds elapsing cancels both the request and
        // the body read that follows.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        using var request = new HttpRequestMessage(HttpMethod.Get,
            new Uri(Origin, "/api/launcher/discord-news"));
        // ResponseHeadersRead lets the headers be checked before any body is buffered.
        using var response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        // A differing final request URI means the response came through a redirect, which is
        // refused.
        if (response.StatusCode != HttpStatusCode.OK
            || response.RequestMessage?.RequestUri != request.RequestUri
            || response.Content.Headers.ContentLength is > 131072
            || response.Content.Headers.ContentType?.MediaType != "application/json")
        {
            throw new InvalidDataException("News service unavailable.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var raw = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // Content-Length may be absent, so the cap is enforced again on the bytes actually
            // read. For example, 130000 bytes held plus a 4096-byte chunk throws.
            if (raw.Length + read > 131072) throw new InvalidDataException("Oversized news response.");
            raw.Write(buffer, 0, read);
        }
        using var document = JsonDocument.Parse(raw.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        if (document.RootElement.ValueKind is not JsonValueKind.Array
            || document.RootElement.GetArrayLength() > 6)
            throw new InvalidDataException("Invalid news response.");

        var result = new List<LauncherNews>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Requires the key to be a JSON string and trims it. It then rejects text longer than
            // limit or containing any control character other than tab, newline or carriage
            // return.
            string Text(string key, int limit)
            {
                if (!item.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
                    throw new InvalidDataException("Incomplete news item.");
                var text = value.GetString()!.Trim();
                if (text.Length > limit || text.Any(c => char.IsControl(c)
                    && c is not '\t' and not '\n' and not '\r'))
                    throw new InvalidDataException("Invalid news text.");
                return text;
            }
            var title = Text("title", 160);
            if (title.Length == 0) throw new InvalidDataException("Empty news title.");
            // A missing or non-string imageUrl leaves the image null rather than failing the item,
            // and a null from SafeAddress stays null.
            var image = item.TryGetProperty("imageUrl", out var imageValue)
                && imageValue.ValueKind == JsonValueKind.String
                    ? LauncherNewsImage.SafeAddress(imageValue.GetString())?.AbsoluteUri
                    : null;
            // An absent flag means an ordinary item.
            var launcherRelease = item.TryGetProperty("isLauncherRelease", out var releaseValue)
                && releaseValue.ValueKind == JsonValueKind.True;
            result.Add(new(title, Text("summary", 320), Text("dateText", 64),
                SafeDestination(Text("url", 2048)), image, launcherRelease));
        }
        return result;
    }
}
