namespace SelroTro.Domain.Workspace;

using System.Text;
using System.Globalization;
using SelroTro.Domain.Builds;

/// <summary>One champion in the browser list: its display name plus the stable id it is keyed by
/// (the catalog alias - "MonkeyKing", not "Wukong").</summary>
public sealed record BrowserChampion(string Name, string Alias, int? NumericId)
{
    /// <summary>The id a champion is keyed by - falls back to the display name for
    /// a champion the catalog only knows by name.</summary>
    public string Id => Alias.Length > 0 ? Alias : Name;

    /// <summary>Every champion in the catalog, for the browser's list.</summary>
    public static IReadOnlyList<BrowserChampion> List(ChampionCatalog catalog) =>
        catalog.ByName
            .Select(kv => new BrowserChampion(kv.Key, kv.Value.Id, kv.Value.NumericId))
            .OrderBy(c => c.Name, StringComparer.Create(CultureInfo.GetCultureInfo("en-US"), ignoreCase: true))
            .ToList();
}

/// <summary>A champion's listing in one lane, from the OP.GG lane list.</summary>
public sealed record LaneListing(LanePosition Lane, double? RoleRate);

/// <summary>Which champions are listed in which lane - OP.GG's lane list.
///
/// Keyed by champion <b>alias</b> (<c>Anivia</c>, <c>MonkeyKing</c>) - the catalog's join key - not by
/// the display name, which is not always the alias ("Wukong" -> "MonkeyKing").</summary>
public sealed record LaneIndex(
    string CatalogPatch,                                          // built off this catalog
    DateTimeOffset FetchedAt,
    IReadOnlyDictionary<string, IReadOnlyList<LaneListing>> Listings, // championId -> listings
    IReadOnlyList<string> UnmatchedNames)
{
    /// <summary>
    /// The name of the source the lane listings come from.
    /// </summary>
    public const string SourceName = "OP.GG lane list";

    /// <summary>Is this champion listed in this lane? The thing the lane filter asks.</summary>
    public bool IsListed(string championId, LanePosition lane) =>
        Listings.TryGetValue(championId, out var ls) && ls.Any(l => l.Lane == lane);

    /// <summary>Every lane a champion is listed in, strongest role first; Top before Jungle when
    /// two lanes are equally strong.</summary>
    public IReadOnlyList<LanePosition> Lanes(string championId) =>
        Listings.TryGetValue(championId, out var ls)
            ? ls.OrderByDescending(l => l.RoleRate ?? -1).ThenBy(l => (int)l.Lane).Select(l => l.Lane).ToList()
            : [];

    /// <summary>How many champions the index lists.</summary>
    public int ListedChampionCount => Listings.Values.Count(v => v.Count > 0);
}

/// <summary>The browser's lane index, as the window sees it.</summary>
public sealed record LaneIndexState(
    LaneIndexStatus Status,
    LaneIndex? Index = null,
    string? Reason = null)
{
    /// <summary>
    /// Shared instances: these two states carry no index or reason.
    /// </summary>
    public static readonly LaneIndexState NotLoaded = new(LaneIndexStatus.NotLoaded);
    public static readonly LaneIndexState Loading = new(LaneIndexStatus.Loading);
    public static LaneIndexState Available(LaneIndex index) => new(LaneIndexStatus.Available, Index: index);
    public static LaneIndexState Unavailable(string reason) => new(LaneIndexStatus.Unavailable, Reason: reason);
}

/// <summary>Searching the champion browser: normalize both sides, then match either the display
/// name or the alias.</summary>
public sealed class ChampionBrowserFilter
{
    /// <summary>
    /// Names and aliases are normalized once here, so each search only normalizes the query.
    /// </summary>
    private readonly (BrowserChampion Champion, string Name, string Alias)[] _entries;

    public ChampionBrowserFilter(IEnumerable<BrowserChampion> champions) =>
        _entries = champions
            .Select(c => (c, Name: Normalized(c.Name), Alias: Normalized(c.Alias)))
            .ToArray();

    /// <summary>The champions a search and a lane show, in the browser's own order. <c>lane</c> and
    /// <c>index</c> are independent: a lane picked before the index has loaded filters nothing, never
    /// everything-as-if-empty.</summary>
    public static IReadOnlyList<BrowserChampion> Results(
        IEnumerable<BrowserChampion> champions,
        string? query,
        LanePosition? lane,
        LaneIndex? index) => new ChampionBrowserFilter(champions).Results(query, lane, index);

    public IReadOnlyList<BrowserChampion> Results(string? query, LanePosition? lane, LaneIndex? index)
    {
        // The query goes through the same normalization as the entries, so "Kai'Sa" and "kai sa"
        // both become "kaisa".
        var q = Normalized(query);
        var results = new List<BrowserChampion>();
        foreach (var (champion, name, alias) in _entries)
        {
            // With no lane, or no index loaded yet, the lane check is skipped so every champion
            // stays eligible; only a loaded index can hide a champion.
            if (lane is { } position && index is not null && !index.IsListed(champion.Id, position))
                continue;
            // An empty normalized query matches everyone, so a query made only of spaces or
            // punctuation shows the full list. Ordinal is enough because both sides are already
            // lowercased and stripped.
            if (q.Length == 0 || name.Contains(q, StringComparison.Ordinal) || alias.Contains(q, StringComparison.Ordinal))
                results.Add(champion);
        }
        // The results keep the order the champions were passed in, which is the list order.
        return results;
    }

    /// <summary>NFD splits a diacritic into its own combining mark, which is then removed along with
    /// every other character that is not a letter or digit; what remains is lowercased.</summary>
    public static string Normalized(string? text)
    {
        // Null and empty input both give "", which every entry contains.
        if (string.IsNullOrEmpty(text)) return "";
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }
}
