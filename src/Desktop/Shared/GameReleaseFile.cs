namespace Garvira.Desktop.Shared;

/// <summary>
/// One listed file. Path is relative to the game folder, with '/' separators.
/// </summary>
public sealed record GameReleaseFile(string Path, string Sha256, long Bytes);
