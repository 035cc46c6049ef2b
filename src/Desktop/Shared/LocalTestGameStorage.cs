using System.Text.Json;

namespace Garvira.Desktop.Shared;

/// <summary>
/// The test storage folder that a workspace's local-test Game installs into, named by
/// "Desktop Shared/test-client-storage.json" as {"target": "&lt;full path&gt;"}.
/// </summary>
public sealed record LocalTestGameStorage(string Target)
{
    /// <summary>Null when the workspace names no test storage.</summary>
    public static LocalTestGameStorage? Read(string workspace)
    {
        string path = Path.Combine(workspace, "Desktop Shared", "test-client-storage.json");
        if (!File.Exists(path)) return null;
        var storage = JsonSerializer.Deserialize<LocalTestGameStorage>(File.ReadAllBytes(path), DesktopProfileStore.JsonOptions);
        if (storage?.Target is not { } target || !Path.IsPathFullyQualified(target))
            throw new InvalidDataException("Test storage must name a full folder path.");
        return storage with { Target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)) };
    }
}
