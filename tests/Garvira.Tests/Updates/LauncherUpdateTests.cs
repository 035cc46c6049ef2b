using System.Security.Cryptography;
using System.Text.Json;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Models;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Updates;

/// <summary>
/// The launcher's update check and self-update on a launcher folder the test makes. Its state
/// folder under local application data is keyed by that folder and removed with it.
/// </summary>
public sealed class LauncherUpdateTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("garvira-updates-").FullName;
    readonly LauncherPaths _paths;

    public LauncherUpdateTests() => _paths = LauncherPaths.Discover(_root);

    public void Dispose()
    {
        Directory.Delete(LauncherUpdateLayout.StateRoot(_root), true);
        Directory.Delete(_root, true);
    }

    /// <summary>Signed with a key the test makes, so only the pinned key refuses it.</summary>
    static SignedArtifact Sign(UpdateArtifact artifact) => Updater.UpdateTransactionTests.Sign(artifact);

    async Task<(LauncherUpdateChecker, LauncherUpdateResult)> CheckAsync(object manifest)
    {
        File.WriteAllText(Path.Combine(_root, "launcher.version.json"), JsonSerializer.Serialize(manifest));
        var checker = new LauncherUpdateChecker(_paths);
        return (checker, await checker.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task CheckerOffersOnlyANewerLauncherAndRefusesABrokenManifest()
    {
        var package = Sign(new UpdateArtifact { Product = "Launcher", Version = "99.0.0" });
        var (checker, result) = await CheckAsync(new { LatestVersion = "99.0.0", SignedPackage = package, ReleaseNotes = new[] { "Новое" } });
        Assert.True(result.UpdateAvailable);
        Assert.Equal(["Новое"], result.ReleaseNotes);
        Assert.Equal(package, checker.LauncherPackage);
        Assert.Equal(Path.Combine(_root, "launcher.version.json"), checker.Source);

        (checker, result) = await CheckAsync(new { LatestVersion = _paths.CurrentVersion, SignedPackage = package, StatusMessage = "Актуально" });
        Assert.False(result.UpdateAvailable);
        Assert.Equal("Актуально", result.StatusMessage);
        Assert.Null(checker.LauncherPackage);

        File.WriteAllText(Path.Combine(_root, "launcher.version.json"), "{\"latestVersion\":");
        await Assert.ThrowsAsync<InvalidDataException>(() => checker.CheckAsync(CancellationToken.None));
        Assert.Null(checker.ServerPanelPackage);
    }

    [Fact]
    public async Task HelperStartsInPortableLauncherModeAndRefusesTheTestPackageAtThePinnedKey()
    {
        // The installed helper: a launcher script for the helper the tests are built with.
        string updater = Directory.CreateDirectory(Path.Combine(_root, "Updater")).FullName;
        string helper = Path.Combine(updater, "GARVIRA DesktopUpdater.exe");
        File.WriteAllText(helper, $"#!/bin/sh\nexec \"{Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet"}\" " +
            $"\"{Path.Combine(AppContext.BaseDirectory, "GARVIRA DesktopUpdater.dll")}\" \"$@\"\n");
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        byte[] zip = "zip"u8.ToArray();
        var artifact = new UpdateArtifact { Product = "Launcher", Version = "99.0.0", Package = "package.zip",
            Sha256 = Convert.ToHexString(SHA256.HashData(zip)), Bytes = zip.Length };
        string envelope = Path.Combine(_root, "signed-package.json"), package = Path.Combine(_root, "package.zip");
        File.WriteAllText(envelope, JsonSerializer.Serialize(Sign(artifact), DesktopProfileStore.JsonOptions));
        File.WriteAllBytes(package, zip);

        var service = new LauncherSelfUpdateService(_paths);
        var refused = await Assert.ThrowsAsync<IOException>(() =>
            service.StartHelperAsync(new PreparedUpdate(envelope, package, artifact), null, null, CancellationToken.None));

        using var report = JsonDocument.Parse(File.ReadAllBytes(LauncherUpdateLayout.ReportPath(_root)));
        Assert.False(report.RootElement.GetProperty("success").GetBoolean());
        Assert.Equal("Подпись пакета недействительна.", report.RootElement.GetProperty("error").GetString());
        Assert.Equal("Подпись пакета недействительна.", refused.Message);
        // The helper ran from its copy in the state folder, outside the installation.
        Assert.Single(Directory.GetDirectories(LauncherUpdateLayout.StateRoot(_root), "helper-*"));
    }

    [Fact]
    public void RecordedFailureCoolsDownThatVersionOnly()
    {
        var service = new LauncherSelfUpdateService(_paths);
        Assert.False(service.IsCoolingDown("2.0.0"));
        service.RecordFailure("2.0.0", "Подпись пакета недействительна.");
        Assert.True(service.IsCoolingDown("2.0.0"));
        Assert.False(service.IsCoolingDown("2.0.1"));
    }
}
