using System.Text.Json;

namespace Garvira.Launcher.Services;

public sealed partial class CurrentGameBuildDeadline
{
    const string StagePrefix = "GARVIRA_PROGRESS ";
    const string ExportPrefix = "GARVIRA_EXPORT_PROGRESS ";

    /// <summary>
    /// The preparation's "export" stage line opens the export window and any other stage closes
    /// it, crediting the time spent exporting. Inside the window each export watch line
    /// (ExportProgressWatch.Event) whose counters rise is an advance. A relayed line may carry a
    /// prefix such as "[export][OUT] " before the export marker.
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
                    bool export = stage.RootElement.GetProperty("stage").GetString() == "export";
                    if (export && !exporting) Open(elapsedSeconds);
                    else if (!export && exporting)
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
                // Export lines without a stage line still prove that the export runs.
                if (!exporting) Open(elapsedSeconds);
                sawExport = true;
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

    /// <summary>A new export window starts a new export run, so its counters start from zero.</summary>
    void Open(double elapsedSeconds)
    {
        exporting = true;
        exportStart = lastAdvance = elapsedSeconds;
        files = steps = bytes = tasks = inputBytes = 0;
    }

    static bool Rise(ref long counter, JsonElement root, string name)
    {
        long value = root.GetProperty(name).GetInt64();
        if (value <= counter) return false;
        counter = value;
        return true;
    }
}
