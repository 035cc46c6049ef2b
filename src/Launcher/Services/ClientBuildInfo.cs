using System.Text.Json;

namespace Garvira.Launcher.Services;

/// <summary>
/// The client build descriptor <c>garvira-build.json</c> in the client root:
/// <c>{"version": "...", "protocol": "...", "assembly": "relative path"}</c>.
/// </summary>
public sealed record ClientBuildInfo(string? Version, string? Protocol, string? AssemblyPath)
{
    public const string FileName = "garvira-build.json";
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    sealed record Descriptor(string? Version, string? Protocol, string? Assembly);

    /// <summary>
    /// Null when the descriptor is absent, over 64 KiB or unreadable. Without an "assembly" member
    /// the assembly sits where a Godot .NET export puts it beside the client executable.
    /// </summary>
    public static ClientBuildInfo? Read(string root, string? clientExecutable)
    {
        string path = Path.Combine(root, FileName);
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return null;
            Descriptor? descriptor = JsonSerializer.Deserialize<Descriptor>(File.ReadAllBytes(path), Options);
            if (descriptor is null) return null;
            string? name = string.IsNullOrWhiteSpace(clientExecutable) ? null : Path.GetFileNameWithoutExtension(clientExecutable);
            string? assembly = descriptor.Assembly
                ?? (name is null ? null : Path.Combine(Path.GetDirectoryName(clientExecutable) ?? "",
                    "data_" + name + "_windows_x86_64", name + ".dll"));
            return new ClientBuildInfo(descriptor.Version, descriptor.Protocol,
                assembly is null ? null : Path.GetFullPath(Path.Combine(root, assembly)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or NotSupportedException) { return null; }
    }
}
