/*
 * Parses the update helper's JSON progress file into a record and derives from it a stage percent,
 * an overall percent and a caption.
 */
using System.Text.Json;

namespace Garvira.Launcher.Services;

public sealed record InstallProgressReport(int Stage, long Bytes, long Total)
{
    /// <summary>
    /// Case-insensitive matching lets lowercase JSON keys fill the Stage, Bytes and Total
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads the progress file the update helper rewrites ({"stage","bytes","total"}). Returns
    /// null while the file is absent, locked or half-written.
    /// </summary>
    public static InstallProgressReport? Read(string path)
    {
        try
        {
            // Read, write and delete sharing let the helper keep rewriting or removing the file
            // while it is open here.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<InstallProgressReport>(stream, JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Zero or negative totals give 0; otherwise the value is clamped, so 50 of 200 bytes gives 25.
    /// </summary>
    public double StagePercent => Total <= 0 ? 0
        : Math.Clamp(Bytes * 100.0 / Total, 0, 100);

    /// <summary>
    /// Stages 1–4 scale into 0–5, 5–50 and 50–95, and stages 5 and 6 are fixed; any other stage
    /// counts as finished. Stage 2 at 25% gives 5 + 45 * 25 / 100 = 16.25.
    /// </summary>
    public double OverallPercent => Stage switch
    {
        1 => 5 * StagePercent / 100,
        2 => 5 + 45 * StagePercent / 100,
        3 or 4 => 50 + 45 * StagePercent / 100,
        5 => 96,
        6 => 98,
        _ => 100,
    };

    /// <summary>
    /// The rounded percent is appended only for stages 2–4 with a positive total.
    /// </summary>
    public string Caption => (Stage switch
    {
        1 => "подготовка",
        2 => "сборка файлов игры",
        3 or 4 => "проверка файлов игры",
        5 => "замена прежней версии",
        6 => "пробный запуск",
        _ => "завершение",
    }) + (Stage is 2 or 3 or 4 && Total > 0 ? " " + StagePercent.ToString("0") + "%" : "");
}
