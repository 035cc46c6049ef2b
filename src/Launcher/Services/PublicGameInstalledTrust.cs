using System.Security.Cryptography;
using System.Text.Json;
using Garvira.Game.Shared.Network.PublicGameV2;

namespace Garvira.Launcher.Services;

/// <summary>
/// The join trust installed with the game at the paths
/// <see cref="PublicGameAdmissionHandoff.WindowsTrustPolicyPath"/> and
/// <see cref="PublicGameAdmissionHandoff.WindowsTrustCaPath"/>. client.json is
/// <c>{"Scope": {PublicGameAdmissionScope}, "IssuerKeys": {"&lt;KeyId&gt;": "&lt;SPKI Base64&gt;"}}</c>.
/// Both files stay open for reading only until Dispose, so the game starts with the trust the
/// launcher checked.
/// </summary>
public sealed class PublicGameInstalledTrust : IDisposable
{
    const int MaximumFileBytes = 64 * 1024;
    readonly FileStream[] _held;
    readonly byte[][] _hashes;
    bool _disposed;

    sealed record InstalledPolicy(PublicGameAdmissionScope Scope, Dictionary<string, string> IssuerKeys);

    PublicGameInstalledTrust(PublicGameClientTrustPolicy policy, FileStream[] held, byte[][] hashes)
    {
        Policy = policy; _held = held; _hashes = hashes;
    }

    public PublicGameClientTrustPolicy Policy { get; }

    /// <summary>
    /// The policy must name the SHA-256 of the client assembly at <paramref name="assemblyPath"/>,
    /// so it belongs to the installed build.
    /// </summary>
    public static PublicGameInstalledTrust ReadInstalled(string assemblyPath)
    {
        var held = new List<FileStream>();
        try
        {
            foreach (string path in new[] { PublicGameAdmissionHandoff.WindowsTrustPolicyPath, PublicGameAdmissionHandoff.WindowsTrustCaPath })
                held.Add(new FileStream(Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)),
                    FileMode.Open, FileAccess.Read, FileShare.Read));
            byte[][] contents = held.Select(Read).ToArray();
            InstalledPolicy installed = JsonSerializer.Deserialize<InstalledPolicy>(contents[0])
                ?? throw new InvalidDataException("Public join trust policy rejected.");
            var policy = new PublicGameClientTrustPolicy(installed.Scope, installed.IssuerKeys);
            using (var assembly = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                if (Convert.ToHexString(SHA256.HashData(assembly)) != policy.ClientBuildSha256)
                    throw new InvalidOperationException("Версия игры не соответствует установленным настройкам подключения.");
            return new PublicGameInstalledTrust(policy, held.ToArray(), contents.Select(bytes => SHA256.HashData(bytes)).ToArray());
        }
        catch
        {
            foreach (FileStream file in held) file.Dispose();
            throw;
        }
    }

    /// <summary>Both files must still read as they did when the policy was taken from them.</summary>
    public void AssertHeld()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        for (int index = 0; index < _held.Length; index++)
            if (!SHA256.HashData(Read(_held[index])).AsSpan().SequenceEqual(_hashes[index]))
                throw new InvalidOperationException("Установленные настройки подключения изменились.");
    }

    static byte[] Read(FileStream file)
    {
        if (file.Length > MaximumFileBytes) throw new InvalidDataException("Public join trust policy rejected.");
        byte[] bytes = new byte[file.Length];
        file.Position = 0;
        file.ReadExactly(bytes);
        return bytes;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (FileStream file in _held) file.Dispose();
    }
}
