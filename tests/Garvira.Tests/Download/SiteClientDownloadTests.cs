/*
 * Tests SiteClientDownloadClient against TestSite, a fake site that serves bytes and records
 * request paths. Signed envelopes come from a TestRelease. The full-package tests cover reuse,
 * pause and resume, and refusal of a changed archive. The delta tests build an installed release
 * and a target through Delta, serve the file list and blobs through Serve, and check which blobs
 * are fetched, plus retrying and giving up.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Download;

public sealed class SiteClientDownloadTests
{
    /// <summary>
    /// A recheck callback that always completes at once.
    /// </summary>
    private static readonly Func<CancellationToken, Task> Allowed = _ => Task.CompletedTask;

    [Fact]
    public async Task FullDownloadWritesPackageAndEnvelopeAndIsReusedNextTime()
    {
        using var release = new TestRelease();
        byte[] package = RandomNumberGenerator.GetBytes(300_000);
        var envelope = release.Sign(TestRelease.Game("00", package));
        var site = new TestSite(_ => TestSite.Bytes(package));
        var client = new SiteClientDownloadClient(new HttpClient(site), release.PublicKey);

        // The second call must be answered from disk; Single below shows no second request was
        // made.
        var first = await client.PrepareAsync(release.Root, envelope, "token", () => { }, Allowed, null!, default);
        var again = await client.PrepareAsync(release.Root, envelope, "token", () => { }, Allowed, null!, default);

        Assert.Equal(package, File.ReadAllBytes(first.PackagePath));
        Assert.Equal(envelope, System.Text.Json.JsonSerializer.Deserialize<SignedArtifact>(
            File.ReadAllText(first.EnvelopePath), DesktopProfileStore.JsonOptions));
        // Both calls return equal results.
        Assert.Equal(first, again);
        Assert.Single(site.Requests);
    }

    [Fact]
    public async Task PausedTransferWaitsAndCompletesAfterResume()
    {
        using var release = new TestRelease();
        byte[] package = RandomNumberGenerator.GetBytes(500_000);
        var envelope = release.Sign(TestRelease.Game("00", package));
        var client = new SiteClientDownloadClient(new HttpClient(new TestSite(_ => TestSite.Bytes(package))), release.PublicKey);
        var transfer = new ClientTransferControl();
        int rechecks = 0;
        // Paused before the download starts, so no bytes can move until Resume.
        transfer.Pause();

        // This recheck callback counts its calls, to show checks keep running after the resume.
        var download = client.PrepareAsync(release.Root, envelope, "token", () => { },
            _ => { Interlocked.Increment(ref rechecks); return Task.CompletedTask; }, null!, default, transfer);
        // After 300 ms the paused download must still be pending.
        await Task.Delay(300);
        Assert.False(download.IsCompleted);
        int beforeResume = rechecks;
        transfer.Resume();

        // The 30-second limit stops a resume that never completes from hanging the test.
        Assert.Equal(package, File.ReadAllBytes((await download.WaitAsync(TimeSpan.FromSeconds(30))).PackagePath));
        Assert.True(rechecks > beforeResume);
    }

    [Fact]
    public async Task ChangedArchiveIsRefusedAndNotKept()
    {
        using var release = new TestRelease();
        byte[] package = RandomNumberGenerator.GetBytes(10_000);
        var envelope = release.Sign(TestRelease.Game("00", package));
        // A one-bit change in the last byte, so size matches and only the hash differs.
        byte[] served = (byte[])package.Clone();
        served[^1] ^= 1;
        var client = new SiteClientDownloadClient(new HttpClient(new TestSite(_ => TestSite.Bytes(served))), release.PublicKey);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            client.PrepareAsync(release.Root, envelope, "token", () => { }, Allowed, null!, default));
        // The pattern also covers partial files such as package.zip plus a suffix.
        Assert.Empty(Directory.EnumerateFiles(release.Root, "package.zip*", SearchOption.AllDirectories));
    }

    /// <summary>An installed release of a, b; the target keeps a, changes b and adds c.</summary>
    private static (TestRelease Release, SignedArtifact Target, string Game, Dictionary<string, byte[]> Blobs) Delta()
    {
        var release = new TestRelease();
        // a is the only 5,000-byte file, which the delta test uses to tell it apart.
        byte[] a = RandomNumberGenerator.GetBytes(5_000), b = RandomNumberGenerator.GetBytes(7_000);
        string game = Path.Combine(release.Root, "game");
        release.Install(game, new() { ["a.bin"] = a, ["b.bin"] = b });
        var files = new Dictionary<string, byte[]>
        {
            ["a.bin"] = a, ["b.bin"] = RandomNumberGenerator.GetBytes(7_000), ["c.bin"] = RandomNumberGenerator.GetBytes(9_000),
        };
        byte[] list = TestRelease.FileList(files);
        // Saved for Serve to return at FilesPath.
        File.WriteAllBytes(Path.Combine(release.Root, "target-files.json"), list);
        // The target artifact is keyed by the hash of the list; blobs are keyed by the lower-case
        // SHA of each file.
        return (release, release.Sign(TestRelease.Game(TestRelease.Sha(list))), game,
            files.ToDictionary(file => TestRelease.Sha(file.Value).ToLowerInvariant(), file => file.Value));
    }

    private static HttpResponseMessage Serve(HttpRequestMessage request, string root, Dictionary<string, byte[]> blobs)
    {
        string path = request.RequestUri!.AbsolutePath;
        // The file-list path gets the saved list; every other path is read as BlobsPath plus a
        // blob hash.
        if (path == SiteClientDownloadClient.FilesPath)
            return TestSite.Bytes(File.ReadAllBytes(Path.Combine(root, "target-files.json")));
        // An unknown hash throws KeyNotFoundException inside the handler.
        var response = TestSite.Bytes(blobs[path[SiteClientDownloadClient.BlobsPath.Length..]]);
        return response;
    }

    [WindowsFact]
    public async Task DeltaFetchesOnlyTheBlobsTheInstallLacks()
    {
        var (release, target, game, blobs) = Delta();
        using var _ = release;
        var site = new TestSite(request => Serve(request, release.Root, blobs));
        // UsePeers off, so every blob must come from the site.
        var client = new SiteClientDownloadClient(new HttpClient(site), release.PublicKey) { UsePeers = false };

        var delta = await client.PrepareDeltaAsync(release.Root, target, "token", game, () => { }, Allowed, null!, default);

        Assert.Equal(DeltaOutcome.Prepared, delta.Outcome);
        var fetched = site.Requests.Where(path => path.StartsWith(SiteClientDownloadClient.BlobsPath))
            .Select(path => path[SiteClientDownloadClient.BlobsPath.Length..]).Order().ToArray();
        // Every blob except the unchanged 5,000-byte a: the new b (7,000) and c (9,000).
        var lacking = blobs.Where(blob => blob.Value.Length != 5_000).Select(blob => blob.Key).Order().ToArray();
        // Exactly those blobs were fetched, none twice and a not at all.
        Assert.Equal(lacking, fetched);
        foreach (var sha in lacking)
            Assert.Equal(blobs[sha], File.ReadAllBytes(GameReleaseDelta.BlobPath(delta.Update!.PackagePath, sha)));
    }

    [WindowsFact]
    public async Task FailingSiteIsRetriedThenReportedWhenItStaysDown()
    {
        var (release, target, game, blobs) = Delta();
        using var _ = release;
        int failures = 0;
        // The first three blob requests get 502; later ones are served normally.
        var flaky = new TestSite(request => request.RequestUri!.AbsolutePath.StartsWith(SiteClientDownloadClient.BlobsPath)
            && Interlocked.Increment(ref failures) <= 3
                ? TestSite.Bytes([], HttpStatusCode.BadGateway) : Serve(request, release.Root, blobs));
        var client = new SiteClientDownloadClient(new HttpClient(flaky), release.PublicKey)
        { UsePeers = false, BusyDelay = _ => TimeSpan.Zero };

        // Three failures are retried through to a prepared delta.
        Assert.Equal(DeltaOutcome.Prepared, (await client.PrepareDeltaAsync(release.Root, target, "token", game,
            () => { }, Allowed, null!, default)).Outcome);

        // The file list works, but every blob request gets 503.
        var down = new TestSite(request => request.RequestUri!.AbsolutePath == SiteClientDownloadClient.FilesPath
            ? Serve(request, release.Root, blobs) : TestSite.Bytes([], HttpStatusCode.ServiceUnavailable));
        var stalled = new SiteClientDownloadClient(new HttpClient(down), release.PublicKey)
        { UsePeers = false, BusyDelay = _ => TimeSpan.Zero, StallLimit = TimeSpan.Zero };
        // Deletes the blobs the first client stored, so this run must fetch them again.
        Directory.Delete(Path.Combine(release.Root, SiteClientDownloadClient.DownloadsFolder), true);

        await Assert.ThrowsAsync<DownloadUnavailableException>(() => stalled.PrepareDeltaAsync(release.Root, target,
            "token", game, () => { }, Allowed, null!, default));
        // More requests than GiveUpFailures, which also counts the file-list request.
        Assert.True(down.Requests.Count > SiteClientDownloadClient.GiveUpFailures);
    }
}

/// <summary>The delta path reads installed releases only on Windows (SiteClientDownloadClient).</summary>
public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        // Outside Windows the test is skipped, not run.
        if (!OperatingSystem.IsWindows()) Skip = "The delta download reads installed releases only on Windows.";
    }
}
