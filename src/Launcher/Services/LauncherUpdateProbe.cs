/*
 * Parses the self-update smoke mode from the command line into a directory and a version. It
 * returns null when the mode flag is absent and throws ArgumentException for any duplicated,
 * missing or malformed option.
 */
using System.IO;

namespace Garvira.Launcher.Services;
internal sealed record LauncherUpdateProbe(string Directory, string Version) {
    internal static LauncherUpdateProbe? Read(string[] args) {
        if (!args.Contains("--self-update-smoke", StringComparer.Ordinal)) return null;
        if (args.Count(value => value == "--self-update-smoke") != 1) throw new ArgumentException("Duplicate update probe mode.");
        var directory = Option(args, "--update-probe-dir");
        var version = Option(args, "--update-probe-version");
        if (!System.Version.TryParse(version, out var parsed) || parsed.Build < 0 || parsed.Revision != -1 || parsed.ToString(3) != version) throw new ArgumentException("Invalid update probe version.");
        // Searching from index 2 skips the drive-letter colon, so any later colon, as in
        // "C:\tmp\a:b", is rejected.
        if (!Path.IsPathFullyQualified(directory) || directory.IndexOf(':', 2) >= 0) throw new ArgumentException("Absolute temporary update probe directory required.");
        var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var temporary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
        // The appended separator means only a subdirectory of the temp folder qualifies, not the
        // temp folder itself or a sibling such as "Temp2".
        if (!fullDirectory.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Update probe must be temporary.");
        return new(fullDirectory, version);
    }
    private static string Option(string[] args, string name) {
        // Each option must appear exactly once and be followed by a non-blank value that does not
        // itself start with "--".
        if (args.Count(value => value == name) != 1) throw new ArgumentException("One update probe option required.");
        var index = Array.IndexOf(args, name); if (index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]) || args[index + 1].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("Update probe option value missing.");
        return args[index + 1];
    }
}
