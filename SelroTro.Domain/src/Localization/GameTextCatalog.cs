/*
 * Turns a bundled JSON snapshot into per-locale tables that map Riot ids to display text, and
 * answers reverse lookups from a name back to ids. Decode parses and filters the JSON.
 * LoadEmbedded reads a manifest resource and passes it through Decode. The ForName methods search
 * the decoded tables by exact name. A catalog never changes after construction, so callers can
 * share one instance.
 */
using System.Text.Json;

namespace SelroTro.Domain.Localization;

/// Riot's translated names and short texts for the locale the user picked, read from a
/// snapshot bundled in the assembly. English-US ships alongside every language on
/// purpose: a Riot id absent from the selected catalog falls back to its English name
/// here, and only a name in neither catalog reaches the UI as the caller's fallback.
public sealed class GameTextCatalog
{
    public GameTextCatalog(
        string locale,
        string patch,
        IReadOnlyDictionary<int, string>? champions = null,
        IReadOnlyDictionary<int, string>? items = null,
        IReadOnlyDictionary<int, string>? spells = null,
        IReadOnlyDictionary<int, string>? paths = null,
        IReadOnlyDictionary<int, Rune>? runes = null,
        IReadOnlyDictionary<string, string>? terms = null)
    {
        Locale = locale;
        Patch = patch;
        // Absent tables become empty dictionaries, so every lookup can call TryGetValue or
        // enumerate without a null check.
        Champions = champions ?? new Dictionary<int, string>();
        Items = items ?? new Dictionary<int, string>();
        Spells = spells ?? new Dictionary<int, string>();
        Paths = paths ?? new Dictionary<int, string>();
        Runes = runes ?? new Dictionary<int, Rune>();
        Terms = terms ?? new Dictionary<string, string>();
    }

    public sealed record Rune(string Name, string ShortDesc, string LongDesc);

    public string Locale { get; }                     // Riot locale, e.g. tr_TR.
    public string Patch { get; }                      // Version the catalog was snapshotted at.
    public IReadOnlyDictionary<int, string> Champions { get; }
    public IReadOnlyDictionary<int, string> Items { get; }
    public IReadOnlyDictionary<int, string> Spells { get; }
    public IReadOnlyDictionary<int, string> Paths { get; }   // Rune styles.
    public IReadOnlyDictionary<int, Rune> Runes { get; }     // Rune perks.
    public IReadOnlyDictionary<string, string> Terms { get; }

    /// <summary>
    /// Returns null only for a non-object root, a missing or empty locale or patch, or malformed
    /// JSON. A single bad entry is skipped and does not reject the whole catalog.
    /// </summary>
    public static GameTextCatalog? Decode(ReadOnlyMemory<byte> utf8Json)
    {
        try
        {
            using var document = JsonDocument.Parse(utf8Json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            var locale = Text(root, "locale");
            var patch = Text(root, "patch");
            if (string.IsNullOrEmpty(locale) || string.IsNullOrEmpty(patch))
                return null;

            var runes = new Dictionary<int, Rune>();
            if (Obj(root, "runes") is { } rs)
                foreach (var p in rs.EnumerateObject())
                {
                    // Invariant integer parsing also accepts a sign and surrounding whitespace, so
                    // the key " -5" becomes id -5, while "abc" is skipped.
                    if (!int.TryParse(p.Name, System.Globalization.NumberStyles.Integer,
                                      System.Globalization.CultureInfo.InvariantCulture, out var id)) continue;
                    if (p.Value.ValueKind != JsonValueKind.Object) continue;
                    var name = Text(p.Value, "name");
                    // A rune needs a non-empty name. Missing descriptions become empty strings,
                    // which GameTextResolver.Pick treats as absent, so it moves on to the English
                    // text.
                    if (name is { Length: > 0 })
                        runes[id] = new Rune(name, Text(p.Value, "shortDesc") ?? "", Text(p.Value, "longDesc") ?? "");
                }

            var terms = new Dictionary<string, string>();
            if (Obj(root, "terms") is { } ts)
                foreach (var p in ts.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 } t)
                        terms[p.Name] = t;

            return new GameTextCatalog(locale, patch, Names(root, "champions"),
                Names(root, "items"), Names(root, "spells"), Names(root, "paths"), runes, terms);
        }
        catch (JsonException) { return null; }
    }

