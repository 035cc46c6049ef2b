using System.Diagnostics;
using System.Text;

namespace Garvira.Desktop.Shared;

/// <summary>
/// Headless health check of an installed public game: the same character-package smoke run the
/// workspace install uses, with its evidence in the probe's own folder and bounded output.
/// </summary>
public static class PublicGamePackageProbe
{
    private const int MaxOutputChars = 1024 * 1024;

    public static ProcessStartInfo CreateStartInfo(string executable, string gameRoot, string evidenceDirectory)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = gameRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.Environment["GARVIRA_CHARACTER_SMOKE_DIRECTORY"] = evidenceDirectory;
        foreach (string argument in new[] { "--headless", "--log-file", Path.Combine(evidenceDirectory, "engine.log"),
            "--", "--garvira-mode", "character-package-smoke" })
            startInfo.ArgumentList.Add(argument);
        return startInfo;
    }

    /// <summary>Reads a stream to its end; more than 1 MiB of text throws InvalidDataException.</summary>
    public static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken token)
    {
        var text = new StringBuilder();
        var buffer = new char[16 * 1024];
        for (int read; (read = await reader.ReadAsync(buffer, token)) > 0;)
        {
            if (text.Length + read > MaxOutputChars) throw new InvalidDataException("The package check wrote too much output.");
            text.Append(buffer, 0, read);
        }
        return text.ToString();
    }

    /// <summary>A clean exit with no script error reported by the engine.</summary>
    public static bool Accept(int exitCode, string stdout, string stderr)
        => exitCode == 0 && !stdout.Contains("SCRIPT ERROR", StringComparison.Ordinal) && !stderr.Contains("SCRIPT ERROR", StringComparison.Ordinal);
}
