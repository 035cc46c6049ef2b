/*
 * Runs recovery end to end with the real DesktopUpdater helper copied from the test's build output
 * into a launcher-shaped folder. A journal that cannot be read makes the helper fail. The test
 * then checks that the IOException raised by RecoverPendingAsync carries the same error the helper
 * wrote in its report.
 */
using System.Text.Json;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Services;

namespace Garvira.Tests.Download;

public sealed class PlayerGameUpdateServiceTests
{
    [Fact]
    public async Task RecoveryRunsTheBuiltHelperAndRaisesTheErrorOfItsReport()
    {
        string root = Directory.CreateTempSubdirectory("garvira-recovery-").FullName;
        string launcher = Path.Combine(root, "GARVIRA Launcher"), game = Directory.CreateDirectory(Path.Combine(root, "GARVIRA Game")).FullName;
        string updater = Directory.CreateDirectory(Path.Combine(launcher, "Updater")).FullName;
        // The helper as the launcher carries it: its build output in Updater/, the executable named .exe.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "GARVIRA DesktopUpdater*")
            .Append(Path.Combine(AppContext.BaseDirectory, "Garvira.Desktop.Shared.dll")))
            File.Copy(file, Path.Combine(updater, Path.GetFileName(file)));
        if (!OperatingSystem.IsWindows())
            File.Move(Path.Combine(updater, "GARVIRA DesktopUpdater"), Path.Combine(updater, "GARVIRA DesktopUpdater.exe"));
        // Marks a player installation with game downloads enabled.
        File.WriteAllText(Path.Combine(launcher, "launcher.settings.json"), """{"playerInstallation":true,"gameDownloadsEnabled":true}""");
        var paths = LauncherPaths.Discover(launcher);
        // Points the profile at the prepared game folder, marked as chosen.
        paths.Profiles.Save(paths.Profile with { ClientRoot = game, GameDirectorySelected = true });
        // A journal that cannot be read, so recovery has to fail.
        File.WriteAllText(GameInstallationLayout.JournalPath(game), "not a journal");
        try
        {
            var error = await Assert.ThrowsAsync<IOException>(() => new PlayerGameUpdateService(paths).RecoverPendingAsync(default));

            // The helper's report must show failure, and its error text must match the exception
            // message exactly.
            using var report = JsonDocument.Parse(File.ReadAllBytes(GameInstallationLayout.ReportPath(launcher, game)));
            Assert.False(report.RootElement.GetProperty("success").GetBoolean());
            Assert.Equal(report.RootElement.GetProperty("error").GetString(), error.Message);
        }
        finally
        {
            // The state folder and the workspace are removed separately from the temporary root.
            Directory.Delete(GameInstallationLayout.StateRoot(launcher, game), true);
            Directory.Delete(paths.Profiles.WorkspaceRoot, true);
            Directory.Delete(root, true);
        }
    }
}
