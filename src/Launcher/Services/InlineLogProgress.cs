/*
 * Passes each reported string synchronously to the given callback.
 */
namespace Garvira.Launcher.Services;

public sealed class InlineLogProgress(Action<string> callback) : IProgress<string>
{
    readonly Action<string> _callback = callback;

    public void Report(string value) => _callback(value);
}
