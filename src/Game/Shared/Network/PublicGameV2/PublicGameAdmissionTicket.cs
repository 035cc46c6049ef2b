using System.Text;
using System.Text.Json;

namespace Garvira.Game.Shared.Network.PublicGameV2;

/// <summary>
/// Public-server twin of ClosedTestAdmissionTicket, verified on the player's machine: a ticket
/// signed by an issuer key of the installed policy, for the policy's scope and client build, for
/// the account the launcher has just verified. The launcher and the client check it with the same
/// rules; the helpers below are public because the launcher's reply and handoff parsers use them.
/// </summary>
public static class PublicGameAdmissionTicket
{
    public const string Issuer = "https://garvira.example";
    public const string ContractId = "garvira.public.join.ca-hostname.v2";
    public const string Audience = "garvira.public.game";
    public const string ServerId = "home-main";
    public const string Purpose = "garvira.public.join.v2";
    public const string Transport = "enet-dtls";
    public const string TransportAuthentication = "private-ca-hostname-v2";
    public const string SigningPrefix = "GARVIRA-PUBLIC-JOIN-V2\n";
    public const int AdmissionVersion = 2;
    public const int PayloadSchema = 4;
    public const int MaximumLifetimeSeconds = 90;
    public const int MaximumEnvelopeBytes = 8 * 1024;

    // Subjects are the account site's: "https://garvira.example/|<id>".
    private const string SubjectPrefix = Issuer + "/|";
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly AdmissionTicketRules Rules = new(Denied, SubjectPrefix, SigningPrefix);
    private static readonly string[] ClaimMembers =
    [
        "Schema", "ContractId", "Purpose", "Issuer", "Audience", "ServerId",
        "Instance", "Port", "Protocol", "AdmissionVersion", "EndpointHost",
        "Transport", "TransportAuthentication",
        "TrustAnchorSha256", "TrustConfigurationEpoch", "ClientBuildSha256",
        "Subject", "Name", "Mode", "SessionVersion", "IssuedAt", "ExpiresAt", "Nonce"
    ];

    public static PublicGameClientAdmission VerifyForClient(
        string ticket,
        PublicGameClientTrustPolicy policy,
        PublicGameVerifiedLaunchAccount account,
        DateTimeOffset now)
    {
        // The char count is a cheap first bound; the strict encoder then counts exact bytes and
        // throws on lone surrogates.
        if (ticket == null || ticket.Length is < 1 or > MaximumEnvelopeBytes ||
            StrictUtf8.GetByteCount(ticket) > MaximumEnvelopeBytes)
        {
            throw Denied();
        }

        return VerifyForClient(StrictUtf8.GetBytes(ticket), policy, account, now);
    }

    public static PublicGameClientAdmission VerifyForClient(
        ReadOnlySpan<byte> ticketUtf8,
        PublicGameClientTrustPolicy policy,
        PublicGameVerifiedLaunchAccount account,
        DateTimeOffset now)
    {
        if (ticketUtf8.Length is < 1 or > MaximumEnvelopeBytes || policy == null ||
            !ValidAccount(account))
        {
            throw Denied();
        }

        byte[] payload = Rules.VerifiedPayload(ticketUtf8, policy.IssuerKeys);
        using JsonDocument claimsDocument = Rules.ParseExactObject(payload, ClaimMembers);
        JsonElement value = claimsDocument.RootElement;
        var claims = new PublicGameAdmissionClaims(
            Rules.Integer(value, "Schema"), Rules.Text(value, "ContractId"),
            Rules.Text(value, "Purpose"), Rules.Text(value, "Issuer"),
            Rules.Text(value, "Audience"), Rules.Text(value, "ServerId"),
            Rules.Text(value, "Instance"), Rules.Integer(value, "Port"),
            Rules.Text(value, "Protocol"), Rules.Integer(value, "AdmissionVersion"),
            Rules.Text(value, "EndpointHost"), Rules.Text(value, "Transport"),
            Rules.Text(value, "TransportAuthentication"), Rules.Text(value, "TrustAnchorSha256"),
            Rules.Long(value, "TrustConfigurationEpoch"), Rules.Text(value, "ClientBuildSha256"),
            Rules.Text(value, "Subject"), Rules.Text(value, "Name"), Rules.Text(value, "Mode"),
            Rules.Long(value, "SessionVersion"), Rules.Long(value, "IssuedAt"),
            Rules.Long(value, "ExpiresAt"), Rules.Text(value, "Nonce"));
        ValidateClaims(claims, policy.Scope, account, now);
        return new PublicGameClientAdmission(claims, Rules.OwnerIdentity(claims.Subject));
    }

