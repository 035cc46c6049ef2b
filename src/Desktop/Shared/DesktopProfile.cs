namespace Garvira.Desktop.Shared;

/// <summary>
/// The per-workspace profile. ClientRoot may be relative to the workspace
/// (DesktopProfileStore.ResolveClientRoot resolves it).
/// </summary>
public sealed record DesktopProfile
{
    public string ClientRoot { get; init; } = "GARVIRA Game/current";
    public string ClientExecutable { get; init; } = "";
    public string ServerExecutable { get; init; } = "";
    public string Address { get; init; } = "127.0.0.1";
    public int Port { get; init; } = 7777;
    public bool GameDirectorySelected { get; init; }
    public bool MinimizeLauncherOnPlay { get; init; } = true;
    public bool RestoreLauncherAfterGame { get; init; } = true;
    public bool ShareGame { get; init; }
    /// <summary>
    /// Upload limit in MB/s.
    /// </summary>
    public int ShareSpeedMb { get; init; } = 5;
    public bool ShareInGame { get; init; }
    public int ShareInGameKb { get; init; } = 256;
}
