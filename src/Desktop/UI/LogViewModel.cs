/*
 * Collects log text from Append, writes it to an optional file, and feeds it to a filtered list
 * view. Append trims each line to 8192 characters and queues it, keeping at most 10000 queued
 * lines by dropping the oldest. When FilePath is set, Append also writes the line to disk under a
 * lock, with a timestamp. Flush moves queued lines into Lines in small batches and tags each with
 * a severity. View shows only lines that match Filter and Search, and it is rebuilt whenever
 * either of them changes.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel; using System.Windows.Data;
namespace Garvira.Desktop.UI;
public sealed record LogLine(string Text, string Severity);
public partial class LogViewModel : ObservableObject { private const long MaxFileBytes = 4L * 1024 * 1024;
    public string? FilePath {
        get;
        set;
    }
    public ObservableCollection<LogLine> Lines { get; } = [];
    public ICollectionView View { get; }
    private readonly ConcurrentQueue<string> _pending = new();
    private readonly object _fileLock = new();
    public string[] Filters { get; } = ["Все", "Ошибки", "Предупреждения"];
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _filter = "Все";
    [ObservableProperty] private bool _autoScroll = true;
    [ObservableProperty] private LogLine? _selectedLine;
    public LogViewModel() { View = CollectionViewSource.GetDefaultView(Lines);
        // "Все" lets every line through. "Ошибки" keeps only Error lines, and any other filter
        // value keeps only Warning lines. A blank or whitespace Search matches everything;
        // otherwise the search is a case-insensitive substring match.
        View.Filter = item => item is LogLine line
                           && (Filter == "Все" || (Filter == "Ошибки" ? line.Severity == "Error" : line.Severity == "Warning"))
                           && (string.IsNullOrWhiteSpace(Search) || line.Text.Contains(Search, StringComparison.OrdinalIgnoreCase)); } public void Append(string line) { _pending.Enqueue(line.Length > 8192 ? line[..8192] : line); while (_pending.Count > 10000) _pending.TryDequeue(out _); if (FilePath is string path) Keep(path, line.Length > 8192 ? line[..8192] : line); }
    private void Keep(string path, string line) {
        lock (_fileLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var file = new FileInfo(path);
                // Rotation keeps one older file: app.log becomes app.1.log and replaces any
                // earlier one.
                if (file.Exists && file.Length > MaxFileBytes) File.Move(path, Path.ChangeExtension(path, ".1.log"), true);
                // Line breaks inside a message become spaces, so each entry takes one line in the
                // file. IO and access errors are swallowed, so logging never throws.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line.ReplaceLineEndings(" ") + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
    public bool Flush() {
        var changed = false;
        var stopwatch = Stopwatch.StartNew();
        // Each call handles at most 100 lines and stops after about 6 ms. Lines it does not reach
        // stay queued for the next call.
        for (var i = 0; i < 100 && stopwatch.ElapsedMilliseconds < 6 && _pending.TryDequeue(out var text); i++) {
            changed = true;
            // Lines holds at most 5000 entries, and the oldest is dropped first.
            if (Lines.Count >= 5000)
                Lines.RemoveAt(0);
            var lower = text.ToLowerInvariant();
            // Error keywords are checked before warning keywords, so a line containing both is
            // tagged Error.
            Lines.Add(new LogLine(text, lower.Contains("ошиб") || lower.Contains("error") || lower.Contains("[err]") ? "Error" : lower.Contains("warning") || lower.Contains("предупр") ? "Warning" : "Info"));
        }
        return changed;
    }
    public void Clear() { Lines.Clear(); while (_pending.TryDequeue(out _)) { } }
    /// <summary>
    /// Exports every flushed line, including ones hidden by the filter. Lines still in the queue
    /// are not exported.
    /// </summary>
    public void Export(string path) => File.WriteAllLines(path, Lines.Select(line => line.Text)); partial void OnSearchChanged(string value) => View.Refresh();
    partial void OnFilterChanged(string value) => View.Refresh();
}
