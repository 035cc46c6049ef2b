using System.Diagnostics;
using System.Text.Json;
using Garvira.Desktop.Shared;

namespace Garvira.Tests.Updater;

/// <summary>Each mode of the built update helper, run as a process on folders the test makes.</summary>
public sealed class UpdateHelperTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("garvira-helper-").FullName;
    private string Launcher => Path.Combine(root, "GARVIRA Launcher");
    private string Game => Path.Combine(root, "GARVIRA Client");
    private string Workspace => Path.Combine(root, "workspace");

    public void Dispose() => Directory.Delete(root, true);

    private (int Exit, string Stdout, string Stderr) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GARVIRA DesktopUpdater.dll"));
        foreach (string argument in args) start.ArgumentList.Add(argument);
        // Local application data, where game and launcher reports go, stays inside the test folder.
        start.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        string stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr);
    }

    private JsonElement Report(string name)
        => JsonDocument.Parse(File.ReadAllBytes(Directory.GetFiles(root, name, SearchOption.AllDirectories).Single())).RootElement;

    /// <summary>A manifest signed with a key the test makes, so only the pinned key refuses it.</summary>
    private string Manifest(string product = "Game")
    {
        string path = Path.Combine(root, "signed-package.json");
        File.WriteAllText(path, JsonSerializer.Serialize(UpdateTransactionTests.Sign(UpdateTransactionTests.Game([]) with { Product = product }), DesktopProfileStore.JsonOptions));
        File.WriteAllText(Path.Combine(root, "package.zip"), "zip");
        return path;
    }

    [Fact]
    public void ChunkIndexModeWritesTheIndexAndPrintsItsPath()
    {
        string folder = Directory.CreateDirectory(Path.Combine(root, "release")).FullName;
        File.WriteAllText(Path.Combine(folder, "GARVIRA.exe"), "exe");

        var (exit, stdout, _) = Run("--write-chunk-index", folder);

        Assert.Equal(0, exit);
        Assert.Equal(Path.Combine(folder, "garvira-chunks.json"), stdout.Trim());
        Assert.True(File.Exists(stdout.Trim()));
    }

    [Fact]
    public async Task PlayerRecoveryRollsBackAnInterruptedInstall()
    {
        Directory.CreateDirectory(Launcher);
        Directory.CreateDirectory(Game);
        File.WriteAllText(Path.Combine(Game, "GARVIRA.exe"), "old");
        // The journal is copied during the startup check and put back after the commit: what a
        // crash during the check leaves behind.
        var transaction = new UpdateTransaction(Launcher, "Game", Game);
        var (zip, artifact) = UpdateTransactionTests.Package(root, new() { ["GARVIRA.exe"] = "new"u8.ToArray() });
        byte[]? journal = null;
        await transaction.ApplyAsync(zip, artifact, _ => Task.FromResult((journal = File.ReadAllBytes(transaction.JournalPath)) is not null));
        File.WriteAllBytes(transaction.JournalPath, journal!);

        Assert.Equal(0, Run("--player-root", Launcher, "--game-root", Game, "--recover-only").Exit);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Game, "GARVIRA.exe")));
        Assert.False(File.Exists(transaction.JournalPath));
        var report = Report("last-install.json");
        Assert.True(report.GetProperty("success").GetBoolean());
        Assert.True(report.GetProperty("recovery").GetBoolean());
        Assert.Equal(1, Run("--player-root", Launcher, "--game-root", Path.Combine(Launcher, "Game"), "--recover-only").Exit);
    }

    [Fact]
    public async Task AFirstInstallKeepsNoBackupSoAnOlderOneIsDeletedAlsoByRecovery()
    {
        Directory.CreateDirectory(Launcher);
        var transaction = new UpdateTransaction(Launcher, "Game", Game);
        string older = UpdateTransaction.ServicePath(Game, "Game", "backup-older");
        var (zip, artifact) = UpdateTransactionTests.Package(root, new() { ["GARVIRA.exe"] = "new"u8.ToArray() });
        Directory.CreateDirectory(older);

        // As the helper's install does: the returned backup is reported, then the others are pruned.
        string backup = await transaction.ApplyAsync(zip, artifact, _ => Task.FromResult(true));
        transaction.PruneGameBackups(backup);
        Assert.False(Directory.Exists(older));
        Assert.Equal(0, Run("--player-root", Launcher, "--game-root", Game, "--recover-only").Exit);
        File.WriteAllText(Directory.GetFiles(root, "last-install.json", SearchOption.AllDirectories).Single(),
            JsonSerializer.Serialize(new { success = true, error = "", recovery = false, backup }));
        Directory.CreateDirectory(older);

        Assert.Equal(0, Run("--player-root", Launcher, "--game-root", Game, "--recover-only").Exit);
        Assert.False(Directory.Exists(older));
        Assert.True(Report("last-install.json").GetProperty("success").GetBoolean());
    }

    [Fact]
    public void PlayerInstallIsRefusedAtThePinnedKeyAndAnOversizedManifestBeforeReading()
    {
        Directory.CreateDirectory(Game);
        string manifest = Manifest();

        Assert.Equal(1, Run("--player-root", Launcher, "--game-root", Game, "--manifest", manifest, "--package", Path.Combine(root, "package.zip")).Exit);
        Assert.False(Report("last-install.json").GetProperty("success").GetBoolean());
        File.WriteAllText(manifest, new string(' ', 64 * 1024 + 1));
        Assert.Equal(1, Run("--player-root", Launcher, "--game-root", Game, "--manifest", manifest, "--delta", root).Exit);
        Assert.Equal("Signed manifest is oversized.", Report("last-install.json").GetProperty("error").GetString());
    }

    [Fact]
    public void LauncherRecoveryReportsAndSelfUpdateIsRefusedAtThePinnedKey()
    {
        Directory.CreateDirectory(Launcher);
        File.WriteAllText(Path.Combine(Launcher, "GARVIRA Launcher.exe"), "launcher");

        Assert.Equal(0, Run("--launcher-root", Launcher, "--recover-only", "--no-restart").Exit);
        Assert.True(Report("last-update.json").GetProperty("recovery").GetBoolean());
        Assert.Equal(1, Run("--launcher-root", Launcher, "--manifest", Manifest("Launcher"), "--package", Path.Combine(root, "package.zip"), "--no-restart").Exit);
        Assert.False(Report("last-update.json").GetProperty("recovery").GetBoolean());
    }

    [Fact]
    public void WorkspaceRecoveryAcceptsAnEmptyTestStorageTarget()
    {
        string target = Directory.CreateDirectory(Path.Combine(root, "GarviraTest")).FullName;
        Directory.CreateDirectory(Path.Combine(Workspace, "Desktop Shared"));
        File.WriteAllText(Path.Combine(Workspace, "Desktop Shared", "test-client-storage.json"), JsonSerializer.Serialize(new { target }));

        Assert.Equal(0, Run("--recover-only", "--product", "Game", "--workspace", Workspace, "--test-client-storage").Exit);
        Assert.True(Report("last-recovery.json").GetProperty("localTargetRestored").GetBoolean());
    }

    [Fact]
    public void WorkspaceInstallIsRefusedAtTheReleaseKey()
    {
        Assert.Equal(1, Run("--manifest", Manifest(), "--package", Path.Combine(root, "package.zip"), "--workspace", Workspace).Exit);
        Assert.False(Report("last-install.json").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void LocalSigningIsRefusedOutsideItsScopeAndVerifyOnlyReportsApart()
    {
        var misuse = Run("--local-test-signing", "--manifest", Manifest());
        Assert.Equal(1, misuse.Exit);
        Assert.Contains("Local signing is restricted", misuse.Stderr);

        Assert.Equal(1, Run("--local-test-signing", "--test-client-storage", "--local-test-signing-verify-only",
            "--manifest", Manifest(), "--package", Path.Combine(root, "package.zip"), "--workspace", Workspace).Exit);
        Assert.False(Report("last-local-signature-verification.json").GetProperty("ok").GetBoolean());
        Assert.Empty(Directory.GetFiles(root, "last-install.json", SearchOption.AllDirectories));
    }
}
