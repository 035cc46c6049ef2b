/*
 * Watches the client folder recursively and the shared and game folders at top level, and decides
 * when a local client rebuild may start. Events on input paths, and any watcher error, bump a
 * revision counter and reset the change time. TryBegin grants one run only after QuietPeriod of
 * silence and only for a revision not yet attempted. Complete must be called before the next run
 * can begin, and one lock guards all of this state.
 */
using System.IO;
namespace Garvira.Launcher.Services;
public sealed class LocalClientUpdateMonitor : IDisposable {
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(20);
    private static readonly string[] InputDirectories = ["game", "assets", "addons", "tools/scripts", "tools/ui-loading-integration"];
    private readonly string _workspace, _client; private readonly TimeProvider _clock; private readonly object _sync = new(); private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// _revision starts at 1 and _attempted at 0, so the first TryBegin after the quiet period
    /// succeeds even without any file events.
    /// </summary>
    private long _revision = 1, _attempted; private bool _running, _disposed; private DateTimeOffset _changed;
    /// <summary>
    /// If any watcher cannot be created, for example because a folder is missing, the watchers
    /// already made are disposed before the exception is rethrown.
    /// </summary>
    public LocalClientUpdateMonitor(string workspace, TimeProvider? clock = null) { _workspace = Path.GetFullPath(workspace); _client = Path.Combine(_workspace, "GARVIRA Dev", "GARVIRA Client"); _clock = clock ?? TimeProvider.System; _changed = _clock.GetUtcNow(); try { Watch(_client, true); Watch(Path.Combine(_workspace, "Desktop Shared"), false); Watch(Path.Combine(_workspace, "GARVIRA Game"), false); } catch { Dispose(); throw; } }
    private void Watch(string directory, bool recursive) { var watcher = new FileSystemWatcher(directory){IncludeSubdirectories=recursive, NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.LastWrite, InternalBufferSize=64*1024}; _watchers.Add(watcher); watcher.Changed += (_,e)=>ObservePath(e.FullPath); watcher.Created += (_,e)=>ObservePath(e.FullPath); watcher.Deleted += (_,e)=>ObservePath(e.FullPath); watcher.Renamed += (_,e)=>{ObservePath(e.OldFullPath);ObservePath(e.FullPath);}; watcher.Error += (_,_)=>MarkChanged(); watcher.EnableRaisingEvents=true; }
    /// <summary>
    /// Inside the client folder, export_presets.cfg is excluded. The tools folder itself, the
    /// listed input subtrees, and top-level project, config and json files all count. Outside it,
    /// only top-level .ps1 or .json files in Desktop Shared, or the pending source-admission json
    /// in the game folder, count.
    /// </summary>
    public bool IsInputPath(string path) { var relative = Path.GetRelativePath(_client, Path.GetFullPath(path)).Replace('\\','/'); if (relative.Equals("export_presets.cfg", StringComparison.OrdinalIgnoreCase)) return false; if (!relative.StartsWith("../", StringComparison.Ordinal) && !Path.IsPathRooted(relative)) return relative.Equals("tools", StringComparison.OrdinalIgnoreCase) || InputDirectories.Any(directory => relative.Equals(directory, StringComparison.OrdinalIgnoreCase) || relative.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase)) || (!relative.Contains('/') && Path.GetExtension(relative).ToLowerInvariant() is ".csproj" or ".sln" or ".cfg" or ".godot" or ".props" or ".targets" or ".json"); var shared = Path.GetRelativePath(Path.Combine(_workspace, "Desktop Shared"), path); if (!Path.IsPathRooted(shared) && !shared.Contains(Path.DirectorySeparatorChar) && !shared.Contains(Path.AltDirectorySeparatorChar)) { var extension = Path.GetExtension(shared).ToLowerInvariant(); return extension is ".ps1" or ".json"; } return Path.GetFullPath(path).Equals(Path.Combine(_workspace,"GARVIRA Game",".garvira-source-admission.pending.json"),StringComparison.OrdinalIgnoreCase); }
    private void ObservePath(string path) { if (IsInputPath(path)) MarkChanged(); }
    public void MarkChanged() { lock (_sync) { if (_disposed) return; _revision++; _changed = _clock.GetUtcNow(); } }
    /// <summary>
    /// Example: after a change at 0s, a call at 15s returns false and one at 21s returns true and
    /// records the revision. A repeat call then returns false until another change arrives.
    /// </summary>
    public bool TryBegin() { lock (_sync) { if (_disposed || _running || _attempted == _revision || _clock.GetUtcNow() - _changed < QuietPeriod) return false; _attempted = _revision; _running = true; return true; } }
    public void Complete() { lock (_sync) _running = false; }
    /// <summary>
    /// Setting _disposed first turns late watcher events and TryBegin into no-ops while the
    /// watchers are being disposed.
    /// </summary>
    public void Dispose() { lock (_sync) _disposed = true; foreach (var watcher in _watchers) watcher.Dispose(); _watchers.Clear(); }
}