    public static JsonDocument ParseExactObject(ReadOnlySpan<byte> utf8, string[] members) =>
        Rules.ParseExactObject(utf8, members);

    public static string Text(JsonElement value, string name) => Rules.Text(value, name);

    public static int Integer(JsonElement value, string name) => Rules.Integer(value, name);

    public static bool Hex(string text, int length, bool uppercase = false) =>
        Rules.Hex(text, length, uppercase);

    public static bool ValidSubject(string subject) => Rules.ValidSubject(subject);

    /// <summary>
    /// The launch account as PublicGameTicketClient requires it, less the clock: the ticket is
    /// verified again when the client starts, after the 15-second confirmation has run out.
    /// </summary>
    private static bool ValidAccount(PublicGameVerifiedLaunchAccount account) =>
        account != null && ValidSubject(account.Subject) && account.LocalAccountGeneration > 0 &&
        Hex(account.LaunchId, 32) && account.LaunchId != new string('0', 32) &&
        account.ValidUntil > account.VerifiedAt && account.ValidUntil <= account.VerifiedAt + 15;

    private static void ValidateClaims(
        PublicGameAdmissionClaims claims,
        PublicGameAdmissionScope scope,
        PublicGameVerifiedLaunchAccount account,
        DateTimeOffset now)
    {
        long t = now.ToUnixTimeSeconds();
        // The ticket must be for the verified account and issued after its verification (with the
        // same 5 s allowance for clock skew), so a ticket from an earlier launch is refused.
        if (claims.Schema != PayloadSchema || claims.ContractId != ContractId ||
            claims.Purpose != Purpose || claims.Issuer != Issuer ||
            claims.Audience != Audience || claims.ServerId != ServerId ||
            claims.AdmissionVersion != AdmissionVersion ||
            claims.Instance != scope.Instance || claims.Port != scope.Port ||
            claims.Protocol != scope.Protocol ||
            claims.EndpointHost != scope.EndpointHost ||
            claims.Transport != Transport ||
            claims.TransportAuthentication != TransportAuthentication ||
            claims.TrustAnchorSha256 != scope.TrustAnchorSha256 ||
            claims.TrustConfigurationEpoch != scope.TrustConfigurationEpoch ||
            claims.ClientBuildSha256 != scope.ClientBuildSha256 ||
            claims.Mode != "Server" || claims.Subject != account.Subject ||
            string.IsNullOrWhiteSpace(claims.Name) || claims.Name.Length > 191 ||
            Rules.HasControl(claims.Name) || claims.SessionVersion <= 0 ||
            claims.IssuedAt < t - MaximumLifetimeSeconds || claims.IssuedAt > t + 5 ||
            claims.IssuedAt < account.VerifiedAt - 5 ||
            claims.ExpiresAt <= t || claims.ExpiresAt <= claims.IssuedAt ||
            claims.ExpiresAt > claims.IssuedAt + MaximumLifetimeSeconds ||
            !Hex(claims.Nonce, 48, true))
        {
            throw Denied();
        }

        // A Name that cannot round-trip as UTF-8 is rejected by the strict encoder.
        StrictUtf8.GetByteCount(claims.Name);
    }

    /// <summary>
    /// Every rejection uses one message, so a caller's error text does not reveal which check
    /// failed.
    /// </summary>
    private static InvalidOperationException Denied() =>
        new("Public game admission rejected.");
}
