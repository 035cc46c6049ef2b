namespace Garvira.Launcher.Services;

/// <summary>
/// A program the launcher runs with its output logged to a session log named after
/// LogNamePrefix.
/// </summary>
public sealed record LauncherCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    string LogNamePrefix,
    bool CaptureOutput = true);
