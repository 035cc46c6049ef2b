using System.Text.Json;
using Garvira.Game.Shared.Network.ClosedTest;

namespace Garvira.Launcher.Services;

/// <summary>
/// Hands a closed-test admission to the game as a file in the handoff folder. The ticket is
/// verified again against the launcher trust, for the subject and time given, before anything is
/// written; the caller deletes the file if its session changes meanwhile.
/// </summary>
public static class ClosedCredentialFile
{
    public static string Write(string handoffRoot, ClosedGameAdmission admission, ClosedLauncherTrust trust,
        string subject, DateTimeOffset now)
    {
        if (!trust.Matches(admission.Scope) || admission.Subject != subject
            || ClosedTestAdmissionTicket.Verify(admission.Ticket, trust.IssuerKeys, admission.Scope, now).Subject != subject)
            throw ClosedAdmissionClient.Invalid();
        Directory.CreateDirectory(handoffRoot);
        string path = Path.Combine(Path.GetFullPath(handoffRoot), Guid.NewGuid().ToString("N") + ".credential");
        // CreateNew never reuses or overwrites an existing handoff.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(file, new
        {
            Schema = 1,
            ContractId = "garvira.closed.join.ca-hostname.v1",
            admission.Ticket
        });
        return path;
    }
}
