using System.Text;

namespace Garvira.Launcher.Services;

/// <summary>
/// Hands the local server's join ticket to the developer client: the game reads the file named by
/// its <c>GARVIRA_GAME_JOIN_FILE</c> environment variable.
/// </summary>
public static class GameJoinCredential
{
    /// <summary>
    /// Writes the ticket as UTF-8 to a new file in <c>Desktop Shared/join</c> of the workspace and
    /// returns its full path.
    /// </summary>
    public static string WriteHandoff(string workspaceRoot, string ticket)
    {
        string directory = Path.GetFullPath(Path.Combine(workspaceRoot, "Desktop Shared", "join"));
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".credential");
        // CreateNew never reuses or overwrites an earlier handoff.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(Encoding.UTF8.GetBytes(ticket));
        return path;
    }
}
