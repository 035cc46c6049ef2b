namespace Garvira.Launcher.Services;

/// <summary>
/// Hosts of the Minecraft account services. A local-preview nickname that is one of them, or a
/// login address on one of them, names a Minecraft account and is refused.
/// </summary>
public static class HostNames
{
    static readonly string[] Reserved =
        ["minecraft.net", "mojang.com", "minecraftservices.com", "xboxlive.com", "live.com", "outlook.com", "hotmail.com"];

    public static bool IsReserved(string nickname)
    {
        string host = nickname.Trim().ToLowerInvariant();
        host = host[(host.LastIndexOf('@') + 1)..].TrimEnd('.');
        return Reserved.Any(name => host == name || host.EndsWith("." + name, StringComparison.Ordinal));
    }
}
