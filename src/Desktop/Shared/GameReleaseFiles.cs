namespace Garvira.Desktop.Shared;

/// <summary>
/// The garvira-files.json of a game release: every installed file with its SHA-256 and size. Its
/// own SHA-256 is the signed UpdateArtifact.InstalledFilesSha256.
/// </summary>
public sealed record GameReleaseFiles(GameReleaseFile[] Files);
