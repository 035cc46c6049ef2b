namespace Garvira.Desktop.Shared;

/// <summary>
/// A signed envelope as the site and the release files carry it: Payload is the UTF-8 JSON of an
/// UpdateArtifact, Signature the base64 ECDSA P-256 signature over those bytes.
/// </summary>
public sealed record SignedArtifact(string Payload, string Signature);
