/*
 * Holds one admission ticket as UTF-8 bytes and hands it on once, either encoded for protection or
 * written as a credential file. Each use first runs the supplied currency check and verifies the
 * ticket against the policy, the account and the clock's current time. Dispose zeroes the ticket
 * and runs the release callback.
 */
using Garvira.Game.Shared.Network.PublicGameV2;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Garvira.Launcher.Services;

public sealed class PreparedPublicGameAdmission : IDisposable
{
    private byte[]? _ticket;
    private readonly PublicGameClientTrustPolicy _policy;
    private readonly PublicGameVerifiedLaunchAccount _account;
    private readonly TimeProvider _clock;
    private readonly Action _assertCurrent;
    private readonly Action _release;
    private int _encoded;
    public string LaunchId => _account.LaunchId;

    internal PreparedPublicGameAdmission(string ticket, PublicGameClientTrustPolicy policy,
        PublicGameVerifiedLaunchAccount account, TimeProvider clock,
        Action assertCurrent, Action release)
    {
        _ticket = Encoding.UTF8.GetBytes(ticket);
        _policy = policy; _account = account; _clock = clock;
        _assertCurrent = assertCurrent; _release = release;
    }
    public void AssertCurrent()
    {
        // Dispose nulls the ticket, so any later use throws here.
        ObjectDisposedException.ThrowIf(_ticket is null, this);
        _assertCurrent();
        PublicGameAdmissionTicket.VerifyForClient(_ticket, _policy, _account, _clock.GetUtcNow());
    }
    public byte[] EncodeForProtection()
    {
        AssertCurrent();
        // The flag is set only after verification passes, so a stale ticket does not consume the
        // one allowed encoding. A second or concurrent call throws.
        if (Interlocked.Exchange(ref _encoded, 1) != 0)
            throw new InvalidOperationException("Public launch handoff already encoded.");
        return PublicGameAdmissionHandoff.EncodeForProtection(
            Encoding.UTF8.GetString(_ticket!), _policy, _account, _clock.GetUtcNow());
    }
    [SupportedOSPlatform("windows")]
    public string WriteProtectedCredential()
    {
        var secret = EncodeForProtection();
        try
        {
            return PublicGameCredentialFile.Write(PublicGameCredentialFile.DefaultRoot, secret,
                _policy, LaunchId, _clock.GetUtcNow(), AssertCurrent);
        }
        finally
        {
            // The encoded secret is zeroed whether or not the write throws.
            CryptographicOperations.ZeroMemory(secret);
        }
    }
    public override string ToString() => "PreparedPublicGameAdmission { Ticket = [redacted] }";
    public void Dispose()
    {
        // Only the first Dispose gets the array back, so the zeroing and _release run once even
        // under concurrent calls.
        var value = Interlocked.Exchange(ref _ticket, null);
        if (value is null) return;
        CryptographicOperations.ZeroMemory(value);
        _release();
    }
}