    /// The catalog baked into the assembly for this locale, or <c>null</c> when no
    /// resource exists or it does not declare the expected locale.
    public static GameTextCatalog? LoadEmbedded(string locale, System.Reflection.Assembly? assembly = null)
    {
        assembly ??= typeof(GameTextCatalog).Assembly;
        using var stream = assembly.GetManifestResourceStream(ResourceName(locale));
        if (stream is null)
            return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // GetBuffer exposes the stream's whole backing array, which can be longer than the bytes
        // written, so the slice is cut to Length before parsing.
        var catalog = Decode(memory.GetBuffer().AsMemory(0, (int)memory.Length));
        // A resource whose declared locale differs from the name it was loaded under is rejected,
        // so tr_TR can never serve another language's text.
        return catalog is not null && catalog.Locale == locale ? catalog : null;
    }

    public static string ResourceName(string locale) => $"GameText/{locale}.json";

    // Names shared by several ids cannot be inverted safely; those stay unresolved
    // instead of picking a wrong id.
    public int? ChampionIdForName(string name) => UniqueKey(name, Champions);
    public int? ItemIdForName(string name) => UniqueKey(name, Items);
    public int? SpellIdForName(string name) => UniqueKey(name, Spells);
    public int? PathIdForName(string name) => UniqueKey(name, Paths);
    /// <summary>
    /// Rune records are projected to a name-only map on every call, so the same exact-name search
    /// applies to them as to the plain tables.
    /// </summary>
    public int? RuneIdForName(string name) => UniqueKey(name, Runes.ToDictionary(p => p.Key, p => p.Value.Name));

    public IReadOnlyList<int> ChampionIdsForName(string name) => AllKeys(name, Champions);
    public IReadOnlyList<int> ItemIdsForName(string name) => AllKeys(name, Items);
    public IReadOnlyList<int> SpellIdsForName(string name) => AllKeys(name, Spells);
    public IReadOnlyList<int> PathIdsForName(string name) => AllKeys(name, Paths);
    public IReadOnlyList<int> RuneIdsForName(string name) => AllKeys(name, Runes.ToDictionary(p => p.Key, p => p.Value.Name));

    private static IReadOnlyList<int> AllKeys(string name, IReadOnlyDictionary<int, string> table) =>
        table.Where(p => p.Value == name).Select(p => p.Key).Order().ToArray();

    /// <summary>
    /// The comparison is ordinal and case-sensitive. For example, a name stored only at id 5
    /// returns 5, a name at ids 5 and 9 returns null on the second hit, and a name with no match
    /// also returns null.
    /// </summary>
    private static int? UniqueKey(string name, IReadOnlyDictionary<int, string> table)
    {
        int? found = null;
        foreach (var pair in table)
        {
            if (pair.Value != name) continue;
            if (found is not null) return null;
            found = pair.Key;
        }
        return found;
    }

    /// <summary>
    /// Yields null both for a missing property and for a non-string value such as a number.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static JsonElement? Obj(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    private static Dictionary<int, string> Names(JsonElement root, string key)
    {
        var result = new Dictionary<int, string>();
        // A missing section, or one that is not an object, leaves this table empty instead of
        // failing the decode.
        if (Obj(root, key) is not { } map) return result;
        foreach (var pair in map.EnumerateObject())
        {
            if (!int.TryParse(pair.Name, System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var id)) continue;
            // A later key that parses to the same id overwrites the earlier one: "7" followed by
            // "07" keeps the second name for id 7.
            if (pair.Value.ValueKind == JsonValueKind.String && pair.Value.GetString() is { Length: > 0 } name)
                result[id] = name;
        }
        return result;
    }
}
