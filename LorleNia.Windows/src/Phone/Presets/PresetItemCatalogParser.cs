/*
 * Turns a JSON version list and a JSON item file into a checked list of offline catalog cards.
 * LatestPatch reads a JSON array of strings and returns its first entry once the endpoint's patch
 * check accepts it. EligibleItems parses the item file through ReadFile and ReadEntry into Entry
 * records, treating any shape mismatch as a structure error. It then filters entries by map, store
 * and requirement flags and cleans their names, tags and recipe links. Validate re-applies the
 * same cleaners and bounds to the finished list. Errors are raised as PresetItemCatalogException.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>
/// Parses one committed ItemJson snapshot into the app's eligible offline cards.
/// </summary>
public static partial class PresetItemCatalogParser
{
    /// <summary>
    /// Seven decimal digits with no leading zero, the form ItemID accepts, can never exceed this
    /// value.
    /// </summary>
    public const int MaxItemID = 9_999_999;
    public const int MaxNameLength = 60;
    public const int MinEligibleItems = 50;
    public const int MaxEligibleItems = 1000;
    public const int MaxRawEntries = 5000;

    internal const int MaxRawNameBytes = 512;
    internal const int MaxTags = 16;
    internal const int MaxRecipeLinks = 32;
    internal const int MaxGold = 100_000;

    /// <summary>
    /// Nesting deeper than 16 makes Parse throw JsonException, which both entry points turn into a
    /// Malformed error.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 16 };

    /// <summary>
    /// The committed version list is newest-first.
    /// </summary>
    public static string LatestPatch(byte[] versions)
    {
        var decoded = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(versions, DocumentOptions);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                throw new JsonException();
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.String)
                    throw new JsonException();
                decoded.Add(entry.GetString()!);
            }
        }
        catch (JsonException)
        {
            // Invalid JSON, a non-array root and a non-string element all end up as this same
            // error.
            throw new PresetItemCatalogException(PresetItemCatalogError.Malformed("versions list"));
        }
        // Rejects an empty list and any list longer than MaxRawEntries (5000).
        if (decoded.Count == 0 || decoded.Count > MaxRawEntries)
            throw new PresetItemCatalogException(
                PresetItemCatalogError.Malformed(
                    "versions list size " + decoded.Count.ToString(CultureInfo.InvariantCulture)));
        // Only the first entry is passed to the patch check, because the list is read as
        // newest-first.
        if (!PresetItemCatalogEndpoint.IsValidPatch(decoded[0]))
            throw new PresetItemCatalogException(
                new PresetItemCatalogError(PresetItemCatalogErrorKind.InvalidPatch, "", 0));
        return decoded[0];
    }

    public static long? ItemID(string key)
    {
        // Accepts 1 to 7 ASCII digits with no leading zero. For example, "1001" gives 1001, while
        // "0123", "" and "12345678" give null. After this filter the parse with NumberStyles.None
        // cannot fail.
        if (key is null || key.Length is < 1 or > 7 || key[0] == '0' || !key.All(char.IsAsciiDigit))
            return null;
        var value = long.Parse(key, NumberStyles.None, CultureInfo.InvariantCulture);
        return value <= MaxItemID ? value : null;
    }

    public static string? SanitizedName(string? raw)
    {
        // Input over 512 UTF-8 bytes is rejected before any regex or rune work.
        if (raw is null || Encoding.UTF8.GetByteCount(raw) > MaxRawNameBytes) return null;
        // Matched tags become a space so the words on each side stay apart. For example,
        // "Long<br>Sword" becomes "Long Sword".
        var withoutTags = TagPattern().Replace(raw, " ");
        var cleaned = new StringBuilder(withoutTags.Length);
        foreach (var rune in withoutTags.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // This enum range covers line and paragraph separators, control, format, surrogate and
            // private-use characters. These are dropped, together with unassigned code points,
            // unless they count as whitespace, such as a tab or newline, which becomes a space.
            if (category is >= UnicodeCategory.LineSeparator and <= UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
            {
                if (Rune.IsWhiteSpace(rune)) cleaned.Append(' ');
            }
            else if (rune.Value is '<' or '>')
            {
                // Stray angle brackets left after tag removal are dropped.
            }
            else if (Rune.IsWhiteSpace(rune))
            {
                cleaned.Append(' ');
            }
            else
            {
                cleaned.Append(rune.ToString());
            }
        }
        // Splits on spaces and drops empty pieces, which collapses runs and trims the ends. For
        // example, "  a   b " becomes "a b".
        var normalized = string.Join(' ', cleaned.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var info = new StringInfo(normalized);
        // Counting text elements keeps combining sequences whole. A 61-element name keeps 59
        // elements, trims them, then adds the ellipsis, which brings it back to 60.
        if (info.LengthInTextElements > MaxNameLength)
            normalized = info.SubstringByTextElements(0, MaxNameLength - 1).TrimEnd() + "…";
        // A name left empty by cleaning gives null, and EligibleItems then skips that entry.
        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Keeps tags of 1 to 32 ASCII letters or digits. Only the first ordinal occurrence of each
    /// survives, in input order, and at most MaxTags (16) are kept.
    /// </summary>
    internal static List<string> SanitizedTags(IEnumerable<string>? raw)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return (raw ?? [])
            .Where(tag => tag.Length is >= 1 and <= MaxRecipeLinks && tag.All(char.IsAsciiLetterOrDigit) && seen.Add(tag))
            .Take(MaxTags)
            .ToList();
    }

    /// <summary>
    /// Keys that ItemID rejects are dropped silently, and repeats are dropped. The first 32
    /// distinct IDs are kept in input order.
    /// </summary>
    internal static List<long> RecipeIDs(IEnumerable<string>? raw)
    {
        var seen = new HashSet<long>();
        return (raw ?? [])
            .Select(ItemID)
            .OfType<long>()
            .Where(seen.Add)
            .Take(MaxRecipeLinks)
            .ToList();
    }

    public static IReadOnlyList<PresetCatalogItem> EligibleItems(byte[] itemJson, string patch)
    {
        string? dataVersion;
        List<KeyValuePair<string, Entry>> rawEntries;
        try
        {
            using var document = JsonDocument.Parse(itemJson, DocumentOptions);
            (dataVersion, rawEntries) = ReadFile(document.RootElement);
        }
        catch (JsonException)
        {
            throw Structure();
        }
        // A missing version is tolerated, but a present one must equal the patch exactly.
        if (dataVersion is not null && dataVersion != patch)
            throw new PresetItemCatalogException(
                PresetItemCatalogError.Malformed("version " + dataVersion + " does not match " + patch));
        // This bound applies to raw entries, before any filtering.
        if (rawEntries.Count == 0 || rawEntries.Count > MaxRawEntries)
            throw new PresetItemCatalogException(
                PresetItemCatalogError.Malformed(
                    "entry count " + rawEntries.Count.ToString(CultureInfo.InvariantCulture)));

        var items = new List<PresetCatalogItem>();
        foreach (var (key, entry) in rawEntries)
        {
            // A bad key aborts the whole parse, whereas a bad name only skips its entry.
            if (ItemID(key) is not { } itemID)
                throw new PresetItemCatalogException(PresetItemCatalogError.Malformed("item key"));
            // Map "11" and purchasable must both be explicitly true. inStore excludes only when
            // explicitly false, and hideFromAll only when true. Any non-empty champion or ally
            // requirement excludes the entry.
            if (entry.Maps?.GetValueOrDefault("11") != true || entry.Purchasable != true || entry.InStore == false ||
                entry.HideFromAll == true ||
                !string.IsNullOrEmpty(entry.RequiredChampion) || !string.IsNullOrEmpty(entry.RequiredAlly))
                continue;
            if (SanitizedName(entry.Name) is not { } name)
                continue;
            // A depth outside 1–10 or a gold total outside 0–100000 is stored as null rather than
            // rejecting the item.
            items.Add(new PresetCatalogItem(
                itemID,
                name,
                SanitizedTags(entry.Tags),
                RecipeIDs(entry.From),
                RecipeIDs(entry.Into),
                entry.Depth is { } depth and >= 1 and <= 10 ? (int)depth : null,
                entry.GoldTotal is { } total and >= 0 and <= MaxGold ? (int)total : null));
        }
        // The 50–1000 count bound is checked on what survives filtering.
        Validate(items);
        return items;
    }

    internal static void Validate(IReadOnlyList<PresetCatalogItem> items)
    {
        // The count is checked before any item, so a list of the wrong size fails even if its
        // items are valid.
        if (items.Count is < MinEligibleItems or > MaxEligibleItems)
            throw new PresetItemCatalogException(
                new PresetItemCatalogError(
                    PresetItemCatalogErrorKind.EligibleCountOutOfBounds, "", items.Count));
        // The same ID appearing twice fails the whole list.
        var ids = new HashSet<long>();
        foreach (var item in items)
        {
            // A name or tag list that would change if cleaned again is rejected, so the cleaners
            // must give the same result when re-applied. A null Depth or TotalGold matches neither
            // bound pattern and passes.
            if (item.Id is < 1 or > MaxItemID ||
                !ids.Add(item.Id) ||
                SanitizedName(item.Name) != item.Name ||
                !SanitizedTags(item.Tags).SequenceEqual(item.Tags) ||
                item.Components.Count > MaxRecipeLinks ||
                item.BuildsInto.Count > MaxRecipeLinks ||
                !item.Components.Concat(item.BuildsInto).All(id => id is >= 1 and <= MaxItemID) ||
                item.Depth is < 1 or > 10 ||
                item.TotalGold is < 0 or > MaxGold)
            {
                throw new PresetItemCatalogException(
                    PresetItemCatalogError.Malformed("item " + item.Id.ToString(CultureInfo.InvariantCulture)));
            }
        }
    }

    /// <summary>
    /// Builds the single error used for every shape problem in the item file.
    /// </summary>
    private static PresetItemCatalogException Structure() =>
        new(PresetItemCatalogError.Malformed("item.json structure"));

    /// <summary>
    /// A null field means the property was missing or was JSON null.
    /// </summary>
    private sealed record Entry(
        string? Name,
        long? GoldTotal,
        bool? Purchasable,
        List<string>? Tags,
        List<string>? From,
        List<string>? Into,
        long? Depth,
        Dictionary<string, bool>? Maps,
        bool? InStore,
        bool? HideFromAll,
        string? RequiredChampion,
        string? RequiredAlly);

    /// <summary>
    /// The root must be an object whose "data" is an object, and "version" is optional. Entries
    /// keep their document order.
    /// </summary>
    private static (string? DataVersion, List<KeyValuePair<string, Entry>> Entries) ReadFile(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) throw Structure();
        var dataVersion = OptionalString(root, "version");
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            throw Structure();
        var entries = new List<KeyValuePair<string, Entry>>();
        foreach (var property in data.EnumerateObject())
            entries.Add(new KeyValuePair<string, Entry>(property.Name, ReadEntry(property.Value)));
        return (dataVersion, entries);
    }

    private static Entry ReadEntry(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Structure();
        long? total = null;
        bool? purchasable = null;
        // The gold block is optional, but when present it must be an object.
        if (Optional(element, "gold") is { } gold)
        {
            if (gold.ValueKind != JsonValueKind.Object) throw Structure();
            total = OptionalInteger(gold, "total");
            purchasable = OptionalBool(gold, "purchasable");
        }
        Dictionary<string, bool>? maps = null;
        if (Optional(element, "maps") is { } mapElement)
        {
            if (mapElement.ValueKind != JsonValueKind.Object) throw Structure();
            maps = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var property in mapElement.EnumerateObject())
            {
                // Every map value must be a JSON boolean. If a map name repeats, the later value
                // overwrites the earlier one.
                maps[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => throw Structure()
                };
            }
        }
        return new Entry(
            OptionalString(element, "name"), total, purchasable,
            OptionalStrings(element, "tags"), OptionalStrings(element, "from"), OptionalStrings(element, "into"),
            OptionalInteger(element, "depth"), maps,
            OptionalBool(element, "inStore"), OptionalBool(element, "hideFromAll"),
            OptionalString(element, "requiredChampion"), OptionalString(element, "requiredAlly"));
    }

    /// <summary>
    /// A JSON null is treated the same as an absent property.
    /// </summary>
    private static JsonElement? Optional(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;

    private static string? OptionalString(JsonElement parent, string name) =>
        Optional(parent, name) is { } value
            ? value.ValueKind == JsonValueKind.String ? value.GetString()! : throw Structure()
            : null;

    private static bool? OptionalBool(JsonElement parent, string name) =>
        Optional(parent, name) is { } value
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw Structure()
            }
            : null;

    /// <summary>
    /// Numbers must fit in Int64, so a value like 3.5 fails TryGetInt64 and is a structure error.
    /// </summary>
    private static long? OptionalInteger(JsonElement parent, string name) =>
        Optional(parent, name) is { } value
            ? value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
                ? number
                : throw Structure()
            : null;

    private static List<string>? OptionalStrings(JsonElement parent, string name)
    {
        if (Optional(parent, name) is not { } value) return null;
        // Every element must be a string, and a single number or null inside the array fails the
        // whole file.
        if (value.ValueKind != JsonValueKind.Array) throw Structure();
        var items = new List<string>();
        foreach (var element in value.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String) throw Structure();
            items.Add(element.GetString()!);
        }
        return items;
    }

    /// <summary>
    /// Matches 0 to 64 non-bracket characters between brackets, so "&lt;&gt;" also matches. Nested
    /// brackets never match here, which leaves stray '&lt;' and '&gt;' to be dropped one by one.
    /// </summary>
    [GeneratedRegex("<[^<>]{0,64}>", RegexOptions.CultureInvariant)]
    private static partial Regex TagPattern();
}
