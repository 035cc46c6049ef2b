using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Services;

/// <summary>
/// Replaces a player's portable launcher: the signed package is prepared in the launcher's state
/// folder, and the update helper, run from a copy outside the installation, swaps the folder once
/// this process has exited.
/// </summary>
public sealed class LauncherSelfUpdateService(LauncherPaths paths)
{
    /// <summary>A failed version is not tried again automatically within this time.</summary>
    private static readonly TimeSpan CoolDown = TimeSpan.FromHours(1);

    private string Root => LauncherUpdateLayout.ValidateRoot(paths.LauncherRoot);
    private string StateRoot => LauncherUpdateLayout.StateRoot(Root);
    private string PackagesRoot => Path.Combine(StateRoot, "launcher-update");
    private string FailurePath => Path.Combine(StateRoot, "self-update-failure.json");

    public async Task<PreparedUpdate> PrepareAsync(SignedArtifact package, string source, IProgress<double> progress,
        CancellationToken token)
    {
        UpdateArtifact artifact = SignedUpdate.Verify(package);
        // The helper refuses anything else too; checking here spares the download and the restart.
        if (artifact.Product != "Launcher" || artifact.LocalTestsOnly)
            throw new InvalidDataException("Требуется подписанный публичный выпуск лаунчера.");
        // Only absolute non-file sources are downloaded; a local manifest names its package beside it.
        if (Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) && !uri.IsFile)
            return await SignedUpdate.PrepareAsync(PackagesRoot, package, source, progress, token);
        string local = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(uri?.IsFile == true ? uri.LocalPath : Path.GetFullPath(source))!,
            artifact.Package));
        // The copy leaves the installation, which the helper is about to move aside.
        string directory = Path.Combine(PackagesRoot, Guid.NewGuid().ToString("N"));
        string envelope = Path.Combine(directory, "signed-package.json");
        string copy = Path.Combine(directory, "package.zip");
        Directory.CreateDirectory(directory);
        DesktopProfileStore.AtomicWrite(envelope, JsonSerializer.Serialize(package, DesktopProfileStore.JsonOptions));
        await Task.Run(() => File.Copy(local, copy), token);
        await SignedUpdate.VerifyFileAsync(copy, artifact, token);
        progress.Report(100);
        return new PreparedUpdate(envelope, copy, artifact);
    }

    /// <summary>
    /// Starts the helper in its portable-launcher mode and returns once it has written the ready
    /// token, that is, once the package checked out and it waits for this process to exit.
    /// </summary>
    public async Task StartHelperAsync(PreparedUpdate prepared, string? probeDirectory, string? probeVersion,
        CancellationToken token)
    {
        string root = Root, state = StateRoot;
        // A helper inside the installation would lock the files it replaces; it runs from a copy.
        string installed = Path.Combine(root, "Updater");
        if (!File.Exists(Path.Combine(installed, "GARVIRA DesktopUpdater.exe")))
            throw new FileNotFoundException("Помощник обновления не найден.");
        string copy = Path.Combine(state, "helper-" + Guid.NewGuid().ToString("N"));
        await Task.Run(() =>
        {
            foreach (string file in Directory.EnumerateFiles(installed, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(installed, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
        }, token);
        string ready = Path.Combine(state, "ready-" + Guid.NewGuid().ToString("N"));
        string readyToken = Guid.NewGuid().ToString("N");
        using Process current = Process.GetCurrentProcess();
        var info = new ProcessStartInfo(Path.Combine(copy, "GARVIRA DesktopUpdater.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = copy
        };
        foreach (string argument in new[]
        {
            "--launcher-root", root, "--manifest", prepared.EnvelopePath, "--package", prepared.PackagePath,
            "--parent", current.Id.ToString(), "--parent-start", current.StartTime.ToUniversalTime().Ticks.ToString(),
            "--ready-file", ready, "--ready-token", readyToken
        })
            info.ArgumentList.Add(argument);
        if (probeDirectory is not null)
            foreach (string argument in new[] { "--update-probe-dir", probeDirectory, "--update-probe-version", probeVersion ?? "" })
                info.ArgumentList.Add(argument);
        DateTime started = DateTime.UtcNow;
        using Process helper = Process.Start(info) ?? throw new IOException("Не удалось запустить помощник обновления.");
        while (!(File.Exists(ready) && File.ReadAllText(ready) == readyToken))
        {
            // A helper that exits before it is ready has refused the update and said why in its report.
            if (helper.HasExited) throw new IOException(ReportError(started) ?? "Помощник обновления завершился, не начав замену.");
            await Task.Delay(100, token);
        }
    }

    public void RecordFailure(string version, string message)
    {
        DesktopProfileStore.AtomicWrite(FailurePath, JsonSerializer.Serialize(
            new Failure(version, message, DateTimeOffset.UtcNow), DesktopProfileStore.JsonOptions));
    }

    /// <summary>Only the version that failed last cools down; a newer release is tried at once.</summary>
    public bool IsCoolingDown(string version)
    {
        try
        {
            return File.Exists(FailurePath)
                && JsonSerializer.Deserialize<Failure>(File.ReadAllText(FailurePath), DesktopProfileStore.JsonOptions) is { } failure
                && failure.Version == version && DateTimeOffset.UtcNow - failure.At < CoolDown;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// The swap moves the whole launcher folder aside, downloads kept inside it included. Those
    /// download folders are moved back from the previous version, so an interrupted game download
    /// resumes where it stopped. Returns the bytes brought back.
    /// </summary>
    public long RecoverGameDownloads()
    {
        string root = Root;
        string downloads = Path.GetFullPath(SiteClientDownloadClient.DownloadsRoot(
            SiteClientDownloadClient.DownloadsWorkspace(paths.Profiles.WorkspaceRoot, paths.ClientRoot)));
        if (PreviousVersion() is not { } previous
            || !downloads.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return 0;
        string kept = Path.Combine(previous, Path.GetRelativePath(root, downloads));
        if (!Directory.Exists(kept)) return 0;
        long recovered = 0;
        foreach (string job in Directory.EnumerateDirectories(kept))
        {
            string target = Path.Combine(downloads, Path.GetFileName(job));
            if (Directory.Exists(target)) continue;
            long bytes = Directory.EnumerateFiles(job, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
            // The backup sits beside the installation, so this is a rename on the same volume. A
            // folder that can't be moved stays behind and that download starts over.
            try
            {
                Directory.CreateDirectory(downloads);
                Directory.Move(job, target);
                recovered += bytes;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return recovered;
    }

    /// <summary>
    /// Removes what earlier self-updates left in the state folder: helper copies, ready files,
    /// prepared packages and health files. Items still in use are left for a later start.
    /// </summary>
    public void CleanStaleState()
    {
        string state = StateRoot;
        foreach (string item in Directory.EnumerateFileSystemEntries(state))
        {
            string name = Path.GetFileName(item);
            if (!name.StartsWith("helper-", StringComparison.Ordinal) && !name.StartsWith("ready-", StringComparison.Ordinal)
                && !name.StartsWith("health-", StringComparison.Ordinal) && name != "launcher-update")
                continue;
            try
            {
                if (Directory.Exists(item)) Directory.Delete(item, true);
                else File.Delete(item);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Keeps the version this update replaced as the one backup beside the installation and
    /// deletes older ones.
    /// </summary>
    public void StorePreviousVersion()
    {
        if (PreviousVersion() is not { } previous) return;
        // A backup still in use is left for a later start.
        try { new UpdateTransaction(Root, "Launcher", Root).PruneGameBackups(previous); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The backup named by the helper's last report, when that report is a successful update.</summary>
    private string? PreviousVersion()
    {
        string report = LauncherUpdateLayout.ReportPath(Root);
        if (!File.Exists(report) || new FileInfo(report).Length > 64 * 1024) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(report));
            return document.RootElement.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True
                && document.RootElement.TryGetProperty("backup", out var backup) && backup.ValueKind == JsonValueKind.String
                && Directory.Exists(backup.GetString()) ? backup.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The helper's error, if its report was written after the given time.</summary>
    private string? ReportError(DateTime since)
    {
        string report = LauncherUpdateLayout.ReportPath(Root);
        if (!File.Exists(report) || File.GetLastWriteTimeUtc(report) < since || new FileInfo(report).Length > 64 * 1024)
            return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(report));
            return document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private sealed record Failure(string Version, string Message, DateTimeOffset At);
}
