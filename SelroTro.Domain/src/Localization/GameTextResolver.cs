using System.Collections.Concurrent;

namespace SelroTro.Domain.Localization;

/// Resolves Riot ids to the names of the selected game locale, falling back to English
/// and finally to the name the caller passed, so a missing catalog or a fresh string at
/// a new patch degrades to English rather than to an unlabeled row.
public sealed class GameTextResolver
{
    public GameTextCatalog? Selected { get; }
    public GameTextCatalog? English { get; }

    public GameTextResolver(GameTextCatalog? selected, GameTextCatalog? english)
    {
        Selected = selected;
        English = english;
    }

    /// <summary>
    /// Lazy ensures that a locale's catalogs are read and parsed once even when threads race in
    /// GetOrAdd, which may run the factory more than once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<GameTextResolver>> Cache = new(StringComparer.Ordinal);

    public static GameTextResolver ForLocale(string riotLocale) =>
        Cache.GetOrAdd(riotLocale, locale => new Lazy<GameTextResolver>(() => Load(locale))).Value;

    /// <summary>
    /// Either catalog may be null; Pick then uses whichever one exists, and with neither it returns
    /// the caller's fallback.
    /// </summary>
    public static GameTextResolver Load(string riotLocale, System.Reflection.Assembly? assembly = null) =>
        new(GameTextCatalog.LoadEmbedded(riotLocale, assembly), GameTextCatalog.LoadEmbedded("en_US", assembly));

    private string Pick<V>(Func<GameTextCatalog, V?> value, string fallback, Func<V, string> text)
    {
        // The selected locale is tried first and English second, so a missing or empty entry
        // degrades only to English.
        foreach (var catalog in new[] { Selected, English })
        {
            if (catalog is null) continue;
            if (value(catalog) is { } v)
            {
                var s = text(v);
                // An empty text, such as a rune with no short description, also falls through to
                // the next catalog.
                if (s.Length > 0)
                    return s;
            }
        }
        return fallback;
    }

    private static string? Lookup(IReadOnlyDictionary<int, string> table, int id) =>
        table.TryGetValue(id, out var s) ? s : null;

    private static GameTextCatalog.Rune? LookupRune(GameTextCatalog catalog, int id) =>
        catalog.Runes.TryGetValue(id, out var r) ? r : null;

    public string Item(int id, string fallback) => Pick(c => Lookup(c.Items, id), fallback, s => s);
    public string Champion(int? id, string fallback) => id is { } value ? Pick(c => Lookup(c.Champions, value), fallback, s => s) : fallback;
    public string Spell(int id, string fallback) => Pick(c => Lookup(c.Spells, id), fallback, s => s);
    public string Rune(int id, string fallback) => Pick(c => LookupRune(c, id), fallback, r => r.Name);
    public string RuneShortDescription(int id, string fallback) => Pick(c => LookupRune(c, id), fallback, r => r.ShortDesc);
    public string RuneLongDescription(int id, string fallback) => Pick(c => LookupRune(c, id), fallback, r => r.LongDesc);
    public string RunePath(int id, string fallback) => Pick(c => Lookup(c.Paths, id), fallback, s => s);
    public string Term(string key, string fallback) =>
        Pick(c => c.Terms.TryGetValue(key, out var t) ? t : null, fallback, s => s);

    // ------ canonical-name entry points: invert the English catalog, then look up ------

    private static string Display(string name, IReadOnlyList<int> ids, Func<int, string> resolve)
    {
        // A name unknown to English, or any name when no English catalog loaded, is shown
        // unchanged.
        if (ids.Count == 0)
            return name;
        var first = resolve(ids[0]);
        // This is a defensive guard, since resolving an id in practice returns the canonical name
        // itself as its fallback.
        if (first.Length == 0)
            return name;
        // Several ids can spell the same English name. Over the selected locale those ids
        // can render differently, so the name is only swapped when every id agrees.
        for (int i = 1; i < ids.Count; i++)
            if (resolve(ids[i]) != first)
                return name;
        return first;
    }

    /// <summary>
    /// Ids come from the English catalog because the canonical name is English; the display text
    /// then comes from the selected locale.
    /// </summary>
    public string Champion(string canonicalName) => Display(canonicalName, English?.ChampionIdsForName(canonicalName) ?? [], id => Champion(id, canonicalName));
    public string Item(string canonicalName) => Display(canonicalName, English?.ItemIdsForName(canonicalName) ?? [], id => Item(id, canonicalName));
    public string Spell(string canonicalName) => Display(canonicalName, English?.SpellIdsForName(canonicalName) ?? [], id => Spell(id, canonicalName));
    public string Rune(string canonicalName) => Display(canonicalName, English?.RuneIdsForName(canonicalName) ?? [], id => Rune(id, canonicalName));
    public string RunePath(string canonicalName) => Display(canonicalName, English?.PathIdsForName(canonicalName) ?? [], id => RunePath(id, canonicalName));
}
