namespace Garvira.Desktop.Shared;

/// <summary>
/// A downloaded and verified update: the envelope file beside it, and either a package archive or,
/// for a delta, the folder that holds its blobs.
/// </summary>
public sealed record PreparedUpdate(string EnvelopePath, string PackagePath, UpdateArtifact Artifact);
