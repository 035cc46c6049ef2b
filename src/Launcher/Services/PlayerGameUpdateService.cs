/*
 * Runs the separate desktop updater executable to install or recover the player's game folder.
 * CreateStartInfo builds the updater command line. RunAsync starts it and turns a nonzero exit
 * into an IOException carrying the updater's reported error. RecoverPendingAsync runs a
 * recovery-only pass when a journal or leftover backups point to an unfinished install.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Garvira.Desktop.Shared;
namespace Garvira.Launcher.Services;
public sealed class PlayerGameUpdateService(LauncherPaths paths) {
    public ProcessStartInfo CreateStartInfo(PreparedUpdate? prepared) {
        if (!paths.Settings.PlayerInstallation) throw new InvalidOperationException("Not an installed player launcher.");
        var gameRoot = GameInstallationLayout.ValidateSelected(paths.LauncherRoot, paths.ClientRoot); var updater = Path.Combine(paths.LauncherRoot, "Updater", "GARVIRA DesktopUpdater.exe"); if (!File.Exists(updater)) throw new FileNotFoundException("Помощник установки не найден.");
        // With no prepared update, the updater only recovers. Otherwise downloads must be enabled,
        // and the manifest envelope is passed along with the package: a directory as --delta or a
        // file as --package.
        var info=new ProcessStartInfo(updater){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(updater)}; foreach(var argument in new[]{"--player-root",paths.LauncherRoot,"--game-root",gameRoot}) info.ArgumentList.Add(argument); if(prepared is null) info.ArgumentList.Add("--recover-only"); else{if(!paths.GameDownloadsEnabled) throw new InvalidOperationException("Скачивание ещё не открыто");var mode=Directory.Exists(prepared.PackagePath)?"--delta":"--package"; foreach(var argument in new[]{"--manifest",prepared.EnvelopePath,mode,prepared.PackagePath}) info.ArgumentList.Add(argument);} return info;
    }
    public async Task RecoverPendingAsync(CancellationToken token) { if (!paths.Settings.PlayerInstallation || !paths.Profile.GameDirectorySelected) return; var needed = File.Exists(GameInstallationLayout.JournalPath(paths.ClientRoot)) || await Task.Run(HasOldBackups,token); if (!needed) return; await RunAsync(CreateStartInfo(null), token); }
    /// <summary>
    /// Returns true only when at least two backup folders with this workspace's prefix sit beside
    /// the client folder; Take(2) stops enumeration early.
    /// </summary>
    private bool HasOldBackups() { var parent = Path.GetDirectoryName(Path.GetFullPath(paths.ClientRoot)); if (parent is null || !Directory.Exists(parent)) return false; var prefix = ".garvira-game-" + DesktopProfileStore.WorkspaceKey(paths.ClientRoot) + "-backup-"; return Directory.EnumerateDirectories(parent, prefix + "*").Take(2).Count() > 1; }
    /// <summary>
    /// The report is read only if it is at most 64 KiB, and a string "error" property then replaces
    /// the generic message.
    /// </summary>
    public async Task RunAsync(ProcessStartInfo info, CancellationToken token) { using var process = Process.Start(info) ?? throw new IOException("Не удалось запустить установку игры."); await process.WaitForExitAsync(token); if (process.ExitCode == 0) return; var report = GameInstallationLayout.ReportPath(paths.LauncherRoot, paths.ClientRoot); var message = "Установка не завершена. Повторите запуск лаунчера для восстановления."; if (File.Exists(report) && new FileInfo(report).Length <= 64 * 1024) { using var document = JsonDocument.Parse(File.ReadAllBytes(report)); if (document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String) message = error.GetString() ?? message; } throw new IOException(message); }
}
