/*
 * Checks an installed game client against its signed file list and verifies signed game packages
 * before they are used. A local check first tries a full open of the installed release; if that
 * fails with a data, IO or crypto error, Diagnose verifies the signed metadata itself and sorts
 * the listed files into missing, changed and extra. Changed paths can then be turned into hashes
 * recorded in the delta folder for a repair. Package verification checks the signature, then the
 * archive's size and SHA-256, then its contents under a time limit. Small adapter classes turn
 * each lower-level progress type into a message and a percent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Services;

/// <summary>
/// Percent runs from 0 to 100 and travels with a display message.
/// </summary>
public sealed record VerificationStatus(string Message, double Percent);

/// <summary>
/// Intact is true only when the full open succeeded; ListReadable false means the signed metadata
/// could not be verified, and then FileCount is 0 and all three lists are empty.
/// </summary>
public sealed record GameFilesReport(bool Intact, bool ListReadable, int FileCount,
    IReadOnlyList<string> Missing, IReadOnlyList<string> Changed, IReadOnlyList<string> Extra);

public static class ClientVerificationService
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==";

    /// <summary>
    /// Runs on the thread pool with the built-in key; the Core method takes the key as a parameter
    /// so a different one can be supplied.
    /// </summary>
    public static Task<GameFilesReport> CheckLocalAsync(string clientRoot,
        IProgress<VerificationStatus>? progress, CancellationToken token) =>
        Task.Run(() => CheckLocalCore(clientRoot, progress, token, PublicKey), token);

    internal static GameFilesReport CheckLocalCore(string clientRoot,
        IProgress<VerificationStatus>? progress, CancellationToken token, string publicKey)
    {
        token.ThrowIfCancellationRequested();
        progress?.Report(new("Проверка подписи и списка файлов...", 0));
        try
        {
            // If the release opens without throwing, the client is reported intact and only the
            // entry count is read back from the file list.
            using var release = InstalledGameRelease.OpenCore(clientRoot, null, publicKey, token, new InstalledProgress(progress),
                null, null, true);
            // A file list that deserializes to null counts as 0 files.
            var count = JsonSerializer.Deserialize<GameReleaseFiles>(
                File.ReadAllBytes(Path.Combine(release.Root, "garvira-files.json")),
                DesktopProfileStore.JsonOptions)?.Files.Length ?? 0;
            return new(true, true, count, [], [], []);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException
            or JsonException or CryptographicException or FormatException or ArgumentException)
        {
            // The signed manifest is unreadable.  Diagnose file damage below.
        }
        // Exceptions outside the filtered types, including cancellation, propagate instead of
        // reaching this point.
        token.ThrowIfCancellationRequested();
        progress?.Report(new("Поиск повреждённых файлов...", 0));
        return Diagnose(clientRoot, publicKey, progress, token);
    }

    private static GameFilesReport Diagnose(string clientRoot, string publicKey,
        IProgress<VerificationStatus>? progress, CancellationToken token)
    {
        // Trimming the trailing separator makes the prefix test below exact: with root C:\Game,
        // C:\Game\bin\a.dll passes while C:\GameX\a.dll does not.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientRoot));
        GameReleaseFiles manifest;
        try
        {
            var releasePath = Path.Combine(full, "garvira-release.json");
            var filesPath = Path.Combine(full, "garvira-files.json");
            // Sizes are capped at 64 KiB and 16 MiB before reading; a missing file throws from
            // FileInfo.Length as an IOException and yields the unreadable report.
            if (new FileInfo(releasePath).Length > 65536 ||
                new FileInfo(filesPath).Length > 16777216)
                throw new InvalidDataException();
            var release = SignedUpdate.Verify(JsonSerializer.Deserialize<SignedArtifact>(
                File.ReadAllBytes(releasePath), DesktopProfileStore.JsonOptions)
                ?? throw new InvalidDataException(), publicKey);
            var manifestBytes = File.ReadAllBytes(filesPath);
            // The release record carries the list's hash, so a list that does not match the signed
            // release is rejected; hex case is ignored.
            if (!Convert.ToHexString(SHA256.HashData(manifestBytes))
                .Equals(release.InstalledFilesSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
            manifest = InstalledGameRelease.Decode(manifestBytes, release);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException
            or JsonException or CryptographicException or FormatException or ArgumentException)
        {
            // Missing or forged signed metadata is not reconstructed.
            return new(false, false, 0, [], [], []);
        }
        var missing = new List<string>();
        var changed = new List<string>();
        // The two metadata files are expected so they are never reported as extra.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "garvira-release.json", "garvira-files.json" };
        // Total is at least 1 so an empty list cannot divide by zero; with files of 300 and 700
        // bytes, progress reads 30% after the first and 100% after the second.
        long total = Math.Max(1, manifest.Files.Sum(entry => entry.Bytes)), checkedBytes = 0;
        foreach (var entry in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            expected.Add(entry.Path);
            // An entry that resolves outside the root, such as ../x, is counted as changed and
            // never opened.
            var path = Path.GetFullPath(Path.Combine(full, entry.Path.Replace('/', '\\')));
            if (!path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                changed.Add(entry.Path);
                continue;
            }
            var info = new FileInfo(path);
            if (!info.Exists) missing.Add(entry.Path);
            else if (info.Length != entry.Bytes || (info.Attributes & FileAttributes.ReparsePoint) != 0) changed.Add(entry.Path);
            else
            {
                try
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                        1048576, FileOptions.SequentialScan);
                    if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        changed.Add(entry.Path);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { changed.Add(entry.Path); }
            }
            // Listed bytes are added whatever the outcome, so progress reaches 100% even when
            // files are missing.
            checkedBytes += entry.Bytes;
            var percent = checkedBytes * 100d / total;
            progress?.Report(new($"Поиск повреждённых файлов: {percent:0}%", percent));
        }
        var extra = new List<string>();
        // Reparse points and inaccessible folders are skipped; found paths use forward slashes and
        // are matched case-insensitively against the expected set.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        foreach (var path in Directory.EnumerateFiles(full, "*", options))
        {
            var relative = Path.GetRelativePath(full, path).Replace('\\', '/');
            if (!expected.Contains(relative)) extra.Add(relative);
        }
        // Intact stays false here even when all three lists come out empty.
        return new(false, true, manifest.Files.Length, missing, changed, extra);
    }

    /// <summary>
    /// Records the listed hashes of the files a check found changed in missing.json of target's
    /// delta folder. The delta reuses installed files by size, so a damaged file of the listed size
    /// is fetched in the repair only through this record.
    /// </summary>
    public static void RecordChanged(string workspace, SignedArtifact target, string clientRoot, IReadOnlyList<string> changed)
        => RecordChangedCore(workspace, target, clientRoot, changed, PublicKey);

    internal static void RecordChangedCore(string workspace, SignedArtifact target, string clientRoot,
        IReadOnlyList<string> changed, string publicKey)
    {
        // Nothing is recorded when there are no changed paths or the installed metadata cannot be
        // read; the target's signature is verified before its delta folder is chosen.
        if (changed.Count == 0 || GameReleaseDelta.ReadInstalledOrNothing(clientRoot, publicKey) is not { } installed) return;
        // Changed paths are matched case-insensitively to installed entries, and only their hashes
        // are passed on.
        GameReleaseDelta.RecordMissing(SiteClientDownloadClient.DeltaDirectory(workspace, SignedUpdate.Verify(target, publicKey)),
            installed.Files.Where(file => changed.Contains(file.Path, StringComparer.OrdinalIgnoreCase)).Select(file => file.Sha256));
    }

    public static Task VerifyInstalledAsync(SignedArtifact envelope, string clientRoot,
        IProgress<VerificationStatus>? progress, CancellationToken token) =>
        Task.Run(() => VerifyInstalledCore(envelope, clientRoot, progress, token, PublicKey),
            token);

    /// <summary>
    /// Only a signed public Game release is accepted; the returned byte count is dropped by the
    /// async wrapper.
    /// </summary>
    internal static long VerifyInstalledCore(SignedArtifact envelope, string clientRoot,
        IProgress<VerificationStatus>? progress, CancellationToken token, string publicKey)
    {
        token.ThrowIfCancellationRequested();
        var artifact = SignedUpdate.Verify(envelope, publicKey);
        if (artifact.Product != "Game" || artifact.LocalTestsOnly)
            throw new InvalidDataException("Требуется подписанный публичный выпуск игры.");
        progress?.Report(new("Проверка подписи и списка файлов...", 0));
        using var release = InstalledGameRelease.OpenCore(clientRoot, null, publicKey, token,
            new InstalledProgress(progress), artifact, null, true);
        token.ThrowIfCancellationRequested();
        return release.HashedBytes;
    }

    public static async Task VerifyAsync(string workspace, SignedArtifact envelope, string source, string clientRoot,
        IProgress<VerificationStatus>? progress, CancellationToken token)
    {
        var artifact = SignedUpdate.Verify(envelope, PublicKey);
        if (artifact.Product != "Game") throw new InvalidDataException("Требуется подписанный пакет игры.");
        string package;
        Uri? uri;
        // A local path or file URI takes the package from the same folder as the source:
        // D:\dl\game.json with Package game.zip gives D:\dl\game.zip. Any other absolute URI is
        // downloaded first.
        if (!Uri.TryCreate(source, UriKind.Absolute, out uri) || uri.IsFile)
            package = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(uri?.IsFile == true ? uri.LocalPath : Path.GetFullPath(source))!,
                artifact.Package));
        else
            package = (await SignedUpdate.PrepareAsync(workspace, envelope, source,
                new InlineProgress(percent => progress?.Report(new($"Загрузка пакета: {percent:0}%", percent))),
                token).ConfigureAwait(false)).PackagePath;
        await VerifyPackageAsync(package, artifact, clientRoot, progress, token).ConfigureAwait(false);
    }

    public static Task VerifyPreparedAsync(PreparedUpdate prepared, string clientRoot,
        IProgress<VerificationStatus>? progress, CancellationToken token)
    {
        // The envelope is read again from disk and must still match the artifact kept in prepared,
        // so a changed description fails before the package is read.
        var artifact = SignedUpdate.Verify(
            JsonSerializer.Deserialize<SignedArtifact>(File.ReadAllBytes(prepared.EnvelopePath),
                DesktopProfileStore.JsonOptions) ?? throw new InvalidDataException("Описание пакета отсутствует."),
            PublicKey);
        if (artifact != prepared.Artifact || artifact.Product != "Game" || artifact.LocalTestsOnly)
            throw new InvalidDataException("Описание пакета игры изменилось.");
        return VerifyPackageAsync(prepared.PackagePath, artifact, clientRoot, progress, token);
    }

    private sealed class InstalledProgress(IProgress<VerificationStatus>? target) : IProgress<OperationUpdate>
    {
        public void Report(OperationUpdate value)
        {
            // A zero total shows as 100%; the detail text is appended only when non-empty.
            var percent = value.TotalBytes > 0 ? value.CompletedBytes * 100d / value.TotalBytes : 100;
            target?.Report(new($"Проверка файлов: {percent:0.0}%{(value.Detail.Length == 0 ? "" : " · " + value.Detail)}",
                percent));
        }
    }

    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    private sealed class DetailedProgress(IProgress<VerificationStatus>? target)
        : IProgress<ClientVerificationProgress>
    {
        public void Report(ClientVerificationProgress value) =>
            target?.Report(new($"Проверка файлов: {value.Percent:0.0}% · {value.FileName}", value.Percent));
    }

    private static async Task VerifyPackageAsync(string package, UpdateArtifact artifact, string clientRoot,
        IProgress<VerificationStatus>? progress, CancellationToken token)
    {
        // The linked source cancels on either the caller's token or the artifact's verification
        // budget, whichever comes first.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
        bounded.CancelAfter(Garvira.Desktop.Shared.GamePackageBudget.VerificationTimeout(artifact));
        token = bounded.Token;
        // The size is checked first, so a wrong-sized archive fails before any hashing.
        if (new FileInfo(package).Length != artifact.Bytes)
            throw new InvalidDataException("Размер подписанного пакета не совпадает.");
        progress?.Report(new("Проверка подписи и архива...", 0));
        await using var stream = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read,
            131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
        long read = 0;
        // The callback adds up bytes as they are hashed; 25 MB of a 100 MB archive reports 25%.
        if (!Convert.ToHexString(await ClientPackageVerifier.HashAsync(stream, count =>
        {
            read += count;
            var percent = read * 100d / artifact.Bytes;
            progress?.Report(new($"Проверка архива: {percent:0}%", percent));
        }, token).ConfigureAwait(false)).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Подписанный архив игры повреждён.");
        // Contents are checked against the client only after the whole archive matches its signed
        // hash.
        await ClientPackageVerifier.VerifyDetailedAsync(package, clientRoot, new DetailedProgress(progress),
            token, artifact).ConfigureAwait(false);
    }
}
