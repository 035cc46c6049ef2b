using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace Garvira.Desktop.Shared;

/// <summary>
/// A game folder whose signed garvira-release.json, garvira-files.json and every listed file were
/// verified. The files stay open for reading while the object lives, so they can't be replaced
/// underneath it, and AssertCurrent notices a file that changed anyway.
/// </summary>
public sealed class InstalledGameRelease : IDisposable
{
    private const string ReleaseKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==";
    private readonly List<(FileStream Handle, long Bytes, DateTime Written)> held = [];
    private bool disposed;

    private InstalledGameRelease(string root, UpdateArtifact artifact)
    {
        Root = root;
        Artifact = artifact;
    }

    public string Root { get; }
    public string Executable => Path.Combine(Root, "GARVIRA.exe");
    public UpdateArtifact Artifact { get; }
    /// <summary>The listed file whose hash the release signs as its client build; "" when none is.</summary>
    public string AssemblyPath { get; private set; } = "";
    /// <summary>Bytes actually hashed; files the verified-file cache already knew are not counted.</summary>
    public long HashedBytes { get; private set; }

    public static InstalledGameRelease Open(string root, CancellationToken token, IProgress<OperationUpdate>? progress,
        UpdateArtifact? expected = null)
        => OpenCore(root, null, ReleaseKey, token, progress, expected, null, true);

