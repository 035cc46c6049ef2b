/*
 * Runs an external PowerShell update script that rebuilds and publishes the game client into the
 * workspace's current folder before launch, and turns any failure into an exception so no older
 * client starts. EnsureLatestAsync moves the work onto a thread-pool task. EnsureCoreAsync checks
 * the workspace layout and starts the script through ProcessRunner or an injected runner. It
 * passes every output line first to a CurrentGameBuildDeadline and then to the two progress
 * parsers. The runner polls the deadline's Expired result as its watchdog, and on a non-zero exit
 * the tail of the log chooses the message.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Garvira.Desktop.Shared;
namespace Garvira.Launcher.Services;

/// <summary>
/// Builds and publishes the game from EXACTLY <c>GARVIRA Game/current</c> immediately before launch. If the
/// process or build-time inputs fail, launch aborts without starting the old installed game.
/// </summary>
public sealed class CurrentGameBuildService(
    LauncherPaths paths, Func<LauncherCommand, CancellationToken, Task<CommandResult>>? run = null)
{
    LauncherPaths _paths = paths;
    /// <summary>
    /// When set, this replaces ProcessRunner entirely. It receives only the command and the token,
    /// so no line progress, log-path update or deadline check takes place.
    /// </summary>
    Func<LauncherCommand, CancellationToken, Task<CommandResult>>? _run = run;
    /// <summary>
    /// These four limits are handed to the script as its own named arguments.
    /// </summary>
    public const int PreparationTimeoutSeconds = 7200;
    public const int PublicationTimeoutSeconds = 14400;
    public const int ExportInitialProgressSeconds = 1800;
    public const int BuildLeaseWaitSeconds = 120;
    /// <summary>
    /// This is the hard process timeout given to ProcessRunner, the overall budget of the deadline,
    /// and the upper clamp for stage limits reported by the script.
    /// </summary>
    public const int WatchdogSeconds = 21930;

    /// <summary>
    /// Task.Run keeps the validation and process start off the caller's thread, and a token that is
    /// already cancelled stops the task before it begins.
    /// </summary>
    public Task EnsureLatestAsync(CancellationToken token, IProgress<OperationUpdate>? progress = null,
        IProgress<string>? output = null)
        => Task.Run(() => EnsureCoreAsync(token, progress, output), token);

    async Task EnsureCoreAsync(
        CancellationToken token, IProgress<OperationUpdate>? progress, IProgress<string>? output)
    {
        string workspace = _paths.Profiles.WorkspaceRoot;
        string projectFile = Path.Combine(Path.Combine(workspace, "GARVIRA Dev", "GARVIRA Client"), "GARVIRA.csproj");
        if (!File.Exists(projectFile)) return; // no workspace context: verify the installed client only
        string script = Path.Combine(workspace, "Desktop Shared", "Update-CurrentGame.ps1");
        string powershell = Path.Combine(
            workspace, "Desktop Shared", "tools", "powershell", "pwsh.exe");
        // GetFullPath normalises the workspace path before the case-insensitive comparison with
        // ClientRoot, so relative segments don't cause a mismatch.
        string expected = Path.GetFullPath(Path.Combine(workspace, "GARVIRA Game", "current"));
        // Any other client root or executable name aborts before the script runs.
        if (!_paths.ClientRoot.Equals(expected, StringComparison.OrdinalIgnoreCase)
            || _paths.Profile.ClientExecutable != "GARVIRA.exe")
            throw new IOException(
                "Лаунчер должен запускать единственный актуальный клиент GARVIRA Game/current, а не тестовую сборку.");
        if (!File.Exists(script) || !File.Exists(powershell))
            throw new FileNotFoundException(
                "Средства обновления клиента не установлены. Старая сборка не будет запущена вместо новой.");
        progress?.Report(new OperationUpdate(
            "Проверка актуальности игры", "", 0, 0, WatchdogSeconds));
        // The script runs from the workspace root with the profile skipped and the four limits
        // passed as named arguments.
        var command = new LauncherCommand(powershell, new[]
        {
            "-NoProfile", "-File", script,
            "-PreparationTimeoutSeconds", PreparationTimeoutSeconds.ToString(),
            "-PublicationStepTimeoutSeconds", PublicationTimeoutSeconds.ToString(),
            "-ExportInitialProgressSeconds", ExportInitialProgressSeconds.ToString(),
            "-BuildLeaseWaitSeconds", BuildLeaseWaitSeconds.ToString(),
        }, workspace, "current-game-build", true);
        // The overall budget equals the watchdog, and while export runs it may go 17 * 60 = 1020
        // seconds without advancing.
        var deadline = new CurrentGameBuildDeadline(WatchdogSeconds, 17 * 60);
        // Observe and Expired both read this one stopwatch, so their seconds share a single time
        // base.
        var clock = Stopwatch.StartNew();
        var lineProgress = new InlineLogProgress(line =>
        {
            // Producer output must not push the UI context before watchdog state is updated.
            deadline.Observe(line, clock.Elapsed.TotalSeconds);
            // A structured progress line is consumed here and not echoed to the output, while an
            // export progress line is reported and still echoed.
            if (TryReadProgress(line, out var status)) { progress?.Report(status!); return; }
            if (TryReadExportProgress(line, out var exportStatus)) progress?.Report(exportStatus!);
            output?.Report(line);
        });
        // Without an injected runner, the process gets WatchdogSeconds as a hard limit and reports
        // its log path in a fresh update once known. It is stopped early when the deadline
        // predicate returns true.
        CommandResult result = _run is null
            ? await new ProcessRunner(_paths).RunAsync(command, TimeSpan.FromSeconds(WatchdogSeconds),
                lineProgress, token,
                logPath => progress?.Report(new OperationUpdate(
                    "Проверка актуальности игры", "", 0, 0, WatchdogSeconds, logPath)),
                _ => deadline.Expired(clock.Elapsed.TotalSeconds))
            : await _run(command, token);
        if (result.ExitCode != 0)
        {
            // Only the last 256 KiB is read, so a marker must appear near the end of the log to
            // select its message.
            string log = ReadLogTail(result.LogPath);
            // Markers are tested in order and the first match wins. Exit code -1, or "timed out"
            // anywhere in the tail, selects the timeout message, and anything else gets the
            // generic failure.
            string message = log.Contains("Game inputs changed during the build", StringComparison.Ordinal)
                ? "Исходники игры изменились во время сборки. Дождитесь окончания изменений и повторите запуск. Старая сборка не запущена."
                : log.Contains("Character source changed after the Equipment fit proof", StringComparison.Ordinal)
                ? "Файлы персонажа изменились после проверки совместимости экипировки. Разработчикам нужно повторить эту проверку и обновить игру. Старая сборка не запущена."
                : log.Contains("The installed game or local server is running", StringComparison.Ordinal)
                ? "Обновлению мешает работающая игра или сервер старой панели. Закройте игру и штатно остановите сервер в панели, затем повторите запуск."
                : log.Contains("Another current-client build is already running", StringComparison.Ordinal)
                ? "Другая подготовка клиента уже выполняется. Дождитесь её окончания и повторите запуск."
                : log.Contains("Another process is using the canonical Godot project", StringComparison.Ordinal)
                ? "Исходники игры используются другой сборкой или редактором. Дождитесь завершения этой работы и повторите запуск."
                : log.Contains("Not enough time remains for safe publication", StringComparison.Ordinal)
                ? "Сборка прошла проверки, но для безопасной установки и отката не осталось времени. Клиент не заменён."
                : log.Contains("GARVIRA_SOURCE_ADMISSION_PENDING", StringComparison.Ordinal)
                ? "Изменения модулей ещё проходят проверку. Обновление не установлено; старая сборка не запущена."
                : result.ExitCode == -1 || log.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                ? "Превышено время подготовки игры. Запущенная лаунчером подготовка остановлена. Старая сборка не запущена."
                : "Не удалось подготовить актуальный клиент. Старая сборка не запущена.";
            throw new IOException($"{message} Журнал: {result.LogPath}");
        }
        // Success is reported with a zero limit and the final log path.
        progress?.Report(new OperationUpdate("Подготовка клиента завершена", "", 0, 0, 0, result.LogPath));
    }

    /// <summary>Structured separated stream from the exact preparation path.</summary>
    public static bool TryReadProgress(string line, out OperationUpdate? status)
    {
        status = null;
        const string prefix = "GARVIRA_PROGRESS ";
        // Only lines with the exact prefix and at most 4096 characters are parsed; anything else
        // falls through to the export parser and the output.
        if (!line.StartsWith(prefix, StringComparison.Ordinal) || line.Length > 4096) return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(line[prefix.Length..]);
            JsonElement root = document.RootElement;
            // A missing schemaVersion or stage throws KeyNotFoundException and a wrong JSON type
            // throws InvalidOperationException, and the catch below turns both into false.
            if (root.GetProperty("schemaVersion").GetInt32() != 1) return false;
            // An unknown stage name maps to null, and the line is then rejected.
            string? label = root.GetProperty("stage").GetString() switch
            {
                "build-lease-wait" => "Ожидание завершения другой проверки",
                "source-check" => "Проверка стабильности исходников",
                "artifact-check" => "Проверка файлов актуальной игры",
                "import" => "Индексация ресурсов игры",
                "build" => "Сборка кода игры",
                "export" => "Подготовка ресурсов игры",
                "network" => "Проверка клиента и сервера",
                "startup-ui" => "Проверка запуска игры",
                "publish" => "Установка проверенной сборки",
                "installed-check" => "Проверка установленной сборки",
                _ => null,
            };
            if (label is null) return false;
            // The numeric fields are optional and default to 0, or to null for the overall
            // percent.
            var limit = root.TryGetProperty("limitSeconds", out var value) ? value.GetInt32() : 0;
            long completed = root.TryGetProperty("completedBytes", out value) ? value.GetInt64() : 0;
            long total = root.TryGetProperty("totalBytes", out value) ? value.GetInt64() : 0;
            double? overall = root.TryGetProperty("overallPercent", out value) ? value.GetDouble() : null;
            // Byte counts must satisfy 0 <= completed <= total, and the overall percent, if
            // present, must be finite and from 0 to 99. NaN slips past the range pattern because
            // its comparisons are false, so IsFinite is what rejects it.
            if (completed < 0 || total < 0 || completed > total
                || overall is < 0 or > 99 || (overall.HasValue && !double.IsFinite(overall.Value))) return false;
            // The stage limit is clamped into 0..WatchdogSeconds, so a reported 30000 becomes
            // 21930.
            status = new OperationUpdate(label, "", completed, total,
                Math.Clamp(limit, 0, WatchdogSeconds), "", overall);
            return true;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException) { return false; }
    }

    /// <summary>
    /// The pattern accepts one to three digits and only three export step names, and the 50 ms
    /// match timeout bounds the work on long lines.
    /// </summary>
    static readonly Regex ExportProgress = new(
        @"^\[export\]\[OUT\] \[\s*(\d{1,3})%\s*\] (update_scripts_classes|dotnet_publish_project|savepack) \|",
        RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    /// <summary>Maps the producer's real per-stage progress onto its preserved 45/50/56%.</summary>
    public static bool TryReadExportProgress(string line, out OperationUpdate? status)
    {
        status = null;
        if (line.Length > 4096) return false;
        Match match = ExportProgress.Match(line);
        // Values above 100 are rejected even though the pattern allows up to 999.
        if (!match.Success || !int.TryParse(match.Groups[1].Value, out int localPercent)
            || localPercent > 100) return false;
        // Each step owns a band of the overall percent: 45–50, 50–56 and 56–65. For example,
        // savepack at 40% gives 56 + 9 * 40 / 100 = 59.6.
        var (bandStart, scale) = match.Groups[2].Value switch
        {
            "update_scripts_classes" => (45.0, 5.0),
            "dotnet_publish_project" => (50.0, 6.0),
            "savepack" => (56.0, 9.0),
            _ => (0.0, 0.0),
        };
        status = new OperationUpdate(
            "Подготовка ресурсов игры", "", 0, 0, 0, "", bandStart + scale * localPercent / 100);
        return true;
    }

    static string ReadLogTail(string path)
    {
        if (!File.Exists(path)) return "";
        // FileShare.ReadWrite lets the log be opened while the process that writes it still holds
        // it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Reading starts 262,144 bytes before the end, or at 0 for a shorter file.
        stream.Seek(Math.Max(0, stream.Length - 262_144), SeekOrigin.Begin);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

/// <summary>
/// Decides when the build watchdog expires: an overall cap, with time spent exporting credited
/// separately and bounded by an idle cap while export runs.
/// </summary>
public sealed partial class CurrentGameBuildDeadline(
    int regularSeconds, int exportIdleSeconds)
{
    /// <summary>
    /// This is the lock object for the export state that Expired reads.
    /// </summary>
    readonly object gate = new();
    bool sawExport;
    bool exporting;
    /// <summary>
    /// Expired measures these in stopwatch seconds. exportCredit is subtracted from the elapsed
    /// time, exportStart marks the start of the running export, and lastAdvance is where the idle
    /// check counts from.
    /// </summary>
    double exportStart, exportCredit, lastAdvance;
    long files, steps, bytes, tasks, inputBytes;

    public bool Expired(double elapsed)
    {
        lock (gate)
        {
            // Expiry has two cases: during export, no advance for exportIdleSeconds; or elapsed
            // time minus credited and running export time reaches regularSeconds. With 21930 and
            // 1020, elapsed 22000 with credit 600 and no export gives 21400, which is not expired.
            // Exporting with the last advance at 20900 gives 1100 >= 1020, which is expired.
            return exporting && elapsed - lastAdvance >= exportIdleSeconds
                || elapsed - exportCredit - (exporting ? elapsed - exportStart : 0) >= regularSeconds;
        }
    }
}
