namespace Garvira.Desktop.Shared;

/// <summary>
/// The verified payload of a SignedArtifact. Package is a path relative to the envelope's source,
/// or a URL; Sha256 and Bytes describe that package.
/// </summary>
public sealed record UpdateArtifact
{
    public string Product { get; init; } = "";
    public string Version { get; init; } = "";
    public string Package { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Bytes { get; init; }
    public bool LocalTestsOnly { get; init; }
    public string? LocalTestPolicySha256 { get; init; }
    /// <summary>
    /// SHA-256 of the release's garvira-files.json; sharing uses it as the release id.
    /// </summary>
    public string InstalledFilesSha256 { get; init; } = "";
    public string ClientBuildSha256 { get; init; } = "";
}
