/*
 * Downloads an image from an address and returns it as a frozen WPF bitmap, with a byte cap and a
 * 15-second limit on each call. The single-argument overload uses a shared client that follows no
 * redirects and keeps no cookies. An address that SafeAddress turns into null ends the call with
 * InvalidDataException before any request is sent.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace Garvira.Launcher.Services;

internal static partial class LauncherNewsImage
{
    /// <summary>
    /// The client's own timeout is infinite, so the linked 15-second token in LoadAsync is the only
    /// time limit; a 3xx response is not followed and fails at EnsureSuccessStatusCode.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// 8 MiB, that is 8,388,608 bytes.
    /// </summary>
    private const int MaximumBytes = 8 * 1024 * 1024;

    internal static Task<BitmapSource> LoadAsync(string value, CancellationToken token)
    {
        return LoadAsync(Http, value, token);
    }

    internal static async Task<BitmapSource> LoadAsync(HttpClient http, string value, CancellationToken token)
    {
        Uri address = SafeAddress(value)
            ?? throw new InvalidDataException("Недопустимое изображение.");
        using var timed = CancellationTokenSource.CreateLinkedTokenSource(token);
        timed.CancelAfter(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        using HttpResponseMessage response = await http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timed.Token);
        response.EnsureSuccessStatusCode();
        // A response without a declared length passes this check, and the running total in the
        // loop below enforces the cap instead.
        if (response.Content.Headers.ContentLength is > MaximumBytes)
            throw new InvalidDataException("Изображение слишком большое.");
        await using Stream source = await response.Content.ReadAsStreamAsync(timed.Token);
        using var memory = new MemoryStream();
        byte[] buffer = new byte[81920];
        int total = 0;
        while (await source.ReadAsync(buffer, timed.Token) is var read && read > 0)
        {
            total += read;
            // The check runs before the chunk is written, so a 9 MiB body fails on the read that
            // pushes total past 8,388,608.
            if (total > MaximumBytes)
                throw new InvalidDataException("Изображение слишком большое.");
            await memory.WriteAsync(buffer.AsMemory(0, read), timed.Token);
        }
        if (total == 0) throw new InvalidDataException("Пустое изображение.");
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, and Freeze lets the bitmap be used from
        // a thread other than the one that loaded it.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bitmap.StreamSource = new MemoryStream(memory.ToArray(), writable: false);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
