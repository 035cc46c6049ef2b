using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Garvira.Desktop.Shared;

/// <summary>
/// Checks signed update envelopes (ECDSA P-256 with SHA-256, DER signature over the UTF-8 JSON
/// payload, as the other envelopes sign) and the packages they describe.
/// </summary>
public static class SignedUpdate
{
    /// <summary>
    /// The release signing key, base64 SubjectPublicKeyInfo; the same key the launcher and the
    /// update helper pin.
    /// </summary>
    public const string ReleasePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnHqVU2/+EWYJXWvlDA82Ux7llyWmhwCi21KF9a4ZGF/QxR/ixqt92o3fZLLeOBF9cKhO5oIupl0T248ip5N6rg==";

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static UpdateArtifact Verify(SignedArtifact signed)
    {
        return Verify(signed, ReleasePublicKey);
    }

    /// <summary>
    /// The payload is parsed only after its signature checks out.
    /// </summary>
    public static UpdateArtifact Verify(SignedArtifact signed, string publicKeySpkiBase64)
    {
        byte[] payload = Encoding.UTF8.GetBytes(signed.Payload);
        byte[] signature = Convert.FromBase64String(signed.Signature);
        using ECDsa key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
        if (key.KeySize != 256
            || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new InvalidDataException("Подпись пакета недействительна.");
        }

        return JsonSerializer.Deserialize<UpdateArtifact>(payload, DesktopProfileStore.JsonOptions)
            ?? throw new InvalidDataException("Подписанное описание пустое.");
    }

    /// <summary>
    /// Size is checked before hashing, so a file of the wrong length is never read through.
    /// </summary>
    public static async Task VerifyFileAsync(string? path, UpdateArtifact artifact, CancellationToken token = default)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentException("Не указан файл пакета.");
        }

        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        if (stream.Length != artifact.Bytes)
        {
            throw new InvalidDataException("Размер пакета не совпадает с подписанным.");
        }

        byte[] hash = await SHA256.HashDataAsync(stream, token);
        if (!Convert.ToHexString(hash).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Контрольная сумма пакета не совпадает с подписанной.");
        }
    }

    /// <summary>
    /// Downloads the package that the release-signed envelope names, relative to source, into a
    /// new folder under "Desktop Shared/updates/downloads", writes the envelope beside it and
    /// verifies the package. A source on disk names its package beside it, which is copied. A
    /// failed download leaves no folder behind.
    /// </summary>
    public static async Task<PreparedUpdate> PrepareAsync(string workspace, SignedArtifact signed, string source,
        IProgress<double>? progress, CancellationToken token)
    {
        UpdateArtifact artifact = Verify(signed);
        Uri packageUri = new(new Uri(source, UriKind.Absolute), artifact.Package);
        string directory = Path.Combine(workspace, "Desktop Shared", "updates", "downloads", Guid.NewGuid().ToString("N"));
        string envelope = Path.Combine(directory, "signed-package.json");
        string package = Path.Combine(directory, "package.zip");
        Directory.CreateDirectory(directory);
        try
        {
            DesktopProfileStore.AtomicWrite(envelope, JsonSerializer.Serialize(signed, DesktopProfileStore.JsonOptions));
            using HttpResponseMessage? response = packageUri.IsFile ? null
                : await Http.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, token);
            response?.EnsureSuccessStatusCode();
            await using (Stream input = response is null ? File.OpenRead(packageUri.LocalPath) : await response.Content.ReadAsStreamAsync(token))
            await using (FileStream output = new(package, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             128 * 1024, FileOptions.Asynchronous))
            {
                byte[] buffer = new byte[128 * 1024];
                long received = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, token)) > 0)
                {
                    received += count;
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    progress?.Report(artifact.Bytes > 0 ? received * 100d / artifact.Bytes : 100);
                }
            }

            await VerifyFileAsync(package, artifact, token);
            return new PreparedUpdate(envelope, package, artifact);
        }
        catch
        {
            try
            {
                Directory.Delete(directory, true);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }

            throw;
        }
    }
}
