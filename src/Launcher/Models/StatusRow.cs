/*
 * Immutable record holding a row's name, value and state as text.
 */
namespace Garvira.Launcher.Models
{
    public sealed record StatusRow(string Name, string Value, string State);
}
