/*
 * Ensures the local game server answers before play. If the probe already reports ready, it
 * returns at once. Otherwise, when a local start is allowed, it asks the installed server host, or
 * failing that the server panel, to start the server, then polls until it is ready or a deadline
 * passes.
 */
using System.Diagnostics;
using System.IO;
using Garvira.Desktop.Shared;

namespace Garvira.Launcher.Services;
public sealed class LocalGameStartup(DesktopProfileStore profiles) {
    public async Task EnsureReadyAsync(bool allowLocalStart, IProgress<string>? progress, CancellationToken token) {
        var probe = new LocalServerProbe(profiles);
        if ((await probe.CheckAsync(profiles.Load().Port, token)).Ready) return;
        if (!allowLocalStart) throw new IOException("Сервер игры недоступен. Повторите запуск позже.");
        progress?.Report("Запуск локального сервера...");
        if (ServerHostClient.IsInstalled(profiles.WorkspaceRoot)) {
            var reply = await new ServerHostClient(profiles.WorkspaceRoot).StartAsync(profiles.Load().Port, token); if (!reply.Accepted) throw new IOException(reply.Message);
        } else {
            PanelActivationReply? activation = null;
            // A 500 ms activation request that fails with an I/O error or a timeout leaves
            // activation null. That case is treated as no running panel, so the panel executable
            // is launched with --start-local.
            try { activation = await ServerPanelActivation.RequestStartAsync(profiles.WorkspaceRoot, token, 500); } catch (Exception ex) when (ex is IOException or TimeoutException) { }
            if (activation is null) {
                var panel = Path.Combine(profiles.WorkspaceRoot, "GARVIRA ServerPanel", "dist", "desktop", "GARVIRA ServerPanel.exe");
                if (!File.Exists(panel)) throw new FileNotFoundException("Панель локального сервера не установлена.");
                // The started process handle is disposed at once; readiness is judged only by the
                // probe below.
                using (Process.Start(new ProcessStartInfo(panel){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(panel),ArgumentList={"--start-local"}}) ?? throw new IOException("Не удалось открыть панель сервера.")) { }
            }
            else if (!activation.Accepted) throw new IOException(activation.Message);
        }
        // Polls every 300 ms for up to 600 seconds, reloading the port on each check and honouring
        // cancellation between checks.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(600);
        while (DateTimeOffset.UtcNow < deadline) { token.ThrowIfCancellationRequested(); var startup = await probe.CheckAsync(profiles.Load().Port, token); if (startup.Ready) return; await Task.Delay(300, token); }
        throw new IOException("Локальный сервер не подтвердил готовность. Откройте его панель и журнал.");
    }
}
