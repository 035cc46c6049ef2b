using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Desktop.Shared;

/// <summary>
/// Journaled replacement of one product's install folder. A new build is staged beside the
/// folder, swapped in, and kept only when the caller's startup check passes; otherwise the
/// previous folder comes back. The replaced folder stays beside it as a backup, and the journal
/// beside it lets RecoverPending undo a swap that a crash or power loss interrupted.
/// </summary>
public sealed class UpdateTransaction
{
    private readonly string root, product, installRoot;
    private string? progressFile;

    public UpdateTransaction(string workspace, string product)
        : this(workspace, product, ProductRoot(workspace, product)) { }

    public UpdateTransaction(string root, string product, string installRoot)
    {
        this.root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        this.product = product;
        this.installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
    }

    /// <summary>The local-test Game lives in the test storage folder the workspace names.</summary>
    public static UpdateTransaction ForLocalTestGame(string workspace)
        => new(workspace, "Game", (LocalTestGameStorage.Read(workspace)
            ?? throw new InvalidDataException("Local test storage is not configured.")).Target);

    /// <summary>A player's game folder; its install progress goes to the launcher's progress file.</summary>
    public static UpdateTransaction ForPlayerGame(string launcherRoot, string gameRoot)
        => new(launcherRoot, "Game", gameRoot) { progressFile = GameInstallationLayout.ProgressPath(launcherRoot, gameRoot) };

    public string Executable => Path.Combine(installRoot, product == "Game" ? "GARVIRA.exe" : "GARVIRA " + product + ".exe");

    public string JournalPath => ServicePath(installRoot, product, "journal.json");

