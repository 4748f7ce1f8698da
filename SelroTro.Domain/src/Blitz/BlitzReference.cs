namespace SelroTro.Domain.Blitz;

using System.Globalization;
using System.Text.Json;

/// <summary>One item as Blitz knows it.</summary>
/// <param name="Name">Display name.</param>
/// <param name="Maps">Map ids the item is purchasable on.</param>
/// <param name="Purchasable">In the live store.</param>
/// <param name="From">Direct upgrade sources (item ids).</param>
public sealed record BlitzItemRef(string Name, IReadOnlySet<int> Maps,
    bool Purchasable, IReadOnlyList<int> From);

/// <summary>One rune tree with its rows of rune ids.</summary>
/// <param name="Id">Tree id.</param>
/// <param name="Name">Tree name.</param>
/// <param name="Rows">Rows in canonical order: row 0 is the keystone column.</param>
public sealed record BlitzRuneTree(int Id, string Name,
    IReadOnlyList<IReadOnlyList<int>> Rows);

/// <summary>One summoner spell as Blitz knows it.</summary>
/// <param name="Name">Display name.</param>
/// <param name="Modes">Game modes the spell exists in ("CLASSIC", "ARAM", ...).</param>
public sealed record BlitzSpellRef(string Name, IReadOnlySet<string> Modes);

/// <summary>
/// Blitz's game reference per patch: champion names → ids, item pools per
/// map, rune trees, summoner spells. Parsed once, never mutated. The patch
/// is the version's major.minor.
/// </summary>
public sealed class BlitzReference
{
    private readonly Dictionary<int, (int Tree, int Row)> _runeIndex = [];
    private readonly Dictionary<int, string> _runeNames = [];

    private BlitzReference(string version, string patch,
        IReadOnlyDictionary<string, int> championIdByName,
        IReadOnlyDictionary<int, BlitzItemRef> items,
        IReadOnlyDictionary<int, BlitzRuneTree> trees,
        IReadOnlyDictionary<int, BlitzSpellRef> spells)
    {
        Version = version;
        Patch = patch;
        ChampionIdByName = championIdByName;
        Items = items;
        Trees = trees;
        Spells = spells;

        foreach (BlitzRuneTree tree in trees.Values)
        {
            for (int row = 0; row < tree.Rows.Count; row++)
            {
                foreach (int runeId in tree.Rows[row])
                {
                    // Parse rejects duplicate rune ids before construction, so each rune id is
                    // assigned exactly once here.
                    _runeIndex[runeId] = (tree.Id, row);
                }
            }
        }
    }

    /// <summary>The bundle's pinned version, patch line included.</summary>
    public string Version { get; }

    /// <summary>The patch line ("16.12").</summary>
    public string Patch { get; }

    /// <summary>Case-sensitive name → id.</summary>
    public IReadOnlyDictionary<string, int> ChampionIdByName { get; }

    /// <summary>Item id → reference.</summary>
    public IReadOnlyDictionary<int, BlitzItemRef> Items { get; }

    /// <summary>Tree id → tree.</summary>
    public IReadOnlyDictionary<int, BlitzRuneTree> Trees { get; }

    /// <summary>Summoner spell id → reference.</summary>
    public IReadOnlyDictionary<int, BlitzSpellRef> Spells { get; }

    /// <summary>The tree a rune belongs to, or null for an unknown rune.</summary>
    public int? TreeOf(int runeId) => _runeIndex.TryGetValue(runeId, out (int Tree, int Row) hit)
        ? hit.Tree : null;

    /// <summary>The row of a rune within its tree, or null for an unknown rune.</summary>
    public int? RowOf(int runeId) => _runeIndex.TryGetValue(runeId, out (int Tree, int Row) hit)
        ? hit.Row : null;

    /// <summary>The display name of a rune, or null for an unknown rune.</summary>
    public string? RuneName(int runeId) => _runeNames.TryGetValue(runeId, out string? name) ? name : null;

    /// <summary>Whether an item is purchasable on a map.</summary>
    public bool IsItemLegal(int id, int mapId)
        => Items.TryGetValue(id, out BlitzItemRef? item) && item.Maps.Contains(mapId) && item.Purchasable;

