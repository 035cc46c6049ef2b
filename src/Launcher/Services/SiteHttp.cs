namespace Garvira.Launcher.Services;

/// <summary>
/// Builds the HttpClient the launcher uses for the site. It follows no redirects, keeps no
/// cookies, uses no proxy and checks certificate revocation. Relative paths, as the sharing code
/// sends them, resolve against the site origin; every other request names its own absolute address.
/// </summary>
public static class SiteHttp
{
    public static Uri Origin { get; } = new("https://site.example/");

    public static HttpClient Create(TimeSpan timeout) => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        CheckCertificateRevocationList = true
    })
    {
        BaseAddress = Origin,
        Timeout = timeout
    };
}
