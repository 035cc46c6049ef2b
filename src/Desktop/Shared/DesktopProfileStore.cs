using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvira.Desktop.Shared;

/// <summary>
/// Loads and saves the workspace profile in "Desktop Shared/profile.json". Every save also writes
/// a backup beside it, so a damaged profile is recovered from the backup and RecoveryWarning tells
/// the user.
/// </summary>
public sealed class DesktopProfileStore
{
    public DesktopProfileStore(string workspaceRoot)
    {
        WorkspaceRoot = Path.GetFullPath(workspaceRoot);
    }

    /// <summary>
    /// camelCase when written; read case-insensitively, so the site's payload/signature envelopes
    /// and hand-edited settings files both load.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public string WorkspaceRoot { get; }

    /// <summary>
    /// Set once a load had to fall back to the backup or to the defaults; it stays set, so a later
    /// clean load does not hide it before the launcher shows it.
    /// </summary>
    public string? RecoveryWarning { get; private set; }

    private string ProfilePath => Path.Combine(WorkspaceRoot, "Desktop Shared", "profile.json");

    private string BackupPath => ProfilePath + ".bak";

    public DesktopProfile Load()
    {
        if (!File.Exists(ProfilePath) && !File.Exists(BackupPath))
        {
            return new DesktopProfile();
        }

        if (TryRead(ProfilePath) is { } profile)
        {
            return profile;
        }

        if (TryRead(BackupPath) is { } backup)
        {
            RecoveryWarning = "Профиль был повреждён и восстановлен из резервной копии.";
            return backup;
        }

        RecoveryWarning = "Профиль был повреждён, используются настройки по умолчанию.";
        return new DesktopProfile();
    }

    public void Save(DesktopProfile profile)
    {
        string json = JsonSerializer.Serialize(profile, JsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath)!);
        // The backup is written first, so at every moment at least one of the two files is whole.
        AtomicWrite(BackupPath, json);
        AtomicWrite(ProfilePath, json);
    }

    /// <summary>
    /// A relative ClientRoot is taken from the workspace; an absolute one is used as it is.
    /// </summary>
    public string ResolveClientRoot(DesktopProfile profile)
    {
        return Path.GetFullPath(Path.Combine(WorkspaceRoot, profile.ClientRoot));
    }

    /// <summary>
    /// The developer workspace is the nearest folder at or above the start (the launcher root, or
    /// this program's folder) that holds "Desktop Shared". A player installation has none, and
    /// gets the launcher's own state folder under the user's local application data.
    /// </summary>
    public static string FindWorkspace(string? launcherRoot = null)
    {
        string start = Path.GetFullPath(launcherRoot ?? AppContext.BaseDirectory);
        for (string? folder = start; folder is not null; folder = Path.GetDirectoryName(folder))
        {
            if (Directory.Exists(Path.Combine(folder, "Desktop Shared")))
            {
                return folder;
            }
        }

        return LauncherUpdateLayout.StateRoot(start);
    }

    /// <summary>
    /// Writes a temporary file beside the target and then replaces the target with it, so readers
    /// see either the old or the new contents and never a partial file.
    /// </summary>
    public static void AtomicWrite(string path, string contents)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string staged = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(staged, contents);
            File.Move(staged, full, true);
        }
        finally
        {
            File.Delete(staged);
        }
    }

    /// <summary>
    /// A short, stable key for a folder: the first 16 hex digits of the SHA-256 of its full path,
    /// compared without case as Windows paths are.
    /// </summary>
    public static string WorkspaceKey(string clientRoot)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientRoot)).ToUpperInvariant();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..16];
    }

    private static DesktopProfile? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<DesktopProfile>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
