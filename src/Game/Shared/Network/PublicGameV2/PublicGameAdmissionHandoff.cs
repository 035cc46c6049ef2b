/*
 * Builds and checks the plaintext of a public-join launch handoff, which pairs an admission ticket
 * with the verified launch account it was issued for. EncodeForProtection verifies the ticket,
 * wraps it in a versioned envelope and serializes it to UTF-8 JSON. DecodeAfterUnprotect reverses
 * this: it checks the size, schema and contract id, re-reads the account context, matches the
 * launch id and verifies the ticket again. Both directions share the size limit and the envelope
 * member lists, and every rejection throws the same exception.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Garvira.Game.Shared.Network.PublicGameV2;

public sealed record PublicGameVerifiedLaunchAccount(
    string Subject,
    long LocalAccountGeneration,
    string LaunchId,
    long VerifiedAt,
    long ValidUntil);

public sealed record PublicGameClientAdmission(
    PublicGameAdmissionClaims Claims,
    string OwnerIdentity);

public sealed record PublicGameAdmissionHandoffEnvelope(
    int Schema,
    string ContractId,
    string Ticket,
    PublicGameVerifiedLaunchAccount AccountContext);

public sealed record PublicGameDecodedHandoff(
    string Ticket,
    PublicGameClientAdmission Admission,
    PublicGameVerifiedLaunchAccount AccountContext);

public static class PublicGameAdmissionHandoff
{
    public const int Schema = 4;
    public const int MaximumPlaintextBytes = 16 * 1024;
    public const string DpapiEntropyAscii = "GARVIRA-PUBLIC-HANDOFF-SCHEMA4-V2";
    public const string WindowsHandoffRoot = @"%LOCALAPPDATA%/GARVIRA/PublicJoin/v2/handoffs";
    public const string WindowsTrustPolicyPath = @"%ProgramData%/GARVIRA/PublicJoin/v2/trust/client.json";
    public const string WindowsTrustCaPath = @"%ProgramData%/GARVIRA/PublicJoin/v2/trust/ca.pem";

    /// <summary>
    /// These names match the record property names that JsonSerializer writes by default, so the
    /// members produced on encode are the ones expected on decode.
    /// </summary>
    private static readonly string[] Members = ["Schema", "ContractId", "Ticket", "AccountContext"];
    private static readonly string[] ContextMembers = [
        "Subject", "LocalAccountGeneration", "LaunchId", "VerifiedAt", "ValidUntil"];

    public static byte[] EncodeForProtection(
        string ticket, PublicGameClientTrustPolicy policy,
        PublicGameVerifiedLaunchAccount launchAccount, DateTimeOffset now)
    {
        // The ticket is verified before serializing, so a ticket that fails client verification
        // throws here instead of being written into an envelope.
        PublicGameAdmissionTicket.VerifyForClient(ticket, policy, launchAccount, now);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new PublicGameAdmissionHandoffEnvelope(
            Schema, "garvira.public.join.ca-hostname.v2", ticket, launchAccount));
        // This is the same limit used on decode, so anything returned here passes the decode
        // length check.
        if (bytes.Length > MaximumPlaintextBytes) throw Denied();
        return bytes;
    }

    public static PublicGameDecodedHandoff DecodeAfterUnprotect(
        ReadOnlySpan<byte> plaintext, PublicGameClientTrustPolicy policy,
        string expectedLaunchId, DateTimeOffset now)
    {
        // Empty input is refused, and so is oversized input: 16385 bytes is rejected, while 16384
        // bytes goes on to parsing.
        if (plaintext.Length is < 1 or > MaximumPlaintextBytes) throw Denied();
        using JsonDocument document = PublicGameAdmissionTicket.ParseExactObject(plaintext, Members);
        var root = document.RootElement;
        if (PublicGameAdmissionTicket.Integer(root, "Schema") != Schema ||
            PublicGameAdmissionTicket.Text(root, "ContractId") != "garvira.public.join.ca-hostname.v2")
            throw Denied();

        // The context's raw JSON is parsed again as its own document so it can be checked against
        // its own member list.
        var contextElement = root.GetProperty("AccountContext");
        using JsonDocument context = PublicGameAdmissionTicket.ParseExactObject(
            Encoding.UTF8.GetBytes(contextElement.GetRawText()), ContextMembers);
        var contextRoot = context.RootElement;
        var account = new PublicGameVerifiedLaunchAccount(
            PublicGameAdmissionTicket.Text(contextRoot, "Subject"),
            contextRoot.GetProperty("LocalAccountGeneration").GetInt64(),
            PublicGameAdmissionTicket.Text(contextRoot, "LaunchId"),
            contextRoot.GetProperty("VerifiedAt").GetInt64(),
            contextRoot.GetProperty("ValidUntil").GetInt64());
        // The decoded launch id must equal the caller's expected id, which must also pass the Hex
        // check with 32 and false.
        if (!PublicGameAdmissionTicket.Hex(expectedLaunchId, 32, false) || account.LaunchId != expectedLaunchId)
            throw Denied();
        string ticket = PublicGameAdmissionTicket.Text(root, "Ticket");
        // The ticket is verified against the decoded account and the caller's current time, not
        // against values fixed at encode time.
        PublicGameClientAdmission admission = PublicGameAdmissionTicket.VerifyForClient(ticket, policy, account, now);
        return new PublicGameDecodedHandoff(ticket, admission, account);
    }

    public static byte[] CreateDpapiEntropy() => Encoding.ASCII.GetBytes(DpapiEntropyAscii);
    /// <summary>
    /// Every check throws this same message, which does not say which check failed.
    /// </summary>
    private static InvalidOperationException Denied() => new("Public launch handoff rejected.");
}
