using System.Reflection;

namespace Garvira.Launcher.Services;

/// <summary>What the launcher says about itself in requests and debug traces.</summary>
internal static class AppDiagnostics
{
    /// <summary>Product and 3-part version, as LauncherPaths.CurrentVersion reads it.</summary>
    public static string UserAgent { get; } = "GARVIRA-Launcher/" +
        (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>
    /// Trace lines end with the credential ("GET /path token"); only its length is kept, so a
    /// debug log never holds a usable token.
    /// </summary>
    public static string MaskAuth(string text)
    {
        int space = text.LastIndexOf(' ');
        return space < 0 || space == text.Length - 1
            ? text
            : string.Concat(text.AsSpan(0, space + 1), $"[{text.Length - space - 1} chars]");
    }
}
