/*
 * Builds a zip of diagnostics for support and returns its path. Create writes a summary entry that
 * joins the caller's text with Overview's drive, folder and download listing. It then adds tails
 * of recent logs, update JSON files, the installation journal and download job manifests. All of
 * that text passes through Scrub, either directly or through Tail. Safe wraps the file-system
 * reads, so a folder that cannot be read gives an empty result and the report goes on.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Services;

public sealed record SupportReportInput(string Summary, string LogsDirectory, string ClientRoot, string DownloadsRoot,
    string? TargetDirectory = null);

public static partial class SupportReport
{
    private const int MaxLogBytes = 1 << 20, MaxSmallFileBytes = 256 * 1024, MaxListed = 200;
    public static string Create(SupportReportInput input)
    {
        // A blank or missing target, whether passed in or the desktop, falls back to Documents.
        var directory = input.TargetDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            directory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        // The name has one-second resolution and File.Move does not overwrite, so a second report
        // in the same second throws IOException once its .part file is written.
        var destination = Path.Combine(directory,
            $"GARVIRA-логи-для-поддержки-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
        var partial = destination + ".part";
        // The using blocks close the archive, writing its central directory, before the rename.
        // FileMode.Create overwrites a leftover .part file.
        using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            Text(archive, "сводка.txt", Scrub(input.Summary + Environment.NewLine + Environment.NewLine + Overview(input)));
            // Only the eight most recently written .log files are taken, and each is cut to its
            // last 1 MiB.
            if (Directory.Exists(input.LogsDirectory))
                foreach (var file in Safe(() => new DirectoryInfo(input.LogsDirectory).GetFiles("*.log"))
                    .OrderByDescending(file => file.LastWriteTimeUtc).Take(8))
                    Text(archive, "журналы/" + file.Name, Tail(file.FullName, MaxLogBytes));
            // One counter spans both folders, keeping names distinct when a file name repeats: if
            // GameUpdates gives three files, the first LauncherUpdates file is numbered 4.
            var smallFilesCaptured = 0;
            foreach (var folder in new[] { "GameUpdates", "LauncherUpdates" })
                foreach (var file in Find(System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "GARVIRA", folder), "*.json", 3).Take(20))
                    Text(archive, $"установка/{folder}-{++smallFilesCaptured}-{Path.GetFileName(file)}", Tail(file, MaxSmallFileBytes));
            // The journal is read only for an absolute client root, never for a path relative to
            // the current directory.
            if (!string.IsNullOrWhiteSpace(input.ClientRoot) && Path.IsPathFullyQualified(input.ClientRoot))
            {
                var journal = GameInstallationLayout.JournalPath(input.ClientRoot);
                if (File.Exists(journal)) Text(archive, "установка/" + Path.GetFileName(journal), Tail(journal, MaxSmallFileBytes));
            }
            // Up to ten job folders are taken in enumeration order, not sorted.
            if (Directory.Exists(input.DownloadsRoot))
                foreach (var job in Safe(() => new DirectoryInfo(input.DownloadsRoot).GetDirectories()).Take(10))
                    foreach (var name in new[] { "missing.json", "signed-package.json" })
                    {
                        var source = Path.Combine(job.FullName, name);
                        if (File.Exists(source)) Text(archive, $"загрузка/{job.Name}-{name}", Tail(source, MaxSmallFileBytes));
                    }
        }
        File.Move(partial, destination);
        return destination;
    }
    private static string Overview(SupportReportInput input)
    {
        var text = new StringBuilder();
        foreach (var (label, folder) in new[] { ("Папка игры", input.ClientRoot), ("Загрузка", input.DownloadsRoot) })
        {
            text.AppendLine($"{label}: {folder}");
            try
            {
                // Empty or unusable paths make GetFullPath or DriveInfo throw, and that becomes an
                // unavailable-drive line.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
                text.AppendLine($"  диск {drive.Name}: свободно {Gb(drive.AvailableFreeSpace)} из {Gb(drive.TotalSize)}");
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
            { text.AppendLine($"  диск: недоступен"); }
        }
        text.AppendLine().AppendLine("Содержимое папки игры:");
        List(text, input.ClientRoot);
        // Safe turns a failing path into an empty string, which Directory.Exists treats as
        // missing.
        var parent = Safe(() => Path.GetDirectoryName(Path.GetFullPath(input.ClientRoot)) ?? "");
        if (Directory.Exists(parent))
        {
            text.AppendLine().AppendLine("Служебные папки установки рядом с игрой:");
            foreach (var entry in Safe(() => new DirectoryInfo(parent).GetFileSystemInfos(".garvira-*")).Take(40))
                text.AppendLine($"  {entry.Name}" + (entry is DirectoryInfo d ? $"  {Count(d.FullName)}" : $"  {Gb(((FileInfo)entry).Length)}"));
        }
        text.AppendLine().AppendLine("Загрузка игры:");
        if (Directory.Exists(input.DownloadsRoot))
            foreach (var job in Safe(() => new DirectoryInfo(input.DownloadsRoot).GetDirectories()).Take(10))
            {
                text.AppendLine($"  {job.Name}: {Count(job.FullName)}");
                // A job's own count is top level only, while its blobs and parts subfolders are
                // counted recursively.
                foreach (var child in new[] { "blobs", "parts" })
                    if (Directory.Exists(Path.Combine(job.FullName, child)))
                        text.AppendLine($"    {child}: {Count(Path.Combine(job.FullName, child), true)}");
            }
        else text.AppendLine("  папки загрузки нет");
        return text.ToString();
    }
    private static void List(StringBuilder text, string folder)
    {
        if (!Directory.Exists(folder)) { text.AppendLine("  папки нет"); return; }
        var entries = Safe(() => new DirectoryInfo(folder).GetFileSystemInfos());
        foreach (var entry in entries.OrderBy(entry => entry.Name).Take(MaxListed))
            text.AppendLine("  " + entry.Name + (entry is FileInfo file ? "  " + Gb(file.Length) : "  " + Count(entry.FullName)));
        // With 250 entries, the first 200 by name are listed and one line reports the other 50.
        if (entries.Length > MaxListed) text.AppendLine($"  … и ещё {entries.Length - MaxListed}");
    }
    private static string Count(string folder, bool recursive = false)
    {
        long files = 0, bytes = 0;
        // ToArray runs the lazy enumeration inside Safe so its errors are caught. Reparse points
        // are skipped, and at most 200,000 files are summed.
        foreach (var file in Safe(() => new DirectoryInfo(folder).EnumerateFiles("*",
            new EnumerationOptions { RecurseSubdirectories = recursive, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Take(200_000).ToArray()))
        { files++; bytes += file.Length; }
        return $"файлов {files}, {Gb(bytes)}";
    }
    private static IEnumerable<string> Find(string root, string pattern, int depth) =>
        Directory.Exists(root) ? Safe(() => Directory.EnumerateFiles(root, pattern, new EnumerationOptions
        { RecurseSubdirectories = true, MaxRecursionDepth = depth, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint }).ToArray()) : [];
    private static string Tail(string path, int limit)
    {
        try
        {
            // Sharing with ReadWrite and Delete lets files still open for writing be read.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A 3 MiB file with a 1 MiB limit is read from 1,048,576 bytes before its end, which
            // may fall inside a multi-byte UTF-8 character.
            if (file.Length > limit) file.Seek(-limit, SeekOrigin.End);
            using var reader = new StreamReader(file, Encoding.UTF8, true);
            return Scrub(reader.ReadToEnd());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return "(не удалось прочитать: " + exception.Message + ")"; }
    }
    public static string Scrub(string text)
    {
        // Secrets go first. The key and separator, with a Bearer scheme word after it, are kept
        // and values of six or more characters are hidden, while shorter values stay.
        text = Secret().Replace(text, match => match.Groups[1].Value + match.Groups[2].Value + "[скрыто]");
        text = Email().Replace(text, "[почта скрыта]");
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile path goes before the user name so whole paths become one placeholder. A path
        // of three characters or fewer, such as a drive root, is skipped.
        if (profile.Length > 3) text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        // Names of two characters or fewer are left alone, and word boundaries keep longer words
        // that contain the name.
        if (Environment.UserName.Length > 2)
            text = Regex.Replace(text, @"\b" + Regex.Escape(Environment.UserName) + @"\b", "%USERNAME%", RegexOptions.IgnoreCase);
        return text;
    }
    /// <summary>
    /// For example, "Authorization: Bearer abc123xyz" keeps "Authorization: Bearer " and hides the
    /// value. A value ends at whitespace, a quote, a comma, a semicolon or a closing brace.
    /// </summary>
    [GeneratedRegex("(?i)(access_token|refresh_token|token|bearer|password|пароль|secret|authorization)([\"'\\s:=]+(?:bearer\\s+)?)([^\\s\"',;}]{6,})")]
    private static partial Regex Secret(); [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();
    /// <summary>
    /// Entries are UTF-8 with a byte order mark, so readers detect the encoding of the Cyrillic
    /// text.
    /// </summary>
    private static void Text(ZipArchive zip, string name, string content)
    { using var stream = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(true)); stream.Write(content); }
    /// <summary>
    /// Below 1 GiB the size is shown in megabytes with one decimal, so 1,572,864 bytes gives 1.5
    /// МБ; larger sizes use gigabytes with two decimals.
    /// </summary>
    private static string Gb(long bytes) => bytes < 1L << 30 ? $"{bytes / 1_048_576.0:0.0} МБ" : $"{bytes / 1_073_741_824.0:0.00} ГБ";
    /// <summary>
    /// Every caller asks for a string or an array, so the fallback is an empty string or a
    /// zero-length array of the element type.
    /// </summary>
    private static T Safe<T>(Func<T> read) where T : class
    { try { return read(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
    { return typeof(T) == typeof(string) ? (T)(object)"" : (T)(object)Array.CreateInstance(typeof(T).GetElementType() ?? typeof(object), 0); } }
}
