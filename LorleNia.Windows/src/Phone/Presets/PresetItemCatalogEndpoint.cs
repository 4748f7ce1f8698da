/*
 * Pins the item catalog to fixed HTTPS addresses on one host, with size, entry and redirect limits
 * for callers to enforce, and checks patch strings and URLs against that host.
 */
namespace LorleNia.Windows.Phone.Presets;

/// <summary>Fixed, non-configurable Data Dragon endpoints (host-locked).</summary>
public static class PresetItemCatalogEndpoint
{
    public const string Host = "ddragon.leagueoflegends.com";
    /// <summary>
    /// 4 MiB is 4,194,304 bytes for item.json; the versions list gets 256 KiB.
    /// </summary>
    public const int MaxItemBytes = 4 * 1024 * 1024;
    public const int MaxVersionsBytes = 256 * 1024;
    public const int MaxVersionEntries = 5_000;
    public const int MaxRedirects = 3;

    public static readonly Uri VersionsUrl = new("https://" + Host + "/api/versions.json");

    /// <summary>
    /// Accepts exactly three dot-separated groups of one to three ASCII digits. "14.1.1" passes,
    /// while "14.1" and "1234.1.1" fail, so only digits and dots can enter the URL path.
    /// </summary>
    public static bool IsValidPatch(string? patch) =>
        patch is not null
        && patch.Split('.') is { Length: 3 } parts
        && parts.All(p => p.Length is >= 1 and <= 3 && p.All(char.IsAsciiDigit));

    public static Uri ItemsUrl(string patch)
    {
        // Invalid patches throw rather than yield a URL, so callers must expect
        // PresetItemCatalogException here.
        if (!IsValidPatch(patch))
        {
            throw new PresetItemCatalogException(new PresetItemCatalogError(PresetItemCatalogErrorKind.InvalidPatch));
        }

        return new Uri("https://" + Host + "/cdn/" + patch + "/data/en_US/item.json");
    }

    /// <summary>https, exact host, default port 443, no userinfo.</summary>
    public static bool IsOfficial(Uri? url) =>
        url is not null
        && url.IsAbsoluteUri
        && url.Scheme == Uri.UriSchemeHttps
        && string.Equals(url.Host, Host, StringComparison.OrdinalIgnoreCase)
        && url.Port == 443
        && url.UserInfo.Length == 0;
}
