using System.Security.Cryptography;
using System.Text;
using Garvira.Game.Shared.Network;

namespace Garvira.Launcher.Services;

/// <summary>
/// A site-issued ticket that passed verification, with its claims. The ticket is kept as UTF-8
/// bytes so Dispose can zero them; after that it can no longer be read.
/// </summary>
public sealed class SiteIssuedGameGrant : IDisposable
{
    private byte[]? _ticket;
    public GameJoinClaims Claims { get; }

    internal SiteIssuedGameGrant(string ticket, GameJoinClaims claims)
    {
        _ticket = Encoding.UTF8.GetBytes(ticket);
        Claims = claims;
    }

    internal string Ticket
    {
        get
        {
            byte[]? ticket = _ticket;
            ObjectDisposedException.ThrowIf(ticket is null, this);
            return Encoding.UTF8.GetString(ticket);
        }
    }

    public void Dispose()
    {
        byte[]? value = Interlocked.Exchange(ref _ticket, null);
        if (value is not null) CryptographicOperations.ZeroMemory(value);
    }
}
