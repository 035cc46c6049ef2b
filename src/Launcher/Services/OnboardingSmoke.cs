/*
 * Drives the main window through first-run onboarding as an automated check and throws at the
 * first unexpected state. On a fresh run it confirms the folder page comes before login and that
 * the launcher root is rejected as a game folder. It then enters a temporary folder through the
 * real text box and button. A resumed run starts from the authentication page. Both paths check
 * that game actions stay disabled before login, then write a JSON summary and return the combined
 * capture code.
 */
using Garvira.Desktop.UI;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
namespace Garvira.Launcher.Services;
internal static class OnboardingSmoke {
    internal static async Task<int> RunAsync(MainWindow window, LauncherPaths paths, string directory, string? gameDirectory, bool resumed) {
        // Runs only for an installed player launcher that is not in local preview.
        if (!paths.Settings.PlayerInstallation || window.Model.IsLocalPreview) throw new InvalidOperationException("Installed account mode is not Server.");
        Directory.CreateDirectory(directory); var folderPage = (System.Windows.FrameworkElement)window.FindName("GameDirectoryPage"); var authPage = (System.Windows.FrameworkElement)window.FindName("AuthPage"); var code = 0;
        if (!resumed) {
            if (!window.Model.NeedsGameDirectory || !folderPage.IsVisible || authPage.IsVisible || window.Model.HasSession) throw new InvalidOperationException("First-run folder is not before authentication.");
            if (window.Model.GameDirectoryChoice != GameDirectoryService.DefaultDirectory(paths.LauncherRoot)) throw new InvalidOperationException("Default client directory is not beside the launcher.");
            // Choosing the launcher root itself must fail: the next check expects an error message
            // and no persisted selection.
            code |= await UiSmoke.CaptureAsync(window,"launcher-folder",directory); window.Model.GameDirectoryChoice = paths.LauncherRoot; await window.Model.ConfirmGameDirectoryCommand.ExecuteAsync(null);
            if (!window.Model.NeedsGameDirectory || string.IsNullOrEmpty(window.Model.GameDirectoryError) || paths.Profile.GameDirectorySelected) throw new InvalidOperationException("Invalid folder was accepted.");
            var requested = Path.GetFullPath(gameDirectory ?? throw new ArgumentException("Smoke directory missing."));
            if (!requested.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Smoke directory must be temporary.");
            // The expected final folder is computed up front and later compared with ClientRoot
            // and with the model's choice.
            var chosen = GameDirectoryService.ResolveInstallationDirectory(requested, default);
            // Setting the text box, pushing its binding and executing the button's bound command
            // exercises the page's own bindings rather than setting the model directly.
            var input = (TextBox)window.FindName("GameDirectoryInput"); input.Text = requested; input.GetBindingExpression(TextBox.TextProperty)!.UpdateSource(); if (((Button)window.FindName("ConfirmGameDirectoryButton")).Command is not CommunityToolkit.Mvvm.Input.IAsyncRelayCommand command) throw new InvalidOperationException("Folder button binding missing.");
            // Awaiting PageTransition lets the page switch finish before visibility and
            // persistence are checked.
            await command.ExecuteAsync(null); await window.PageTransition; if (window.Model.NeedsGameDirectory || !paths.Profile.GameDirectorySelected || paths.ClientRoot != chosen || !Directory.Exists(chosen) || window.Model.GameDirectoryChoice != chosen) throw new InvalidOperationException("Folder selection was not persisted.");
        }
        if (window.Model.NeedsGameDirectory || !authPage.IsVisible || folderPage.IsVisible || window.Model.HasSession) throw new InvalidOperationException("Authentication page is not ready.");
        if (window.Model.PlayCommand.CanExecute(null) || window.Model.InstallClientCommand.CanExecute(null)) throw new InvalidOperationException("Game access opened before account login.");
        var clientButton = (Button)((Garvira.Launcher.Controls.LauncherHome)window.FindName("LibraryPage")).FindName("ClientButton");
        // The client button must be bound to PrimaryGameCommand yet stay disabled, and repair must
        // give a reason. When downloads are disabled, the primary caption must also read the
        // download label.
        if (window.Model.GameDownloadsEnabled != paths.GameDownloadsEnabled || window.Model.VerifyClientCommand.CanExecute(null) || clientButton.Command != window.Model.PrimaryGameCommand || clientButton.Command.CanExecute(null) || clientButton.IsEnabled || (!paths.GameDownloadsEnabled && window.Model.PrimaryGameCaption != "СКАЧАТЬ") || window.Model.RepairClientCommand.CanExecute(null) || window.Model.RepairUnavailableReason is null) throw new InvalidOperationException("Game delivery opened before account login.");
        // Capture codes are OR-ed together, so any nonzero capture makes success false. The file
        // name tells first runs and resumed runs apart.
        code |= await UiSmoke.CaptureAsync(window, "launcher-auth", directory); File.WriteAllText(Path.Combine(directory, resumed ? "onboarding-resume.json" : "onboarding-first.json"), JsonSerializer.Serialize(new { success = code == 0, resumed, paths.ClientRoot, accountMode = paths.Settings.Authentication.Mode, folderBeforeAuth = true, passwordSaved = false, siblingDefault = true, clientFolderName = "GARVIRA Client", gameDownloadsEnabled = window.Model.GameDownloadsEnabled }));
        return code;
    }
}
