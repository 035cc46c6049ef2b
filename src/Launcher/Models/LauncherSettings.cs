namespace Garvira.Launcher.Models;

/// <summary>Launcher configuration.</summary>
public sealed class LauncherSettings
{
    /// <summary>Gets authentication settings.</summary>
    public AuthenticationSettings Authentication { get; init; } = new();
    /// <summary>Gets a value indicating whether this build is installed for players and should optimize visible progress feedback.</summary>
    public bool PlayerInstallation { get; init; }
    /// <summary>Gets a value indicating whether this build can check, download, or install official client/server packages.</summary>
    public bool GameDownloadsEnabled { get; init; }

    /// <summary>Gets the GARVIRA client project path relative to the launcher root unless an absolute path is supplied.</summary>
    public string ClientRoot { get; init; } = "../GARVIRA Dev/GARVIRA Client";
    /// <summary>Gets launcher version settings.</summary>
    public LauncherInfoSettings Launcher { get; init; } = new();
    /// <summary>Gets update check configuration.</summary>
    public UpdateSettings Updates { get; init; } = new();
    /// <summary>Gets executable helper script paths.</summary>
    public ScriptSettings Scripts { get; init; } = new();
    /// <summary>Gets repository-relative diagnostic paths.</summary>
    public LauncherPathSettings Paths { get; init; } = new();
}

/// <summary>Launcher account sign-in settings.</summary>
public sealed class AuthenticationSettings
{
    /// <summary>Gets the sign-in mode: "Server" signs in on the GARVIRA site, "LocalPreview" stays on this machine.</summary>
    public string Mode { get; init; } = "Server";
    /// <summary>Gets the HTTPS origin of the GARVIRA site that signs accounts in.</summary>
    public string ApiOrigin { get; init; } = "https://garvira.example/";
}

/// <summary>Launcher version settings.</summary>
public sealed class LauncherInfoSettings
{
    /// <summary>Gets the current launcher package version.</summary>
    public string Version { get; init; } = "0.1.4";
}

/// <summary>Launcher update check configuration.</summary>
public sealed class UpdateSettings
{
    /// <summary>Gets the manifest filename or URL.</summary>
    public string Manifest { get; init; } = "launcher.version.json";
    /// <summary>Gets the interval for checking the update manifest.</summary>
    public int CheckIntervalSeconds { get; init; } = 10;
}

/// <summary>Client executable script paths.</summary>
public sealed class ScriptSettings
{
    /// <summary>Gets the script that opens the visible-window Godot client.</summary>
    public string OpenClient { get; init; } = "../GARVIRA Dev/GARVIRA Client/tools/scripts/open-godot.ps1";
    /// <summary>Gets the script that runs Godot headless.</summary>
    public string OpenHeadless { get; init; } = "../GARVIRA Dev/GARVIRA Client/tools/scripts/godot-headless.ps1";
    /// <summary>Gets the environment healthcheck script.</summary>
    public string Healthcheck { get; init; } = "../GARVIRA Dev/GARVIRA Client/tools/scripts/check-garvira-environment.ps1";
}

/// <summary>Repository-relative launcher diagnostic paths.</summary>
public sealed class LauncherPathSettings
{
    /// <summary>Gets the launcher log path.</summary>
    public string Logs { get; init; } = "logs";
    /// <summary>Gets the client reports path.</summary>
    public string Reports { get; init; } = "../GARVIRA Dev/GARVIRA Client/reports";
    /// <summary>Gets the survey reports path.</summary>
    public string SurveyReports { get; init; } = "../GARVIRA Dev/GARVIRA Client/reports/survey";
    /// <summary>Gets the Godot 4.7.2 stable .NET editor executable path.</summary>
    public string GodotExecutable { get; init; } = "../GARVIRA Dev/GARVIRA Client/tools/godot/4.7.2-stable-mono-win64/Godot_v4.7.2-stable_mono_win64/Godot_v4.7.2-stable_mono_win64.exe";
    /// <summary>Gets the Godot 4.7.2 stable .NET console executable path.</summary>
    public string GodotConsoleExecutable { get; init; } = "../GARVIRA Dev/GARVIRA Client/tools/godot/4.7.2-stable-mono-win64/Godot_v4.7.2-stable_mono_win64/Godot_v4.7.2-stable_mono_win64_console.exe";
}
