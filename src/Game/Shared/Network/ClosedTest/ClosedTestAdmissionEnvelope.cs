/*
 * Immutable record holding a schema number, key id, payload string and signature string.
 */
namespace Garvira.Game.Shared.Network.ClosedTest;

public sealed record ClosedTestAdmissionEnvelope(
    int Schema,
    string KeyId,
    string Payload,
    string Signature);