    /// <summary>
    /// Whether an item is a boot: item 1001, a known boot id, or an item
    /// whose `from` chain reaches item 1001.
    /// </summary>
    public bool IsBoots(int id)
        => id == 1001
            || SelroTro.Domain.Builds.MetaBuildExtensions.KnownBootIDs.Contains(id)
            || ReachesBoots(id, depth: 0);

    // Follows the `from` relation back to item 1001; bounded against cycles.
    private bool ReachesBoots(int id, int depth)
        => depth <= 6
            && Items.TryGetValue(id, out BlitzItemRef? item)
            && item.From.Any(from => from == 1001
                || ReachesBoots(from, depth + 1));

    /// <summary>The patch line of a version ("16.12.716.3274" → "16.12").</summary>
    public static string? PatchOf(string version)
    {
        string[] parts = version.Split('.');
        // Both parts must be plain non-negative integers. "16" or "v16.12" gives null, and a
        // failed parse rejects the whole bundle in Parse.
        if (parts.Length < 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor))
        {
            return null;
        }

        // Leading zeros are normalised by re-formatting, so "16.05.1" gives "16.5".
        return FormattableString.Invariant($"{major}.{minor}");
    }

    /// <summary>
    /// Parses the four files of one generation. Null for corrupt JSON or a
    /// reference without the floor (at least one champion, item 1001, spell 4,
    /// five trees of four non-empty rows). Rune ids must be unique across
    /// trees; overlap returns null rather than guessing a tree.
    /// </summary>
    public static BlitzReference? Parse(string version, string championJson, string itemJson,
        string runesJson, string summonerJson)
    {
        // Without a parsable patch line, Parse returns null before reading any JSON.
        string? patch = PatchOf(version);
        if (patch is null)
        {
            return null;
        }

        try
        {
            Dictionary<string, int> champions = ParseChampions(championJson);
            Dictionary<int, BlitzItemRef> items = ParseItems(itemJson);
            (Dictionary<int, BlitzRuneTree> trees, Dictionary<int, string> runeNames) = ParseRunes(runesJson);
            Dictionary<int, BlitzSpellRef> spells = ParseSpells(summonerJson);

            // Each file only has to meet a floor: at least one champion, item 1001 and spell 4.
            // Other missing entries pass, so a thin but well-formed file still parses.
            if (champions.Count == 0 || !items.ContainsKey(1001)
                || !spells.ContainsKey(4))
            {
                return null;
            }

            // Every generation carries at least five trees with four non-empty
            // rows, and no rune has two homes.
            if (trees.Count < 5
                || trees.Values.Any(t => t.Rows.Count != 4 || t.Rows.Any(r => r.Count == 0)))
            {
                return null;
            }

            List<int> allRunes = trees.Values.SelectMany(t => t.Rows.SelectMany(r => r)).ToList();
            // Distinct drops repeats, so a count mismatch means some rune id sits in two rows or
            // two trees. The index built in the constructor would keep only the last placement, so
            // TreeOf and RowOf would depend on dictionary order.
            if (allRunes.Count != allRunes.Distinct().Count())
            {
                return null;
            }

            var result = new BlitzReference(version, patch, champions, items, trees, spells);
            foreach ((int runeId, string name) in runeNames)
            {
                result._runeNames[runeId] = name;
            }

            // Tree ids go into the same name table as rune ids, so RuneName also answers for a
            // tree id. Tree names are written after rune names, so if a rune and a tree share an
            // id, the tree name wins.
            foreach (BlitzRuneTree tree in trees.Values)
            {
                result._runeNames[tree.Id] = tree.Name;
            }

            return result;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException
            or KeyNotFoundException)
        {
            return null;
        }
    }

    private static Dictionary<string, int> ParseChampions(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (JsonProperty entry in document.RootElement.GetProperty("data").EnumerateObject())
        {
            string? key = entry.Value.GetProperty("key").GetString();
            string? name = entry.Value.GetProperty("name").GetString();
            // Entries with a null name, a non-numeric key or id 0 are dropped silently. If two
            // entries share a name, the later one wins.
            if (name is not null
                && int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int id) && id > 0)
            {
                result[name] = id;
            }
        }

        return result;
    }

    private static Dictionary<int, BlitzItemRef> ParseItems(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        var result = new Dictionary<int, BlitzItemRef>();
        foreach (JsonProperty entry in document.RootElement.GetProperty("data").EnumerateObject())
        {
            // Entries whose key is not a plain non-negative integer are skipped, not rejected.
            // NumberStyles.None refuses signs, spaces and separators.
            if (!int.TryParse(entry.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int id))
            {
                continue;
            }

            JsonElement item = entry.Value;
            var maps = new HashSet<int>();
            if (item.TryGetProperty("maps", out JsonElement mapProperty)
                && mapProperty.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty map in mapProperty.EnumerateObject())
                {
                    // Only maps explicitly set to true count. False, null or non-numeric map keys
                    // leave the item off that map.
                    if (map.Value.ValueKind == JsonValueKind.True
                        && int.TryParse(map.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int mapId))
                    {
                        maps.Add(mapId);
                    }
                }
            }

            // An item counts as purchasable unless gold.purchasable is literally false. A missing
            // gold object, a missing flag or a non-boolean value all leave it true.
            bool purchasable = !(item.TryGetProperty("gold", out JsonElement gold)
                && gold.ValueKind == JsonValueKind.Object
                && gold.TryGetProperty("purchasable", out JsonElement purchase)
                && purchase.ValueKind == JsonValueKind.False);
            // inStore can only clear the flag, never set it. An item is purchasable only if
            // neither field says false.
            if (item.TryGetProperty("inStore", out JsonElement store) && store.ValueKind == JsonValueKind.False)
            {
                purchasable = false;
            }

            var from = new List<int>();
            if (item.TryGetProperty("from", out JsonElement fromElement)
                && fromElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement f in fromElement.EnumerateArray())
                {
                    // Source ids are expected as JSON strings. A numeric element makes GetString
                    // throw InvalidOperationException, which fails the whole Parse rather than
                    // skipping the entry.
                    if (int.TryParse(f.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out int fromId))
                    {
                        from.Add(fromId);
                    }
                }
            }

            // A null name becomes an empty string, but a missing name key throws and fails the
            // whole Parse.
            result[id] = new BlitzItemRef(item.GetProperty("name").GetString() ?? "", maps, purchasable, from);
        }

        return result;
    }

    private static (Dictionary<int, BlitzRuneTree> Trees, Dictionary<int, string> Names) ParseRunes(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        var trees = new Dictionary<int, BlitzRuneTree>();
        var names = new Dictionary<int, string>();
        foreach (JsonElement tree in document.RootElement.EnumerateArray())
        {
            var rows = new List<IReadOnlyList<int>>();
            foreach (JsonElement slot in tree.GetProperty("slots").EnumerateArray())
            {
                var row = new List<int>();
                foreach (JsonElement rune in slot.GetProperty("runes").EnumerateArray())
                {
                    // GetInt32 throws on a non-integer id, which fails the whole Parse. If a rune
                    // id repeats, its last name wins here, though Parse later rejects the
                    // duplicate anyway.
                    int runeId = rune.GetProperty("id").GetInt32();
                    row.Add(runeId);
                    names[runeId] = rune.GetProperty("name").GetString() ?? "";
                }

                rows.Add(row);
            }

            int treeId = tree.GetProperty("id").GetInt32();
            // If a tree id repeats, the later tree replaces the earlier one, so its runes vanish
            // from the index without tripping the duplicate check.
            trees[treeId] = new BlitzRuneTree(treeId, tree.GetProperty("name").GetString() ?? "", rows);
        }

        return (trees, names);
    }

    private static Dictionary<int, BlitzSpellRef> ParseSpells(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        var result = new Dictionary<int, BlitzSpellRef>();
        foreach (JsonProperty entry in document.RootElement.GetProperty("data").EnumerateObject())
        {
            // The spell's key field, not the property name, is the id. An entry with a non-numeric
            // key is skipped.
            if (!int.TryParse(entry.Value.GetProperty("key").GetString(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int id))
            {
                continue;
            }

            var modes = new HashSet<string>(StringComparer.Ordinal);
            if (entry.Value.TryGetProperty("modes", out JsonElement modeElement)
                && modeElement.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement mode in modeElement.EnumerateArray())
                {
                    string? value = mode.GetString();
                    if (value is not null)
                    {
                        modes.Add(value);
                    }
                }
            }

            result[id] = new BlitzSpellRef(entry.Value.GetProperty("name").GetString() ?? "", modes);
        }

        return result;
    }

    /// <summary>The three stat shard rows.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<int>> ShardRows =
        [[5008, 5005, 5007], [5008, 5010, 5001], [5011, 5013, 5001]];
}
