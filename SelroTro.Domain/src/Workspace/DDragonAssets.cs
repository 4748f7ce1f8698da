namespace SelroTro.Domain.Workspace;

/// <summary>Where the page art comes from.
///
/// Data Dragon publishes the art as static files, versioned in the URL, on a
/// content network.
///
/// A URL that carries the wrong patch is a 404, and a missing image is an empty
/// box with no message anywhere near it. So when there is no patch there is no
/// URL at all, and the card decides what an empty box means.
/// </summary>
public static class DDragonAssets
{
    public const string Root = "https://ddragon.leagueoflegends.com/cdn";

    public static string? ChampionPortrait(string? patch, string? alias)
    {
        // The patch and alias become URL path segments. Rejecting '/', '\\', '?' and '#' stops
        // them from changing the route or adding a query.
        if (!Usable(patch) || !Usable(alias)) return null;
        return $"{Root}/{patch}/img/champion/{alias}.png";
    }

    public static string? Item(string? patch, int itemId)
    {
        // Ids of zero or below have no art, so no URL is built for them.
        if (!Usable(patch) || itemId <= 0) return null;
        return $"{Root}/{patch}/img/item/{itemId}.png";
    }

    /// <summary>Perk art is per rune, not per patch: it lives under the unversioned
    /// `img/` route.</summary>
    public static string? Rune(string? iconPath)
    {
        if (string.IsNullOrWhiteSpace(iconPath)) return null;
        // The icon path may contain '/' because it spans folders. Blocking ".." and other
        // separators keeps it under the img route.
        if (iconPath.Contains("..", StringComparison.Ordinal)
            || iconPath.IndexOfAny(new[] { '\\', '?', '#' }) >= 0) return null;
        // A leading slash is removed so the URL never ends up with a double slash after "img".
        return Root + "/img/" + iconPath.TrimStart('/');
    }

    /// <summary>Summoner spells have no id of their own - DDragon keys them by name
    /// ("SummonerExhaust") and LCU gives id 3 - so the caller maps first.</summary>
    public static string? SummonerSpell(string? patch, string? spellKey)
    {
        if (!Usable(patch) || !Usable(spellKey)) return null;
        return $"{Root}/{patch}/img/spell/{spellKey}.png";
    }

    private static bool Usable(string? s) =>
        !string.IsNullOrWhiteSpace(s) && s!.IndexOfAny(new[] { '/', '\\', '?', '#' }) < 0;
}
