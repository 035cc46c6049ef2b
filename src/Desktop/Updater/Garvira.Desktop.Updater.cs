/*
 * Two command-line update helpers apply a signed package to an installation and record the outcome
 * in a JSON report. The player game helper validates the launcher and game folders and verifies
 * the signed manifest. It then applies a full package or a delta through UpdateTransaction,
 * passing a callback that starts the installed game as a health probe, and prunes old backups
 * afterwards. The portable launcher helper verifies its manifest and package, can wait for the
 * requesting launcher to exit, holds an update lease while applying with a candidate health check,
 * and then restarts the launcher. Both support a --recover-only mode that only completes an
 * interrupted transaction, and both return 0 on success and 1 on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garvira.Desktop.Shared;
using Microsoft.Win32;

/// <summary>
/// Installs or repairs a game selected under a player launcher folder, driven entirely by
/// command-line flags.
/// </summary>
internal static class PlayerGameUpdater
{
    /// <summary>
    /// The report path stays null until both folders are validated, so a failure before that point
    /// writes no report and only returns 1.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        string? report = null;
        try
        {
            // Launcher and developer flags are refused outright, so this entry point can never be
            // turned into a launcher update.
            if (args.Contains("--launcher-root") || args.Contains("--workspace") || args.Contains("--parent"))
                throw new ArgumentException("Player game installation cannot use developer or launcher update options.");
            string launcher = LauncherUpdateLayout.ValidateRoot(Value("--player-root")
                ?? throw new ArgumentException("Player launcher missing."));
            string game = GameInstallationLayout.ValidateSelected(launcher, Value("--game-root")
                ?? throw new ArgumentException("Selected game folder missing."));
            report = GameInstallationLayout.ReportPath(launcher, game);
            var transaction = UpdateTransaction.ForPlayerGame(launcher, game);
            // Recovery mode finishes or rolls back a pending transaction without needing a
            // manifest or package. It rewrites the report with the backup path read from the
            // previous report, so that path survives the overwrite.
            if (args.Contains("--recover-only"))
            {
                transaction.RecoverPending();
                string? backup = BackupFromReport();
                // A failure while pruning old backups is swallowed, so cleanup problems never turn
                // a finished recovery into a failure.
                try { transaction.PruneGameBackups(backup); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { }
                Report(true, "", true, backup: backup);
                return 0;
            }
            GameInstallationLayout.AssertDownloadsEnabled(launcher);
            string? manifest = Value("--manifest"); if (manifest is null) throw new ArgumentException("Signed manifest missing.");
            // The size is checked before the file is read, so a manifest over 64 KiB is rejected
            // without being loaded into memory.
            if (new FileInfo(manifest).Length > 64 * 1024) throw new InvalidDataException("Signed manifest is oversized.");
            var signed = JsonSerializer.Deserialize<SignedArtifact>(File.ReadAllBytes(manifest), DesktopProfileStore.JsonOptions)
                ?? throw new InvalidDataException("Signed manifest is empty.");
            // The signature check runs against the embedded value, and only then are the product
            // and local-test flags trusted.
            var artifact = SignedUpdate.Verify(signed, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==");
            if (artifact.Product != "Game" || artifact.LocalTestsOnly) throw new InvalidDataException("Not a public game package.");
            string? delta = Value("--delta");
            // A delta and a full package are mutually exclusive. With neither flag present, the
            // package branch throws "Package missing."
            if (delta is not null && Value("--package") is not null)
                throw new ArgumentException("Choose a package or a partial update.");
            string keptBackup = delta is not null
                ? await transaction.ApplyDeltaAsync(delta, artifact, RunInstalledProbe, signed, new InstallationProgress())
                : await transaction.ApplyAsync(Value("--package")
                    ?? throw new ArgumentException("Package missing."), artifact, RunInstalledProbe, new InstallationProgress(), signed);
            // The report is written before pruning, so a pruning failure cannot erase the record
            // of the kept backup and version.
            Report(true, "", false, backup: keptBackup, version: artifact.Version);
            try { transaction.PruneGameBackups(keptBackup); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { }
            return 0;

            // This health callback is handed to the transaction. It reopens the installed release
            // and refuses to run anything except the executable the transaction names. Output goes
            // into a fresh, uniquely named evidence folder under the game state root.
            async Task<bool> RunInstalledProbe(string executable)
            {
                string evidence = Path.Combine(GameInstallationLayout.StateRoot(launcher, game), "health-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(evidence);
                using var installedRelease = InstalledGameRelease.Open(game, CancellationToken.None, null, artifact);
                if (!installedRelease.Executable.Equals(executable, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Installed probe target changed.");
                var startInfo = PublicGamePackageProbe.CreateStartInfo(
                    installedRelease.Executable, game, evidence);
                // Both the process wait and the bounded output readers share one one-minute
                // deadline. When it expires, the wait throws OperationCanceledException, which
                // leaves this callback after the cleanup below.
                using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(1));
                using var process = Process.Start(startInfo)
                    ?? throw new IOException("Could not start the installed package check.");
                var stdout = PublicGamePackageProbe.ReadBoundedAsync(
                    process.StandardOutput, deadline.Token);
                var stderr = PublicGamePackageProbe.ReadBoundedAsync(
                    process.StandardError, deadline.Token);
                try
                {
                    await Task.WhenAll(process.WaitForExitAsync(deadline.Token), stdout, stderr);
                    // The release is checked again after the process exits, so an installation
                    // that changed during the probe is not accepted.
                    installedRelease.AssertCurrent();
                    await File.WriteAllTextAsync(Path.Combine(evidence, "stdout.log"),
                        await stdout, CancellationToken.None);
                    await File.WriteAllTextAsync(Path.Combine(evidence, "stderr.log"),
                        await stderr, CancellationToken.None);
                    return PublicGamePackageProbe.Accept(
                        process.ExitCode, await stdout, await stderr);
                }
                finally
                {
                    // Cleanup runs on every path: a still-running probe and its child processes
                    // are killed, and the readers are cancelled and drained. Their cancellation or
                    // size errors are swallowed so they do not mask the original exception or
                    // result.
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                        await process.WaitForExitAsync();
                    }
                    deadline.Cancel();
                    try { await Task.WhenAll(stdout, stderr); }
                    catch (Exception exception) when (exception is
                        OperationCanceledException or InvalidDataException) { }
                }
            }
        }
        catch (Exception exception) { Report(false, exception.Message); return 1; }

        // Returns the token after the first occurrence of a flag. It returns null when the flag is
        // absent or is the last argument, so ["--game-root"] yields null.
        string? Value(string name)
        {
            int index = Array.IndexOf(args, name);
            return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
        }

        // Reads the "backup" string from the previous report. It returns null when that report is
        // missing, over 64 KiB, unreadable, malformed, or has a non-string value.
        string? BackupFromReport()
        {
            try
            {
                if (report is null || !File.Exists(report) || new FileInfo(report).Length > 64 * 1024) return null;
                using var document = JsonDocument.Parse(File.ReadAllBytes(report));
                return document.RootElement.TryGetProperty("backup", out var path)
                    && path.ValueKind == JsonValueKind.String ? path.GetString() : null;
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
        }

        // Writes nothing when the report path is unknown. Otherwise it creates the parent folder
        // and replaces the report through AtomicWrite with the outcome and a UTC completion time.
        void Report(bool success, string error, bool recovery = false,
            string? backup = null, string? version = null)
        {
            if (report is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(report)!);
            DesktopProfileStore.AtomicWrite(report, JsonSerializer.Serialize(new
            {
                success,
                error,
                recovery,
                backup,
                version,
                completedAt = DateTimeOffset.UtcNow
            }));
        }
    }
}

/// <summary>
/// Replaces a portable launcher in place from a helper process running outside that launcher's
/// folder.
/// </summary>
internal static class PortableLauncherUpdater
{
    public static async Task<int> RunAsync(string[] args)
    {
        string root = LauncherUpdateLayout.ValidateRoot(ReadArgument("--launcher-root"));
        string executable = Path.Combine(root, "GARVIRA Launcher.exe");
        string report = LauncherUpdateLayout.ReportPath(root);
        var transaction = new UpdateTransaction(root, "Launcher", root);
        // Set once the manifest is verified. It is shared by the status report and the uninstall
        // entry, and stays null in recovery mode.
        string? version = null;
        bool canRestart = false;
        FileStream? lease = null;
        try
        {
            string helper = Environment.ProcessPath;
            // The trailing separator keeps prefix matches exact: with root C:\A, a helper at
            // C:\AB\x.exe is accepted, while one at C:\A\x.exe is refused.
            if (helper.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update helper must run outside the installation.");
            UpdateArtifact? artifact = null;
            if (!args.Contains("--recover-only"))
            {
                string manifestPath = ReadArgument("--manifest") ?? throw new ArgumentException("Signed manifest missing.");
                if (new FileInfo(manifestPath).Length > 64 * 1024)
                    throw new InvalidDataException("Signed manifest is oversized.");
                var signed = JsonSerializer.Deserialize<SignedArtifact>(File.ReadAllText(manifestPath), DesktopProfileStore.JsonOptions)
                    ?? throw new InvalidDataException("Signed manifest is empty.");
                artifact = SignedUpdate.Verify(signed, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==");
                version = artifact.Version;
                if (artifact.Product != "Launcher" || artifact.LocalTestsOnly)
                    throw new InvalidDataException("Not a public launcher update.");
                // The package file is checked against the verified artifact before any wait, lease
                // or file change.
                await SignedUpdate.VerifyFileAsync(ReadArgument("--package"), artifact);
            }
            // The parent handshake runs only when --parent parses as an integer. The process must
            // have the launcher executable as its main module and a UTC start time equal to
            // --parent-start, so a reused process id is rejected.
            if (int.TryParse(ReadArgument("--parent"), out int parentId))
            {
                try
                {
                    using var parent = Process.GetProcessById(parentId);
                    if (!string.Equals(parent.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)
                        || !long.TryParse(ReadArgument("--parent-start"), out long startTicks) ||
                        parent.StartTime.ToUniversalTime().Ticks != startTicks)
                        throw new InvalidDataException("The requesting launcher process differs.");
                    string? signal = ReadArgument("--ready-file");
                    if (signal is not null)
                    {
                        // The readiness file must sit directly in the launcher state root before
                        // the token is written to it.
                        if (!Path.GetDirectoryName(Path.GetFullPath(signal))!.Equals(LauncherUpdateLayout.StateRoot(root),
                                StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Invalid update readiness file.");
                        DesktopProfileStore.AtomicWrite(signal, ReadArgument("--ready-token")!);
                    }
                    // A parent still alive after 45 seconds raises TimeoutException, which reaches
                    // the outer failure handler.
                    await parent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45));
                }
                catch (ArgumentException) { }
                canRestart = true;
            }
            // The lease is taken only after the parent wait. It is released before each restart,
            // so the started launcher runs while this helper holds no lease.
            lease = LauncherUpdateLayout.AcquireUpdateLease(root);
            if (args.Contains("--recover-only"))
            {
                transaction.RecoverPending();
                // Recovery counts as successful only if a launcher executable exists once the
                // pending transaction is resolved.
                if (!File.Exists(executable))
                    throw new IOException("The previous launcher could not be restored.");
                WriteStatusReport(false, "Interrupted launcher update was recovered.", recovery: true);
                lease.Dispose();
                lease = null;
                RestartLauncher(true);
                return 0;
            }
            var current = Version.Parse(FileVersionInfo.GetVersionInfo(executable).FileVersion!);
            if (Version.Parse(version ?? throw new InvalidDataException("Update version missing."))
                <= new Version(current.Major, current.Minor, current.Build))
                throw new InvalidDataException("The update is not newer than the installed launcher.");
            // Runs the candidate with health flags for up to 45 seconds and kills its process tree
            // on timeout. It passes only when the candidate exits with 0, writes the health file,
            // reports success, and reports exactly the artifact version.
            async Task<bool> VerifyCandidateHealth(string candidate)
            {
                string health = Path.Combine(LauncherUpdateLayout.StateRoot(root), "health-" + Guid.NewGuid().ToString("N") + ".json");
                var startInfo = new ProcessStartInfo(candidate)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = root
                };
                startInfo.ArgumentList.Add("--self-update-health");
                startInfo.ArgumentList.Add("--health-output");
                startInfo.ArgumentList.Add(health);
                using var process = Process.Start(startInfo)!;
                bool timedOut = false;
                try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(45)); }
                catch (TimeoutException) { timedOut = true; }
                if (timedOut)
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync();
                    return false;
                }
                if (process.ExitCode != 0 || !File.Exists(health)) return false;
                using var document = JsonDocument.Parse(File.ReadAllText(health));
                return document.RootElement.GetProperty("success").GetBoolean()
                    && document.RootElement.GetProperty("version").GetString() == artifact!.Version;
            }
            // ApplyAsync returns the backup location, which goes into the success report.
            string backup = await transaction.ApplyAsync(
                ReadArgument("--package") ?? throw new ArgumentException("Package missing."),
                artifact, VerifyCandidateHealth);
            WriteStatusReport(true, "", backup);
            // A failure to update the registry does not fail an update that has already been
            // applied.
            try { UpdateUninstallEntry(); }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
            lease.Dispose();
            lease = null;
            RestartLauncher(false);
            return 0;
        }
        catch (Exception exception)
        {
            WriteStatusReport(false, exception.Message);
            lease?.Dispose();
            lease = null;
            // A restart after failure needs a completed parent handshake, an existing executable,
            // no journal left behind, and no launcher process still running from the root.
            if (canRestart && File.Exists(executable)
                && !File.Exists(transaction.JournalPath)
                && !UpdateTransaction.HasRunningApplication(root))
                RestartLauncher(true);
            return 1;
        }
        finally { lease?.Dispose(); }

        string? ReadArgument(string name)
        {
            int index = Array.IndexOf(args, name);
            return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
        }

        // Report write errors are swallowed, so reporting can never replace the real outcome or
        // exit code.
        void WriteStatusReport(bool success, string error, string? backup = null, bool recovery = false)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(report)!);
                DesktopProfileStore.AtomicWrite(report, JsonSerializer.Serialize(new
                {
                    success,
                    version,
                    error,
                    backup,
                    recovery,
                    completedAt = DateTimeOffset.UtcNow
                }, DesktopProfileStore.JsonOptions));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        // --no-restart suppresses the launch. A restart after failure adds
        // --skip-self-update-once. Probe flags are forwarded only when the probe folder resolves
        // under the temporary path, and a missing probe version is passed as an empty string.
        void RestartLauncher(bool afterFailure = false)
        {
            if (args.Contains("--no-restart")) return;
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = root
            };
            if (afterFailure) startInfo.ArgumentList.Add("--skip-self-update-once");
            string? probe = ReadArgument("--update-probe-dir");
            if (probe is not null)
            {
                string full = Path.GetFullPath(probe);
                if (!full.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update probe must be temporary.");
                foreach (string value in new[] { "--self-update-smoke", "--update-probe-dir", full,
                    "--update-probe-version", ReadArgument("--update-probe-version") ?? "" })
                    startInfo.ArgumentList.Add(value);
            }
            Process.Start(startInfo);
        }

        // Updates the uninstall entry's version only when its recorded install location matches
        // this root, ignoring trailing backslashes: C:\Games\L\ matches root C:\Games\L. A missing
        // key or a non-string location leaves the entry untouched.
        void UpdateUninstallEntry()
        {
            using var uninstall = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{43AFB94A-5889-450B-9297-FD2EE444B6BC}_is1", writable: true);
            if (uninstall?.GetValue("InstallLocation") is not string registered
                || !Path.GetFullPath(registered).TrimEnd('\\').Equals(root, StringComparison.OrdinalIgnoreCase))
                return;
            uninstall.SetValue("DisplayVersion", version!);
        }
    }
}
