using System.Text.Json;

namespace Garvira.Launcher.Services;

public sealed partial class CurrentGameBuildDeadline
{
    const string StagePrefix = "GARVIRA_PROGRESS ";
    const string ExportPrefix = "GARVIRA_EXPORT_PROGRESS ";

    /// <summary>
    /// The export window opens with the first export watch line (ExportProgressWatch.Event): before
    /// it, the preparation script's own initial-progress limit applies. A later stage line of the
    /// preparation other than "export" closes the window and credits the time spent exporting; it
    /// does not reopen. Inside the window each export line whose counters rise is an advance. A
    /// relayed line may carry a prefix such as "[export][OUT] " before the export marker.
    /// </summary>
    public void Observe(string line, double elapsedSeconds)
    {
        if (line.Length > 4096) return;
        try
        {
            lock (gate)
            {
                if (line.StartsWith(StagePrefix, StringComparison.Ordinal))
                {
                    using JsonDocument stage = JsonDocument.Parse(line[StagePrefix.Length..]);
                    if (exporting && stage.RootElement.GetProperty("stage").GetString() != "export")
                    {
                        exportCredit += elapsedSeconds - exportStart;
                        exporting = false;
                    }
                    return;
                }
                int at = line.IndexOf(ExportPrefix, StringComparison.Ordinal);
                if (at < 0) return;
                using JsonDocument document = JsonDocument.Parse(line[(at + ExportPrefix.Length)..]);
                JsonElement root = document.RootElement;
                if (root.GetProperty("schemaVersion").GetInt32() != 1) return;
                if (!sawExport)
                {
                    sawExport = exporting = true;
                    exportStart = lastAdvance = elapsedSeconds;
                }
                if (!exporting) return;
                // Non-short-circuiting | so every counter is recorded, not only the first that rose.
                if (Rise(ref files, root, "packedFiles") | Rise(ref steps, root, "percentageSteps")
                    | Rise(ref bytes, root, "outputBytes") | Rise(ref tasks, root, "completedTasks")
                    | Rise(ref inputBytes, root, "inputBytes"))
                    lastAdvance = elapsedSeconds;
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException) { }
    }

    static bool Rise(ref long counter, JsonElement root, string name)
    {
        long value = root.GetProperty(name).GetInt64();
        if (value <= counter) return false;
        counter = value;
        return true;
    }
}
