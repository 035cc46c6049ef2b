using System.IO;
using Garvira.Desktop.Shared;
namespace Garvira.Launcher.Services;

/// <summary>
/// Owns the player's installed game bundle. The launcher may update itself in its own folder, while the
/// game files and EXE-adjacent data live only in the selected client directory.
/// </summary>
public static class GameDirectoryService
{
    public const string ClientFolderName = "GARVIRA Client";

    public static string DefaultDirectory(string launcherRoot)
    {
        // The client goes beside the launcher folder, e.g. D:\Games\Launcher\ gives
        // D:\Games\GARVIRA Client. A drive root has no parent and throws.
        string parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherRoot)))?.FullName
            ?? throw new ArgumentException("У лаунчера должна быть отдельная папка.");
        return Path.Combine(parent, ClientFolderName);
    }

    public static string ChooseDefault(LauncherPaths paths)
    {
        // An explicitly chosen player folder is never replaced by a stale developer default. A complete
        // installed client, or first setup near the immutable launcher, always resolves to that client.
        if (GameInstallationLayout.IsInDeveloperWorkspace(paths.ClientRoot)
            || !paths.Profile.GameDirectorySelected && !IsInstalledClient(paths.ClientRoot))
            return DefaultDirectory(paths.LauncherRoot);
        return paths.ClientRoot;
    }

    // Player installations must not run the game from a folder inside the developer workspace.
    public static string? SavedDirectoryProblem(LauncherPaths paths)
    {
        if (!paths.Settings.PlayerInstallation || !paths.Profile.GameDirectorySelected
            || !GameInstallationLayout.IsInDeveloperWorkspace(paths.ClientRoot)) return null;
        return $"Сохранённая папка {paths.ClientRoot} — это рабочая копия разработчика, лаунчер не запускает игру оттуда. Выберите отдельную папку для игры.";
    }

    public static string ResolveInstallationDirectory(string choice, string? selectedDirectory = null)
    {
        // Empty, relative and UNC (\\) choices are rejected.
        if (string.IsNullOrWhiteSpace(choice) || !Path.IsPathFullyQualified(choice.Trim())
            || choice.Trim().StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("Выберите папку на локальном диске.");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(choice.Trim()));
        bool clientFolder = Path.GetFileName(full).Equals(ClientFolderName, StringComparison.OrdinalIgnoreCase);
        bool existingSelection = selectedDirectory is not null
            && full.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedDirectory)),
                StringComparison.OrdinalIgnoreCase);
        // A folder already named for the client, an installed client or the current selection is
        // kept. Otherwise the client folder is nested, e.g. D:\Games becomes D:\Games\GARVIRA
        // Client.
        if (clientFolder || IsInstalledClient(full) || existingSelection) return full;
        return Path.Combine(full, ClientFolderName);
    }

    public static string Validate(string choice, string launcherRoot)
        => GameInstallationLayout.ValidateRoot(choice, launcherRoot);

    public static string Save(LauncherPaths paths, string choice)
    {
        var profile = paths.Profile;
        string clientRoot = Validate(
            ResolveInstallationDirectory(choice, profile.GameDirectorySelected ? paths.ClientRoot : null),
            paths.LauncherRoot);
        Directory.CreateDirectory(clientRoot);
        // The GUID name keeps the probe from colliding with real files. DeleteOnClose removes it
        // once the write test ends.
        string probe = Path.Combine(clientRoot, ".garvira-write-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var stream = new FileStream(
                probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
            stream.WriteByte(0);
        }
        catch (UnauthorizedAccessException)
        {
            throw new IOException("Нет разрешения на запись в выбранную папку.");
        }
        // The profile is saved only after the folder exists and has accepted a write.
        paths.Profiles.Save(profile with
        {
            ClientRoot = clientRoot, ClientExecutable = "GARVIRA.exe", GameDirectorySelected = true
        });
        return clientRoot;
    }

    public static bool EnsureSelectedExists(LauncherPaths paths)
    {
        if (!paths.Settings.PlayerInstallation || !paths.Profile.GameDirectorySelected
            || SavedDirectoryProblem(paths) is not null)
            return false;
        string? root = Path.GetPathRoot(paths.ClientRoot);
        // Nothing is created when the drive is absent, e.g. an unplugged removable disk. True
        // means this call created the folder.
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || Directory.Exists(paths.ClientRoot))
            return false;
        try
        {
            Directory.CreateDirectory(paths.ClientRoot);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static bool IsInstalledClient(string path)
        => File.Exists(Path.Combine(path, "GARVIRA.exe")) && File.Exists(Path.Combine(path, "garvira-build.json"));
}
