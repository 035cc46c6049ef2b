/*
 * Watches prefixed JSON progress lines from an update helper and decides when an install has
 * stalled. Observe parses each line and stamps the time of the last advance. Failure turns elapsed
 * seconds into a stop reason, and Save writes the same state to a file. All three share the fields
 * under one lock.
 */
using System.Text.Json;
namespace Garvira.Desktop;
public sealed class InstallProgressWatch
{
    public const string Prefix = "GARVIRA_INSTALL_PROGRESS ";
    readonly object gate = new();
    string? run;
    long sequence, bytes, files;
    int stage;
    double lastAdvance;
    /// <summary>
    /// Keys bind through JsonSerializerOptions.Web, so camelCase names such as processedBytes
    /// match; Sequence is stored but never decides an advance.
    /// </summary>
    sealed record Line(string? Run, long Sequence, int Stage, long ProcessedBytes, long CompletedFiles);
    /// <summary>
    /// Takes one output line of the update helper. Only Prefix lines count. The first line of a
    /// run and every rise in stage, bytes or files is an advance.
    /// </summary>
    public bool Observe(string line, double elapsedSeconds)
    {
        if (!line.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        Line? state;
        try { state = JsonSerializer.Deserialize<Line>(line.AsSpan(Prefix.Length), JsonSerializerOptions.Web); }
        catch (JsonException) { return false; }
        if (state?.Run == null) return false;
        lock (gate)
        {
        // A different run id, including the first after run was null, advances even with lower
        // counters; the overwrite below then makes the new run's values the baseline.
        bool advanced = state.Run != run || state.Stage > stage || state.ProcessedBytes > bytes || state.CompletedFiles > files;
        (run, sequence, stage, bytes, files) = (state.Run, state.Sequence, state.Stage, state.ProcessedBytes, state.CompletedFiles);
        if (advanced) lastAdvance = elapsedSeconds;
        return advanced;
        }
    }
    public string? Failure(double elapsedSeconds, int initialSeconds, int idleSeconds, int emergencySeconds)
    {
        lock (gate)
        {
        // Order matters: the emergency limit wins, initial applies only before any valid line,
        // then idle time; e.g. lastAdvance 10, elapsed 70, idleSeconds 60 gives no-real-progress.
        if (elapsedSeconds >= emergencySeconds) return "emergency-limit";
        if (run == null) return elapsedSeconds >= initialSeconds ? "no-initial-progress" : null;
        return elapsedSeconds - lastAdvance >= idleSeconds ? "no-real-progress" : null;
        }
    }
    public void Save(string path, string reason, double elapsedSeconds, int pid)
    {
        lock (gate)
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            schemaVersion = 1, reason, processId = pid, elapsedSeconds, run, sequence, stage,
            processedBytes = bytes, completedFiles = files, lastAdvanceSeconds = lastAdvance,
            idleSeconds = elapsedSeconds - lastAdvance, utc = DateTimeOffset.UtcNow
        }));
    }
}
