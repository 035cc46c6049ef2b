using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Models;

namespace Garvira.Launcher.Services;

/// <summary>
/// Reads the launcher update manifest named by the settings, a file beside the launcher or an
/// https URL, and keeps the packages it offers until the next check.
/// </summary>
public sealed class LauncherUpdateChecker
{
    private const int MaximumBytes = 64 * 1024;

    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        // Each check sets its own 10-second limit through a linked token.
        Timeout = Timeout.InfiniteTimeSpan
    };

    private readonly LauncherPaths _paths;
    private readonly Uri? _address;

    public LauncherUpdateChecker(LauncherPaths paths)
    {
        _paths = paths;
        // As for packages, a plain path or file URI is read from disk and only other absolute
        // URIs are downloaded.
        if (Uri.TryCreate(paths.Settings.Updates.Manifest, UriKind.Absolute, out Uri? url) && !url.IsFile)
            _address = url;
        Source = _address?.AbsoluteUri ?? paths.UpdateManifestPath;
    }

    /// <summary>The manifest file or URL; package paths in the manifest are resolved from it.</summary>
    public string Source { get; }
    /// <summary>The signed launcher package, only while the manifest offers a newer launcher.</summary>
    public SignedArtifact? LauncherPackage { get; private set; }
    public SignedArtifact? ServerPanelPackage { get; private set; }
    /// <summary>The catalog's client package, only when it is newer than the installed client.</summary>
    public SignedArtifact? ClientPackage { get; private set; }
    /// <summary>The catalog's client package, whatever client is installed.</summary>
    public SignedArtifact? CatalogClientPackage { get; private set; }

    public async Task<LauncherUpdateResult> CheckAsync(CancellationToken token)
    {
        try
        {
            return await ReadManifestAsync(token);
        }
        catch
        {
            // A failed check leaves nothing to install, so packages of an older manifest are never
            // offered after it broke. Until then they stay, as an install may start meanwhile.
            LauncherPackage = ServerPanelPackage = ClientPackage = CatalogClientPackage = null;
            throw;
        }
    }

    private async Task<LauncherUpdateResult> ReadManifestAsync(CancellationToken token)
    {
        byte[] content = _address is null ? await ReadFileAsync(token) : await DownloadAsync(_address, token);
        LauncherUpdateManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(content, DesktopProfileStore.JsonOptions)
                ?? throw new InvalidDataException("Файл обновлений пуст.");
        }
        catch (JsonException)
        {
            throw new InvalidDataException("Файл обновлений повреждён.");
        }
        string current = _paths.CurrentVersion;
        if (!Version.TryParse(manifest.LatestVersion, out Version? latest))
            throw new InvalidDataException("Файл обновлений не содержит версию лаунчера.");
        bool updateAvailable = latest > Version.Parse(current);
        LauncherPackage = updateAvailable ? manifest.SignedPackage : null;
        ServerPanelPackage = manifest.ServerPanelPackage;
        CatalogClientPackage = manifest.ClientPackage;
        ClientPackage = manifest.ClientPackage is { } client && IsNewerThanInstalled(client) ? client : null;
        return new LauncherUpdateResult(current, manifest.LatestVersion, updateAvailable,
            updateAvailable ? "Доступна новая версия лаунчера " + manifest.LatestVersion + "." : manifest.StatusMessage,
            Source, manifest.ReleaseNotes ?? [], DateTime.Now);
    }

    /// <summary>
    /// Same rule as the player's site package: no build info, or a local version that does not
    /// parse, counts as older.
    /// </summary>
    private bool IsNewerThanInstalled(SignedArtifact client)
    {
        DesktopProfile profile = _paths.Profile;
        string? installed = ClientBuildInfo.Read(_paths.Profiles.ResolveClientRoot(profile), profile.ClientExecutable)?.Version;
        return !Version.TryParse(installed, out Version? local)
            || Version.Parse(SignedUpdate.Verify(client).Version) > local;
    }

    private async Task<byte[]> ReadFileAsync(CancellationToken token)
    {
        if (!File.Exists(Source)) throw new FileNotFoundException("Файл обновлений не найден.", Source);
        // Size is checked before reading, so an oversized manifest is never loaded.
        if (new FileInfo(Source).Length > MaximumBytes) throw new InvalidDataException("Файл обновлений слишком большой.");
        return await File.ReadAllBytesAsync(Source, token);
    }

    private static async Task<byte[]> DownloadAsync(Uri address, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using HttpResponseMessage response = await Http.GetAsync(address,
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is > MaximumBytes)
            throw new InvalidDataException("Сервер обновлений недоступен.");
        await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var raw = new MemoryStream();
        byte[] buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // The cap is enforced on the bytes received, since the declared length may be absent.
            if (raw.Length + read > MaximumBytes) throw new InvalidDataException("Файл обновлений слишком большой.");
            raw.Write(buffer, 0, read);
        }
        return raw.ToArray();
    }
}
