namespace Garvira.Launcher.Services;

/// <summary>
/// Asks the site for a game ticket for the signed-in account. The bearer is the current session
/// token and the subject the site account the ticket must name.
/// </summary>
public interface ISiteGameTicketIssuer
{
    Task<string> RequestForCurrentBearerAsync(string bearer, string subject, CancellationToken token);
}
