/*
 * Describes whether the launcher may download the client. Downloading needs both an Allowed
 * permission and an available publication, and the Unconfirmed default has neither.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garvira.Launcher.Services;

public sealed record ClientDownloadAccess(ClientDownloadPermission Permission, bool PublicationAvailable, bool? JoinAllowed = null, bool? Banned = null)
{
    public static ClientDownloadAccess Unconfirmed { get; } = new(ClientDownloadPermission.Unconfirmed, false);
    public bool CanDownload => Permission == ClientDownloadPermission.Allowed && PublicationAvailable;
}
