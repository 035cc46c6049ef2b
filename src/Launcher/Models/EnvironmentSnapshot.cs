namespace Garvira.Launcher.Models;

/// <summary>Read-only snapshot of local prerequisites needed by the client launcher.</summary>
/// <param name="ProjectName">Godot project display name.</param>
/// <param name="MainScene">Configured main scene path.</param>
/// <param name="GodotFeature">Required Godot feature tag.</param>
/// <param name="GodotVersion">Stable Godot version from the launcher manifest.</param>
/// <param name="DotNetSdkVersion">Installed .NET SDK version or diagnostic text.</param>
/// <param name="CSharpTargetFramework">Godot C# target framework or diagnostic text.</param>
/// <param name="CSharpSdk">Godot Microsoft.Godot.Sdk version or diagnostic text.</param>
/// <param name="ProjectGodotExists">True when project.godot exists.</param>
/// <param name="GodotExecutableExists">True when the pinned Godot executable exists.</param>
/// <param name="ClientScriptExists">True when the visible-window launch script exists.</param>
/// <param name="HeadlessScriptExists">True when the headless launch script exists.</param>
/// <param name="HealthcheckScriptExists">True when the healthcheck script exists.</param>
/// <param name="ReportsDirectoryExists">True when the client reports directory exists.</param>
public sealed record EnvironmentSnapshot(
    string ProjectName,
    string MainScene,
    string GodotFeature,
    string GodotVersion,
    string DotNetSdkVersion,
    string CSharpTargetFramework,
    string CSharpSdk,
    bool ProjectGodotExists,
    bool GodotExecutableExists,
    bool ClientScriptExists,
    bool HeadlessScriptExists,
    bool HealthcheckScriptExists,
    bool ReportsDirectoryExists);