    /// <summary>
    /// Verifies the release in root with publicKey. A launcherRoot makes root pass
    /// GameInstallationLayout.ValidateSelected first; expected must equal the signed artifact;
    /// useCache lets files with a known identity and hash skip hashing (cachePath, or the user's
    /// cache when null).
    /// </summary>
    public static InstalledGameRelease OpenCore(string root, string? launcherRoot, string publicKey, CancellationToken token,
        IProgress<OperationUpdate>? progress, UpdateArtifact? expected, string? cachePath, bool useCache)
    {
        string full = launcherRoot is null ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
            : GameInstallationLayout.ValidateSelected(launcherRoot, root);
        var releaseFile = Hold(Path.Combine(full, "garvira-release.json"), 65536);
        var filesFile = Hold(Path.Combine(full, "garvira-files.json"), 16 * 1024 * 1024);
        InstalledGameRelease? release = null;
        try
        {
            var artifact = SignedUpdate.Verify(JsonSerializer.Deserialize<SignedArtifact>(ReadAll(releaseFile), DesktopProfileStore.JsonOptions)
                ?? throw new InvalidDataException("Installed release is empty."), publicKey);
            if (artifact.Product != "Game" || artifact.LocalTestsOnly || expected is not null && artifact != expected)
                throw new InvalidDataException("Installed release is not the expected game release.");
            release = new InstalledGameRelease(full, artifact);
            release.held.Add((releaseFile, releaseFile.Length, File.GetLastWriteTimeUtc(releaseFile.Name)));
            release.held.Add((filesFile, filesFile.Length, File.GetLastWriteTimeUtc(filesFile.Name)));
            var files = Decode(ReadAll(filesFile), artifact);
            if (!files.Files.Any(file => file.Path.Equals("GARVIRA.exe", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Installed release does not list its executable.");
            if (useCache) VerifiedFileCache.Path ??= cachePath ?? VerifiedFileCache.UserPath;
            long total = files.Files.Sum(file => file.Bytes), done = 0;
            var verified = new List<(VerifiedFileCache.Identity Id, string Hash)>();
            var buffer = new byte[1024 * 1024];
            foreach (var file in files.Files)
            {
                token.ThrowIfCancellationRequested();
                string path = Path.Combine(full, file.Path);
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Installed file is a link: " + file.Path);
                var stream = Hold(path, long.MaxValue);
                release.held.Add((stream, stream.Length, File.GetLastWriteTimeUtc(path)));
                if (stream.Length != file.Bytes) throw new InvalidDataException("Installed file has another size: " + file.Path);
                var identity = Identify(stream.SafeFileHandle);
                if (!(useCache && identity is not null && VerifiedFileCache.Known(identity, file.Sha256)))
                {
                    if (!Hash(stream, buffer).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Installed file is damaged: " + file.Path);
                    release.HashedBytes += file.Bytes;
                    if (identity is not null) verified.Add((identity, file.Sha256));
                }
                if (file.Sha256.Equals(artifact.ClientBuildSha256, StringComparison.OrdinalIgnoreCase)) release.AssemblyPath = path;
                progress?.Report(new OperationUpdate("Проверка файлов", file.Path, done += file.Bytes, total));
            }
            if (useCache) VerifiedFileCache.Remember(verified);
            return release;
        }
        catch
        {
            if (release is null) { releaseFile.Dispose(); filesFile.Dispose(); }
            else release.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Parses a garvira-files.json that hashes to the release's InstalledFilesSha256. Paths must be
    /// relative, '/'-separated, unique and stay inside the folder; hashes are 64 hex digits.
    /// </summary>
    public static GameReleaseFiles Decode(byte[] filesJson, UpdateArtifact release)
    {
        if (!Convert.ToHexString(SHA256.HashData(filesJson)).Equals(release.InstalledFilesSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The file list is not the signed one.");
        var files = JsonSerializer.Deserialize<GameReleaseFiles>(filesJson, DesktopProfileStore.JsonOptions);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "garvira-release.json", "garvira-files.json" };
        if (files?.Files is null || files.Files.Any(file => file is null || string.IsNullOrEmpty(file.Path) || file.Path.Contains('\\')
                || Path.IsPathRooted(file.Path) || file.Path.Split('/').Any(part => part is "" or "." or "..")
                || file.Sha256 is not { Length: 64 } || !file.Sha256.All(Uri.IsHexDigit) || file.Bytes < 0 || !paths.Add(file.Path)))
            throw new InvalidDataException("The file list is malformed.");
        return files;
    }

    /// <summary>
    /// Volume serial and file index of an open file (Windows); null where the system gives no
    /// stable identity, which only means no cache fast path.
    /// </summary>
    public static VerifiedFileCache.Identity? Identify(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows() || !GetFileInformationByHandle(handle, out var info)
            || !GetFileInformationByHandleEx(handle, 0, out var basic, Marshal.SizeOf<FileBasicInfo>()))
            return null;
        return new(info.VolumeSerialNumber, (ulong)info.FileIndexHigh << 32 | info.FileIndexLow,
            (long)info.FileSizeHigh << 32 | info.FileSizeLow, basic.LastWriteTime, basic.ChangeTime);
    }

    /// <summary>Throws when a held file was changed, replaced or removed since it was verified.</summary>
    public void AssertCurrent()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        foreach (var (handle, bytes, written) in held)
            if (!File.Exists(handle.Name) || handle.Length != bytes || new FileInfo(handle.Name).Length != bytes
                || File.GetLastWriteTimeUtc(handle.Name) != written)
                throw new InvalidDataException("Installed release changed: " + Path.GetRelativePath(Root, handle.Name));
    }

    public void Dispose()
    {
        disposed = true;
        foreach (var (handle, _, _) in held) handle.Dispose();
        held.Clear();
    }

    private static FileStream Hold(string path, long limit)
    {
        // FileShare.Read keeps writers, renames and deletes out while the release is held.
        // Unbuffered, since thousands of files stay open at once.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 0);
        if (stream.Length > limit) { stream.Dispose(); throw new InvalidDataException("Release file is oversized: " + Path.GetFileName(path)); }
        return stream;
    }

    private static string Hash(Stream stream, byte[] buffer)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (int read; (read = stream.Read(buffer)) > 0;) hash.AppendData(buffer, 0, read);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static byte[] ReadAll(FileStream stream)
    {
        var bytes = new byte[stream.Length];
        stream.Position = 0;
        stream.ReadExactly(bytes);
        return bytes;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct FileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileBasicInfo
    {
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        public uint FileAttributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int informationClass, out FileBasicInfo information, int size);
}
