/*
 * Starts the launcher in one of three modes chosen by command-line flags. A windowless health
 * check writes a JSON result and exits. A UI smoke run shows the window with automatic updates off
 * and exits with the capture's code. Otherwise the normal tray window opens. Update probe
 * arguments are read before any window exists, and malformed ones exit with code 2. Option returns
 * the value that follows a flag.
 */
using System.Text.Json;
using System.Windows;
using Garvira.Desktop.Shared;
using Garvira.Desktop.UI;
using Garvira.Launcher.Services;

namespace Garvira.Launcher;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        StartupTrace.Mark("start");
        base.OnStartup(e);
        string[] args = e.Args;
        var paths = LauncherPaths.Discover();
        // The update helper's health check of a candidate launcher: no window, no self-update.
        if (args.Contains("--self-update-health"))
        {
            try
            {
                // A missing --health-output value makes Option throw, which the catch turns into
                // exit code 1.
                File.WriteAllText(Option(args, "--health-output"), JsonSerializer.Serialize(
                    new { success = true, version = paths.CurrentVersion }));
                Shutdown(0);
            }
            catch (Exception) { Shutdown(1); }
            return;
        }
        LauncherUpdateProbe? probe;
        try { probe = LauncherUpdateProbe.Read(args); }
        catch (ArgumentException) { Shutdown(2); return; }

        var window = new MainWindow(paths);
        MainWindow = window;
        // Unhandled UI-thread exceptions go to the model and are marked handled, so the launcher
        // keeps running.
        DispatcherUnhandledException += (_, error) =>
        {
            window.Model.ReportUnexpected(error.Exception);
            error.Handled = true;
        };
        if (probe != null)
        {
            window.Model.UpdateProbeDirectory = probe.Directory;
            window.Model.UpdateProbeVersion = probe.Version;
        }
        if (args.Contains("--skip-self-update-once")) window.Model.AutomaticSelfUpdateEnabled = false;
        if (args.Contains("--ui-smoke"))
        {
            // The update helper's check of a freshly installed launcher: capture and exit.
            window.Model.AutomaticSelfUpdateEnabled = false;
            window.Model.AutomaticLocalClientUpdatesEnabled = false;
            int code;
            try
            {
                window.Show();
                code = await UiSmoke.CaptureAsync(window, "launcher", Option(args, "--ui-report-dir"),
                    () => window.Model.OpenSettings());
            }
            catch (Exception) { code = 1; }
            Shutdown(code);
            return;
        }
        window.EnableTray();
        window.EnableMusic(LauncherUpdateLayout.StateRoot(paths.LauncherRoot));
        window.Show();
    }

    private static string Option(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        // Example: args ["--health-output"] gives index 0 and index + 1 equal to Length, so it
        // throws.
        if (index < 0 || index + 1 >= args.Length) throw new ArgumentException(name + " requires a value.");
        return args[index + 1];
    }
}
