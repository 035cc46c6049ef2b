namespace Garvira.Launcher.Services;

/// <summary>
/// The game server a site-issued ticket must be scoped to, registered independently of the ticket.
/// </summary>
public sealed record SiteRegisteredGameScope(string Instance, int Port, string Protocol);
