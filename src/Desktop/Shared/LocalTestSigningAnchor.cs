/*
 * Holds fixed string constants for local test signing: an encoded public key, a machine name, a
 * user SID and a key identifier, with no logic.
 */
namespace Garvira.Desktop.Shared;

internal static class LocalTestSigningAnchor
{
    internal const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbI3sSPBfRbMAcnz12cSvL0zfNVPtVv17yz/BwxQ2py4tJI7iEl/5NWiXShCDwjbH5l0n9/vtK2q25M3DSRXoSQ==";
    internal const string MachineName = "WORKSTATION-01";
    internal const string UserSid = "S-1-5-21-0000000000-0000000000-0000000000-1001";
    internal const string KeyId =
        "314A324CCCBEE1FDCE17BCAE63DB0C211553F1F9B01795C4EF58E013EA68D68D";
}
