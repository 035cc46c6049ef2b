/*
 * Builds signed release fixtures for the download tests: a per-instance P-256 key, a temporary
 * root folder, and helpers that write installed files, their file list and a signed release
 * record. Install writes each file, serializes the file list, hashes those exact list bytes and
 * signs a Game artifact that carries the hash. Sign and FileList serialize with
 * DesktopProfileStore.JsonOptions, the options the desktop code uses. TestSite is an
 * HttpMessageHandler whose responses come from a function the test supplies, and it records every
 * request path. Dispose releases the key and deletes the root folder recursively.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garvira.Desktop.Shared;

namespace Garvira.Tests.Download;

/// <summary>
/// A signing key made for the test, and a site whose answers the test supplies.
/// </summary>
internal sealed class TestRelease : IDisposable
{
    /// <summary>
    /// Each instance gets a fresh key, so signatures from one TestRelease never verify against
    /// another instance's PublicKey.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
    public string Root { get; } = Directory.CreateTempSubdirectory("garvira-download-").FullName;

    public SignedArtifact Sign(UpdateArtifact artifact)
    {
        string payload = JsonSerializer.Serialize(artifact, DesktopProfileStore.JsonOptions);
        // The signature covers the UTF-8 bytes of this exact payload string in DER form, not the
        // fixed-width P1363 form, so the verifier must read the same format.
        return new(payload, Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence)));
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so hashes compared against this must use the same
    /// case or compare case-insensitively.
    /// </summary>
    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>Writes a signed release of files into folder, as the installer leaves it.</summary>
    public UpdateArtifact Install(string folder, Dictionary<string, byte[]> files)
    {
        Directory.CreateDirectory(folder);
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        // The release record carries the hash of the list bytes, not of each file, so the bytes
        // written next must be exactly the bytes hashed here.
        byte[] list = FileList(files);
        File.WriteAllBytes(Path.Combine(folder, "garvira-files.json"), list);
        var artifact = Game(Sha(list));
        File.WriteAllText(Path.Combine(folder, "garvira-release.json"),
            JsonSerializer.Serialize(Sign(artifact), DesktopProfileStore.JsonOptions));
        return artifact;
    }

    public static byte[] FileList(Dictionary<string, byte[]> files) => JsonSerializer.SerializeToUtf8Bytes(
        new GameReleaseFiles([.. files.Select(file => new GameReleaseFile(file.Key, Sha(file.Value), file.Value.Length))]),
        DesktopProfileStore.JsonOptions);

    /// <summary>
    /// With no package, Sha256 is the hash of an empty array and Bytes is 1,000,000; with a
    /// package, both come from its contents, e.g. a 10-byte package gives Bytes 10.
    /// </summary>
    public static UpdateArtifact Game(string filesSha256, byte[]? package = null) => new()
    {
        Product = "Game", Version = "1.2.0", Package = "/api/garvira/v1/client/archive",
        Sha256 = Sha(package ?? []), Bytes = package?.Length ?? 1_000_000, InstalledFilesSha256 = filesSha256,
    };

    public void Dispose()
    {
        _key.Dispose();
        // The delete is recursive, so everything tests wrote under Root goes with it.
        Directory.Delete(Root, true);
    }
}

/// <summary>Answers each request with what the test's function returns, and records the paths asked for.</summary>
internal sealed class TestSite(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<string> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The lock covers concurrent requests; only AbsolutePath is kept, so query strings are not
        // recorded.
        lock (Requests) Requests.Add(request.RequestUri!.AbsolutePath);
        var response = answer(request);
        // Attaching the request lets callers see which request a response answers, as a real
        // HttpClient response would.
        response.RequestMessage = request;
        return Task.FromResult(response);
    }

    public static HttpResponseMessage Bytes(byte[] body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var response = new HttpResponseMessage(status) { Content = new ByteArrayContent(body) };
        // Every response built here carries Cache-Control: no-store without the test having to set
        // it.
        response.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        return response;
    }
}