    /// <summary>
    /// Service items sit beside the install folder and share one prefix per product and folder,
    /// e.g. .garvira-game-&lt;key&gt;-backup-&lt;id&gt;.
    /// </summary>
    internal static string ServicePath(string installRoot, string product, string name)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        return Path.Combine(Path.GetDirectoryName(full) ?? throw new ArgumentException("The install folder needs a parent folder."),
            ".garvira-" + product.ToLowerInvariant() + "-" + DesktopProfileStore.WorkspaceKey(full) + "-" + name);
    }

    private static string ProductRoot(string workspace, string product) => product switch
    {
        "Game" => Path.Combine(workspace, "GARVIRA Game", "current"),
        "ServerPanel" => Path.Combine(workspace, "GARVIRA ServerPanel", "dist", "desktop"),
        _ => Path.Combine(workspace, "GARVIRA " + product)
    };

    /// <summary>True while any process runs an image from inside root.</summary>
    public static bool HasRunningApplication(string root)
    {
        string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
            using (process)
                try
                {
                    if (process.MainModule?.FileName is { } image && image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                // Processes of other users, or ones that exited meanwhile, can't be inspected.
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException) { }
        return false;
    }

    private sealed record Journal(string Staged, string? Backup, string Failed);

    /// <summary>
    /// Undoes an interrupted swap from its journal: a staged folder is removed, an unchecked new
    /// folder is set aside as .garvira-failed-*, and the backup returns to the install folder.
    /// Without a journal nothing happens.
    /// </summary>
    public void RecoverPending(InstallationProgress? progress = null)
    {
        if (!File.Exists(JournalPath)) return;
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(JournalPath), DesktopProfileStore.JsonOptions)
            ?? throw new InvalidDataException("The install journal is empty.");
        progress?.Stage(5);
        // Only names are kept in the journal, so recovery never touches anything outside the
        // install folder's parent.
        string parent = Path.GetDirectoryName(installRoot)!;
        string staged = Path.Combine(parent, Path.GetFileName(journal.Staged));
        string? backup = journal.Backup is null ? null : Path.Combine(parent, Path.GetFileName(journal.Backup));
        // A missing staged folder means it was already moved into place, so what sits there now
        // is the unchecked build; an existing backup means the old build was already moved out.
        bool swapped = !Directory.Exists(staged) && (backup is null || Directory.Exists(backup));
        if (Directory.Exists(staged)) DeleteTree(staged);
        if (swapped && Directory.Exists(installRoot))
            Directory.Move(installRoot, Path.Combine(parent, Path.GetFileName(journal.Failed)));
        if (backup is not null && Directory.Exists(backup) && !Directory.Exists(installRoot))
            Directory.Move(backup, installRoot);
        File.Delete(JournalPath);
    }

    /// <summary>
    /// Deletes this folder's backups except keep (the one the last report names); null or "" (a
    /// first install) keeps none.
    /// </summary>
    public void PruneGameBackups(string? keep)
    {
        string prefix = ServicePath(installRoot, product, "backup-");
        foreach (string backup in Directory.EnumerateDirectories(Path.GetDirectoryName(prefix)!, Path.GetFileName(prefix) + "*"))
            if (string.IsNullOrEmpty(keep) || !Path.GetFullPath(backup).Equals(Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                DeleteTree(backup);
    }

    /// <summary>
    /// Installs a package zip that matches the artifact. Returns the backup of the replaced folder,
    /// or "" for a first install.
    /// </summary>
    public async Task<string> ApplyAsync(string package, UpdateArtifact artifact, Func<string, Task<bool>> verifyStartup,
        InstallationProgress? progress = null, SignedArtifact? signed = null)
    {
        Begin(progress);
        await SignedUpdate.VerifyFileAsync(package, artifact);
        string staged = Stage();
        try
        {
            progress?.Stage(2);
            using var archive = ZipFile.OpenRead(package);
            long total = archive.Entries.Sum(entry => entry.Length), done = 0;
            foreach (var entry in archive.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(staged, entry.FullName));
                // An entry naming a path outside the staged folder is refused, not extracted.
                if (!target.StartsWith(staged + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Package entry escapes the installation.");
                if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target);
                progress?.Measure(done += entry.Length, total);
            }
            // The launcher keeps its sign-in in user-state inside its folder; an update carries it
            // over, as the launcher's update offer promises.
            if (product == "Launcher") CopyTree(Path.Combine(installRoot, "user-state"), Path.Combine(staged, "user-state"));
            WriteRelease(staged, signed);
        }
        catch { DeleteTree(staged); throw; }
        return await SwapAsync(staged, verifyStartup, progress);
    }

    /// <summary>
    /// Installs a delta folder: every file of its signed garvira-files.json comes from the
    /// folder's blobs or, when unchanged, from a file of the installed build with the same hash.
    /// Each copied file is hashed. Returns the backup of the replaced folder.
    /// </summary>
    public async Task<string> ApplyDeltaAsync(string deltaDirectory, UpdateArtifact artifact, Func<string, Task<bool>> verifyStartup,
        SignedArtifact signed, InstallationProgress progress)
    {
        Begin(progress);
        byte[] filesJson = await File.ReadAllBytesAsync(Path.Combine(deltaDirectory, "garvira-files.json"));
        var target = GameReleaseDelta.ReadTarget(filesJson, artifact);
        var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string installedList = Path.Combine(installRoot, "garvira-files.json");
        // The installed list needs no signature here: whatever it names is hashed when copied.
        if (File.Exists(installedList))
            foreach (var file in JsonSerializer.Deserialize<GameReleaseFiles>(File.ReadAllBytes(installedList), DesktopProfileStore.JsonOptions)?.Files ?? [])
                installed.TryAdd(file.Sha256, Path.Combine(installRoot, file.Path));
        string staged = Stage();
        try
        {
            progress.Stage(2);
            long total = target.Files.Sum(file => file.Bytes), done = 0;
            foreach (var file in target.Files)
            {
                string blob = GameReleaseDelta.BlobPath(deltaDirectory, file.Sha256);
                string source = File.Exists(blob) ? blob : installed.GetValueOrDefault(file.Sha256)
                    ?? throw new InvalidDataException("The partial update lacks " + file.Path + ".");
                string destination = Path.Combine(staged, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination);
                // The copy on disk is hashed, so what gets installed is what was checked.
                await using (var written = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
                    if (written.Length != file.Bytes || !Convert.ToHexString(await SHA256.HashDataAsync(written))
                        .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // Recorded in missing.json, so the launcher's next delta fetches this file
                        // again instead of trusting the damaged copy.
                        GameReleaseDelta.RecordMissing(deltaDirectory, [file.Sha256]);
                        throw new InvalidDataException("Partial update file " + file.Path + " is damaged.");
                    }
                progress.Measure(done += file.Bytes, total);
            }
            await File.WriteAllBytesAsync(Path.Combine(staged, "garvira-files.json"), filesJson);
            WriteRelease(staged, signed);
        }
        catch { DeleteTree(staged); throw; }
        return await SwapAsync(staged, verifyStartup, progress);
    }

    private void Begin(InstallationProgress? progress)
    {
        progress?.Bind(progressFile);
        progress?.Stage(1);
        RecoverPending(progress);
    }

    private string Stage()
    {
        string staged = ServicePath(installRoot, product, "staged-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged);
        return staged;
    }

    /// <summary>The signed envelope is what InstalledGameRelease later verifies in the folder.</summary>
    private static void WriteRelease(string staged, SignedArtifact? signed)
    {
        if (signed is not null)
            DesktopProfileStore.AtomicWrite(Path.Combine(staged, "garvira-release.json"), JsonSerializer.Serialize(signed, DesktopProfileStore.JsonOptions));
    }

    private async Task<string> SwapAsync(string staged, Func<string, Task<bool>> verifyStartup, InstallationProgress? progress)
    {
        string? backup = Directory.Exists(installRoot) ? ServicePath(installRoot, product, "backup-" + Guid.NewGuid().ToString("N")) : null;
        DesktopProfileStore.AtomicWrite(JournalPath, JsonSerializer.Serialize(new Journal(staged, backup,
            Path.Combine(Path.GetDirectoryName(installRoot)!, ".garvira-failed-" + Guid.NewGuid().ToString("N"))), DesktopProfileStore.JsonOptions));
        bool started;
        Exception? failure = null;
        try
        {
            progress?.Stage(5);
            if (backup is not null) Directory.Move(installRoot, backup);
            Directory.Move(staged, installRoot);
            progress?.Stage(6);
            try { started = await verifyStartup(Executable); }
            catch (Exception exception) { started = false; failure = exception; }
        }
        catch { RecoverPending(); throw; }
        if (!started)
        {
            RecoverPending();
            throw new IOException("The installed build failed its startup check; the previous version was restored."
                + (failure is null ? "" : " " + failure.Message), failure);
        }
        // Deleting the journal commits the swap.
        File.Delete(JournalPath);
        progress?.Stage(7);
        return backup ?? "";
    }

    private static void CopyTree(string source, string target)
    {
        if (!Directory.Exists(source)) return;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, true);
        }
    }

    /// <summary>Read-only files (kept so by the World map install) are made writable first.</summary>
    private static void DeleteTree(string directory)
    {
        foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(directory, true);
    }
}
