/*
 * Reads launcher.settings.json under a launcher root, fills in defaults for missing sections, and
 * derives the paths and command lines the launcher uses from that root and the current desktop
 * profile. Instances come only from Discover. In Discover, IO, access, JSON and argument errors
 * lead to default settings and a message in SettingsWarning. Profile calls Profiles.Load() on
 * every access, so each client path is computed from the profile at the time it is read.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garvira.Desktop.Shared;
using Garvira.Launcher.Models;

namespace Garvira.Launcher.Services;

public sealed class LauncherPaths
{
    private LauncherPaths(string launcherRoot, LauncherSettings settings)
    {
        LauncherRoot = launcherRoot;
        Settings = settings;
        // The profile store's workspace is found from launcherRoot, so changing the root also
        // changes where profiles come from.
        Profiles = new DesktopProfileStore(DesktopProfileStore.FindWorkspace(launcherRoot));
    }

    public string LauncherRoot { get; }
    public LauncherSettings Settings { get; }
    /// <summary>
    /// Downloads are always enabled when this is not a player installation. For a player
    /// installation they follow the GameDownloadsEnabled setting.
    /// </summary>
    public bool GameDownloadsEnabled => !Settings.PlayerInstallation
        || Settings.GameDownloadsEnabled;
    public DesktopProfileStore Profiles { get; }
    public DesktopProfile Profile => Profiles.Load();
    public string? SettingsWarning { get; private set; }

    public static LauncherPaths Discover(string? rootOverride = null)
    {
        string launcherRoot = rootOverride ?? FindLauncherRoot();
        string warning = "";
        LauncherSettings settings;
        try
        {
            string path = Path.Combine(launcherRoot, "launcher.settings.json");
            // The 64 KiB cap is 65,536 bytes. It is raised as JsonException so the catch below
            // turns an oversized file into defaults plus a warning.
            if (File.Exists(path) && new FileInfo(path).Length > 64 * 1024)
                throw new JsonException("Файл настроек слишком большой.");
            LauncherSettings loaded = File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherSettings>(
                    File.ReadAllText(path), DesktopProfileStore.JsonOptions)
                  ?? new LauncherSettings()
                : new LauncherSettings();
            UpdateSettings updates = loaded.Updates ?? new UpdateSettings();
            // Settings are rebuilt field by field, so null sections become default objects and a
            // blank ClientRoot or Manifest gets a relative fallback. CheckIntervalSeconds is
            // copied unchanged and is clamped later in UpdateCheckInterval.
            settings = new LauncherSettings
            {
                PlayerInstallation = loaded.PlayerInstallation,
                GameDownloadsEnabled = loaded.GameDownloadsEnabled,
                Authentication = loaded.Authentication ?? new AuthenticationSettings(),
                ClientRoot = string.IsNullOrWhiteSpace(loaded.ClientRoot) ? "../GARVIRA Dev/GARVIRA Client" : loaded.ClientRoot,
                Launcher = loaded.Launcher ?? new LauncherInfoSettings(),
                Updates = new UpdateSettings
                {
                    Manifest = string.IsNullOrWhiteSpace(updates.Manifest) ? "launcher.version.json" : updates.Manifest,
                    CheckIntervalSeconds = updates.CheckIntervalSeconds
                },
                Paths = loaded.Paths ?? new LauncherPathSettings(),
                Scripts = loaded.Scripts ?? new ScriptSettings()
            };
            // The result is discarded. The call only checks that the manifest path resolves, and a
            // malformed path throws here into the default-settings branch.
            Path.GetFullPath(Path.Combine(launcherRoot, settings.Updates.Manifest));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            settings = new LauncherSettings();
            warning = "Конфигурация лаунчера восстановлена по умолчанию: " + ex.Message;
        }
        // An empty warning becomes null, so callers test SettingsWarning against null.
        return new LauncherPaths(launcherRoot, settings) { SettingsWarning = string.IsNullOrEmpty(warning) ? null : warning };
    }

    public string CurrentVersion => Assembly.GetExecutingAssembly()
        .GetName().Version?.ToString(3) ?? "0.0.0";
    public string ClientRoot => Profiles.ResolveClientRoot(Profile);
    public string OpenClientScript => Path.Combine(
        ClientRoot, "tools", "scripts", "open-godot.ps1");
    public string OpenHeadlessScript => Path.Combine(
        ClientRoot, "tools", "scripts", "godot-headless.ps1");
    public string HealthcheckScript => Path.Combine(
        ClientRoot, "tools", "scripts", "check-garvira-environment.ps1");
    public string LogsDirectory => Path.Combine(LauncherRoot, "logs");
    public string ReportsDirectory => Path.Combine(ClientRoot, "reports");
    public string SurveyReportsDirectory => Path.Combine(ReportsDirectory, "survey");

    public string GodotExecutable => Path.Combine(
        ClientRoot, "tools", "godot", "4.7.2-stable-mono-win64",
        "Godot_v4.7.2-stable_mono_win64", "Godot_v4.7.2-stable_mono_win64.exe");

    public string GodotConsoleExecutable => Path.Combine(
        ClientRoot, "tools", "godot", "4.7.2-stable-mono-win64",
        "Godot_v4.7.2-stable_mono_win64", "Godot_v4.7.2-stable_mono_win64_console.exe");

    public LauncherCommand PowerShellScript(string scriptPath, string prefix)
    {
        return new LauncherCommand(
            ResolvePowerShell(),
            ["-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath],
            ClientRoot, prefix, true);
    }

    public string UpdateManifestPath => Path.GetFullPath(Path.Combine(
        LauncherRoot, Settings.Updates.Manifest));
    /// <summary>
    /// An interval of 0 becomes 5 seconds, 600 becomes 300 seconds, and 60 stays 60.
    /// </summary>
    public TimeSpan UpdateCheckInterval => TimeSpan.FromSeconds(
        Math.Clamp(Settings.Updates.CheckIntervalSeconds, 5, 300));

    public ProcessCommand ClientCommand(string logPath)
    {
        if (Settings.PlayerInstallation)
            throw new InvalidOperationException("Безопасный запуск публичного клиента ещё не подключён.");
        // The profile is loaded once here, so the root and the arguments both come from the same
        // snapshot.
        DesktopProfile profile = Profile;
        string root = Profiles.ResolveClientRoot(profile);
        bool customExe = !string.IsNullOrWhiteSpace(profile.ClientExecutable);
        // A rooted ClientExecutable replaces root, because Path.Combine discards earlier parts
        // when a later part is rooted.
        string executable = customExe
            ? Path.GetFullPath(Path.Combine(root, profile.ClientExecutable)) : GodotExecutable;
        var args = new List<string>();
        // Only the bundled engine executable gets --path; a custom executable gets no project
        // path.
        if (!customExe) args.AddRange(["--path", root]);
        // Arguments after "--" carry the game mode, address and port. Port 7777, for example, adds
        // "--garvira-port", "7777".
        args.AddRange([
            "--log-file", logPath, "--", "--garvira-mode", "client",
            "--garvira-address", profile.Address, "--garvira-port",
            profile.Port.ToString()
        ]);
        return new ProcessCommand(
            executable, args, root, CaptureOutput: false, KillOnOwnerExit: false);
    }

    private static string FindLauncherRoot()
    {
        string dev = Path.Combine(
            DesktopProfileStore.FindWorkspace(), "GARVIRA Launcher");
        // A "GARVIRA Launcher" folder in the workspace wins. Otherwise the launcher uses its own
        // base directory.
        if (Directory.Exists(dev)) return dev;
        return AppContext.BaseDirectory;
    }

    private static string ResolvePowerShell()
    {
        // The interpreter path is built from the Windows folder rather than found through PATH.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
    }
}
