/*
 * Tests launcher services that run without a UI: settings discovery, the site's download refusal,
 * the install progress file, the news list and the support report. Each test works in its own
 * temporary folder, and Dispose deletes the launcher state folder and then the folder itself. The
 * nested Site handler answers by request path and returns 404 with an empty body for any other
 * path.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Models;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Launcher;

/// <summary>
/// Launcher jobs that run without WPF: reading the settings file, the site's download refusal
/// reaching the account, the install progress file the helper writes, the news list and the support report. Each test works in its
/// own temporary folder; the site is a handler the test supplies.
/// </summary>
public sealed class LauncherCoreTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("garvira-launcher-").FullName;

    public void Dispose()
    {
        // Discover gives a folder without "Desktop Shared" its state folder under local application data.
        Directory.Delete(LauncherUpdateLayout.StateRoot(_root), true);
        // The state folder is deleted first, so a missing state folder makes Dispose throw before
        // the root is removed.
        Directory.Delete(_root, true);
    }

    [Fact]
    public void DiscoverReadsTheSettingsFileIncludingAuthentication()
    {
        // Manifest is empty here, so the update manifest path falls back to launcher.version.json
        // in the root, and game downloads stay off even with PlayerInstallation true.
        File.WriteAllText(Path.Combine(_root, "launcher.settings.json"), """
            {"PlayerInstallation":true,"Authentication":{"Mode":"LocalPreview","ApiOrigin":"https://preview.example/"},"Updates":{"Manifest":"","CheckIntervalSeconds":60}}
            """);

        LauncherPaths paths = LauncherPaths.Discover(_root);

        Assert.Null(paths.SettingsWarning);
        Assert.True(paths.Settings.PlayerInstallation);
        Assert.False(paths.GameDownloadsEnabled);
        Assert.Equal("LocalPreview", paths.Settings.Authentication.Mode);
        Assert.Equal("https://preview.example/", paths.Settings.Authentication.ApiOrigin);
        Assert.Equal(Path.Combine(_root, "launcher.version.json"), paths.UpdateManifestPath);
    }

    /// <summary>
    /// Both cases must fall back to the built-in defaults: a file cut off mid-object and a valid
    /// file over 64 KiB.
    /// </summary>
    [Theory]
    [InlineData("""{"PlayerInstallation":true,"Authentication":""", "Конфигурация лаунчера восстановлена по умолчанию: ")]
    [InlineData(null, "Файл настроек слишком большой.")]
    public void DiscoverFallsBackToTheDefaultsWithAWarning(string? contents, string warning)
    {
        // null stands for a well-formed file over the 64 KiB limit.
        contents ??= """{"PlayerInstallation":true,"ClientRoot":" """ + new string('x', 64 * 1024) + "\"}";
        File.WriteAllText(Path.Combine(_root, "launcher.settings.json"), contents);

        LauncherPaths paths = LauncherPaths.Discover(_root);

        Assert.Contains(warning, paths.SettingsWarning);
        Assert.False(paths.Settings.PlayerInstallation);
        Assert.Equal("Server", paths.Settings.Authentication.Mode);
        Assert.Equal("https://garvira.example/", paths.Settings.Authentication.ApiOrigin);
    }

    [Fact]
    public async Task ARefusedDownloadPermissionReachesTheAccountAsRefused()
    {
        using var http = new HttpClient(new Site());
        using var accounts = new LauncherAccountService(new AuthenticationSettings(), _root, http,
            downloads: new SiteClientDownloadClient(http));
        // Sign-in must succeed first, so the refusal comes from the rights response and not from a
        // missing session.
        Assert.True((await accounts.SignInAsync("Alice", "password-1", "", false)).Success);

        // The rights reply has downloadAllowed false, and reading the manifest throws with the
        // user-facing message checked next.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => accounts.ReadClientManifestAsync());

        Assert.Equal("Скачивание игры для вашего аккаунта закрыто.", refused.Message);
        // The refusal is also kept on the account, so later checks can see Denied without asking
        // the site again.
        Assert.Equal(ClientDownloadPermission.Denied, accounts.ClientAccess.Permission);
        Assert.False(accounts.ClientAccess.CanDownload);
    }

    [Fact]
    public void ReadGivesWhatTheInstallationProgressWrites()
    {
        string path = Path.Combine(_root, "install-progress.json");
        // A missing progress file gives null, not a report at zero.
        Assert.Null(InstallProgressReport.Read(path));
        var progress = new InstallationProgress();
        progress.Bind(path);

        // Stage 2, total 400 and 100 processed give 100 / 400 = 25%, which the caption shows.
        progress.Stage(2);
        progress.Measure(0, 400);
        progress.Advance(100, 1);

        InstallProgressReport? report = InstallProgressReport.Read(path);
        Assert.Equal(new InstallProgressReport(2, 100, 400), report);
        Assert.Equal("сборка файлов игры 25%", report!.Caption);
        // A truncated file gives null rather than throwing.
        File.WriteAllText(path, "{\"stage\":");
        Assert.Null(InstallProgressReport.Read(path));
    }

    [Fact]
    public async Task NewsOpensInTheLauncherOnlyForAnItemFlaggedAsALauncherRelease()
    {
        IReadOnlyList<LauncherNews> news = await new LauncherNewsClient(new HttpClient(new Site())).ReadAsync(default);

        // Only the first item has isLauncherRelease true; the second has no such field, so it
        // reads as false.
        Assert.Equal([true, false], news.Select(item => item.IsLauncherRelease));
        // The relative url "/news/2" comes back as an absolute address on game.example.
        Assert.Equal("https://game.example/news/2", news[1].Url.AbsoluteUri);
    }

    [Fact]
    public void SupportReportHidesTheBearerTokenOfALoggedAuthorizationHeader()
    {
        string logs = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
        // The token follows "Authorization: Bearer" in the log line, and only that token is
        // replaced in the report.
        File.WriteAllText(Path.Combine(logs, "launcher.log"), "GET /api/presence Authorization: Bearer abcdef123456\n");

        string zip = SupportReport.Create(new SupportReportInput("Сводка", logs, Path.Combine(_root, "game"),
            Path.Combine(_root, "downloads"), _root));

        using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
        // Logs are stored under the "журналы/" folder inside the archive, keeping their file
        // names.
        using var log = new StreamReader(archive.GetEntry("журналы/launcher.log")!.Open());
        Assert.Equal("GET /api/presence Authorization: Bearer [скрыто]", log.ReadToEnd().Trim());
    }

    /// <summary>
    /// The GARVIRA site: signs Alice in, refuses her downloads and lists two news items.
    /// </summary>
    sealed class Site : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Paths are matched exactly; the rights path comes from SiteClientDownloadClient so
            // the handler follows it if it changes.
            string reply = request.RequestUri!.AbsolutePath switch
            {
                "/api/auth/launcher" => """{"access_token":"token-1","user":{"id":42,"username":"Alice"}}""",
                SiteClientDownloadClient.RightsPath => """{"schemaVersion":1,"downloadAllowed":false,"publicationAvailable":true,"joinAllowed":true,"banned":false}""",
                "/api/launcher/discord-news" => """[{"title":"Лаунчер 1.0.1","summary":"Что нового","dateText":"15 декабря","url":"/news/1","isLauncherRelease":true},"""
                    + """{"title":"Сервер","summary":"Работы","dateText":"14 декабря","url":"/news/2"}]""",
                _ => "",
            };
            // An empty reply marks an unknown path and becomes 404 Not Found.
            var response = new HttpResponseMessage(reply.Length == 0 ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new StringContent(reply, Encoding.UTF8, "application/json"),
                RequestMessage = request,
            };
            response.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            return Task.FromResult(response);
        }
    }
}
