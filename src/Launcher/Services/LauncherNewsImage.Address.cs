using System.IO;

namespace Garvira.Launcher.Services;

// The WPF-free part of LauncherNewsImage: the news reader checks image addresses with it.
internal static partial class LauncherNewsImage
{
    internal static Uri? SafeAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            Uri result = LauncherNewsClient.SafeDestination(value.Trim());
            return result.Fragment.Length == 0 ? result : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}
