namespace Garvira.Launcher.Services;

/// <summary>
/// How a launcher command ended; an exit code of -1 means it timed out or gave no code.
/// </summary>
public sealed record CommandResult(int ExitCode, string LogPath, TimeSpan Duration);
