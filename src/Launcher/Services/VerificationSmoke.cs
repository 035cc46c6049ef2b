/*
 * Runs a scripted verification through the main window and returns 0 on pass and 1 on fail. It
 * signs in a test account, starts verification, takes a screenshot mid-run, may cancel, and writes
 * a JSON result. A 50 ms dispatcher timer records the longest gap between its ticks, showing how
 * long the UI thread stalled.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Garvira.Desktop.Shared;
using Garvira.Desktop.UI;

namespace Garvira.Launcher.Services;

/// <summary>Hidden deterministic support for launcher-integrity verification smoke.</summary>
public static class VerificationSmoke
{
    public static async Task<int> RunAsync(MainWindow window, string directory, bool cancel)
    {
        Directory.CreateDirectory(directory);
        window.Model.LoginName = "VerificationTester";
        await window.Model.SignInAsync("local-test-not-a-real-password");
        await window.PageTransition;
        if (!window.Model.VerifyClientCommand.CanExecute(null)) throw new InvalidOperationException("Verification command is disabled.");
        var watch = Stopwatch.StartNew();
        var last = watch.Elapsed;
        var maxGap = TimeSpan.Zero;
        var ticks = 0;
        var statuses = 0;
        var probe = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        probe.Tick += (_, _) =>
        {
            var now = watch.Elapsed;
            if (now - last > maxGap)
                maxGap = now - last;
            last = now;
            ticks++;
        };
        // Each UpdateProgress change notification is counted and written to the result as
        // statuses.
        window.Model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == "UpdateProgress")
                statuses++;
        };
        probe.Start();
        // The command is not awaited yet, so the screenshot and the cancel happen while
        // verification runs.
        var operation = window.Model.VerifyClientCommand.ExecuteAsync(null);
        await Task.Delay(150);
        window.UpdateLayout();
        UiSmoke.Render(window, Path.Combine(directory, cancel ? "verification-cancel-active.png" : "verification-active.png"));
        if (cancel)
        {
            await Task.Delay(250);
            window.Model.CancelVerificationCommand.Execute(null);
        }
        await operation;
        probe.Stop();
        // A pass needs the model idle, more than two ticks and no UI gap of two seconds or more.
        // It also needs the cancelled status text when cancelling, and 100 percent transfer
        // otherwise.
        var passed = !window.Model.IsBusy && !window.Model.IsVerifying && ticks > 2 &&
            maxGap.TotalSeconds < 2 &&
            (cancel ? window.Model.UpdateProgress.StartsWith("Проверка отменена") :
            window.Model.TransferPercent == 100);
        DesktopProfileStore.AtomicWrite(Path.Combine(directory, cancel ? "verification-cancel.json" : "verification-complete.json"),
            JsonSerializer.Serialize(new { success = passed, cancel, seconds = watch.Elapsed.TotalSeconds, ticks,
                maxUiGapMilliseconds = maxGap.TotalMilliseconds, statuses, playEnabled = window.Model.PlayCommand.CanExecute(null), window.Model.UpdateProgress },
                DesktopProfileStore.JsonOptions));
        return passed ? 0 : 1;
    }
}
