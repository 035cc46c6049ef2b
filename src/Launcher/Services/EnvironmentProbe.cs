/*
 * Gathers a snapshot of the client setup: settings from project.godot, the target framework and
 * SDK from GARVIRA.csproj, the Godot and dotnet versions, and whether key files and the reports
 * folder exist. Version reads fall back to an empty string on failure, but a malformed project XML
 * file makes ReadAsync throw.
 */
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Garvira.Launcher.Models;

namespace Garvira.Launcher.Services;

/// <summary>Reads the setup state of the client and its tools.</summary>
public sealed class EnvironmentProbe(LauncherPaths paths, ProcessRunner runner)
{
    readonly LauncherPaths _paths = paths;
    readonly ProcessRunner _runner = runner;

    public async Task<EnvironmentSnapshot> ReadAsync()
    {
        string projectFile = Path.Combine(_paths.ClientRoot, "project.godot");
        string csharpProject = Path.Combine(_paths.ClientRoot, "GARVIRA.csproj");
        var project = ReadProjectGodot(projectFile);
        var csharp = ReadCSharpProject(csharpProject);
        string godotVersion = await ReadVersionAsync(_paths.GodotConsoleExecutable, "--version");
        string dotnetVersion = await ReadVersionAsync("dotnet", "--version");
        // Missing keys fall back to "GARVIRA" for the name and to empty strings otherwise.
        return new EnvironmentSnapshot(
            project.GetValueOrDefault("config/name", "GARVIRA"),
            project.GetValueOrDefault("run/main_scene", string.Empty),
            project.GetValueOrDefault("config/features", string.Empty),
            godotVersion, dotnetVersion, csharp.TargetFramework, csharp.Sdk,
            File.Exists(projectFile), File.Exists(_paths.GodotExecutable),
            File.Exists(_paths.OpenClientScript), File.Exists(_paths.OpenHeadlessScript),
            File.Exists(_paths.HealthcheckScript), Directory.Exists(_paths.ReportsDirectory));
    }

    async Task<string> ReadVersionAsync(string fileName, string argument)
    {
        try
        {
            // A full path is read from its version resource without being run, falling back to the
            // file name when the resource has neither version; a missing file gives an empty
            // string.
            if (Path.IsPathFullyQualified(fileName))
            {
                if (!File.Exists(fileName)) return string.Empty;
                var info = FileVersionInfo.GetVersionInfo(fileName);
                return info.ProductVersion ?? info.FileVersion ?? Path.GetFileName(fileName);
            }
            // A bare command name is run with an 8 second limit, and its captured output is
            // returned as it is.
            var command = new LauncherCommand(fileName, new[] { argument }, _paths.ClientRoot,
                "version", true);
            var result = await _runner.RunCaptureOnlyAsync(command, TimeSpan.FromSeconds(8));
            return result.Output;
        }
        catch { return string.Empty; }
    }

    static Dictionary<string, string> ReadProjectGodot(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return result;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // Blank, ';' comment and '[section]' lines are skipped. Keys are therefore not
            // qualified by section, and a later duplicate overwrites an earlier one, ignoring
            // case.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('[')) continue;
            int equal = line.IndexOf('=');
            if (equal <= 0) continue;
            var key = line[..equal].Trim();
            // Only the first '=' splits the line and surrounding quotes are trimmed, so
            // config/name="GARVIRA" gives key config/name and value GARVIRA.
            var value = line[(equal + 1)..].Trim().Trim('"');
            result[key] = value;
        }
        return result;
    }

    static (string TargetFramework, string Sdk) ReadCSharpProject(string path)
    {
        if (!File.Exists(path)) return ("", "");
        var document = XDocument.Load(path);
        var project = document.Root;
        // The first TargetFramework element anywhere in the file is used, and the Sdk comes from
        // the root's attribute; either is empty when absent.
        string framework = document.Descendants("TargetFramework").FirstOrDefault()?.Value ?? "";
        return (framework, project?.Attribute("Sdk")?.Value ?? "");
    }
}
