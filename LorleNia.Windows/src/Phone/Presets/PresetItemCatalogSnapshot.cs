/*
 * Classifies shop items as starter, boots or legendary from their tags, recipe links and gold
 * cost, and holds them in a snapshot sorted by name with lookup by id. The snapshot filters by
 * group and by search text that matches either an exact id or part of a name. Equality compares
 * list contents, so two snapshots built from equal items compare equal.
 */
using System.Globalization;

namespace LorleNia.Windows.Phone.Presets;

/// <summary>Shop item with tags, recipe links and cost, classified for the preset item filters.</summary>
public sealed record PresetCatalogItem(long Id, string Name, IReadOnlyList<string> Tags, IReadOnlyList<long> Components,
    IReadOnlyList<long> BuildsInto, int? Depth = null, int? TotalGold = null)
{
    public bool IsBoots => Tags.Contains("Boots");
    /// <summary>
    /// Missing gold counts as 0. For example, no components, TotalGold 450 and tag "Lane" make a
    /// starter, while TotalGold 501 does not.
    /// </summary>
    public bool IsStarter => !IsBoots && Components.Count == 0 && (TotalGold ?? 0) <= 500 && Tags.Any(t => t is "Lane" or "Jungle" or "Consumable" or "GoldPer");
    /// <summary>
    /// A finished item must have components and build into nothing; missing depth counts as 1, so
    /// for example depth null with TotalGold 2600 qualifies, but TotalGold 1900 with no depth does
    /// not.
    /// </summary>
    public bool IsLegendary => !IsBoots && BuildsInto.Count == 0 && Components.Count > 0 && ((Depth ?? 1) >= 3 || (TotalGold ?? 0) >= 2_000);
    public bool Matches(PresetItemFilter filter) => filter switch {
        PresetItemFilter.Starter => IsStarter,
        PresetItemFilter.Boots => IsBoots,
        PresetItemFilter.Legendary => IsLegendary,
        _ => true
    };
    /// <summary>
    /// The lists are compared element by element, since the record's default equality would compare
    /// list references.
    /// </summary>
    public bool Equals(PresetCatalogItem? other) => other is not null && Id == other.Id && Name == other.Name && Depth == other.Depth
        && TotalGold == other.TotalGold && Tags.SequenceEqual(other.Tags) && Components.SequenceEqual(other.Components) && BuildsInto.SequenceEqual(other.BuildsInto);
    /// <summary>
    /// Only list counts enter the hash, which stays consistent with the element-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name, Depth, TotalGold, Tags.Count, Components.Count, BuildsInto.Count);
}

public sealed class PresetItemCatalogSnapshot : IEquatable<PresetItemCatalogSnapshot>
{
    public IReadOnlyList<PresetItemFilter> SupportedFilters { get; } = [PresetItemFilter.All, PresetItemFilter.Starter, PresetItemFilter.Boots, PresetItemFilter.Legendary];
    private readonly Dictionary<long, PresetCatalogItem> byID;
    internal PresetItemCatalogSnapshot(string patch, DateTimeOffset fetchDate, PresetCatalogOrigin origin, IEnumerable<PresetCatalogItem> items)
    {
        Patch = patch; FetchDate = fetchDate; Origin = origin;
        // Sorting by ordinal name, then id, gives a fixed order independent of culture.
        Items = items.OrderBy(i => i.Name, StringComparer.Ordinal).ThenBy(i => i.Id).ToArray();
        byID = new Dictionary<long, PresetCatalogItem>();
        // TryAdd keeps the first item in sorted order when ids repeat.
        foreach (var item in Items) byID.TryAdd(item.Id, item);
    }
    public string Patch { get; }
    public DateTimeOffset FetchDate { get; }
    public PresetCatalogOrigin Origin { get; }
    public IReadOnlyList<PresetCatalogItem> Items { get; }
    public bool IsShopFiltered => true;
    public string PatchLabel => $"Data Dragon {Patch} snapshot";
    public PresetCatalogItem? Item(long id) => byID.GetValueOrDefault(id);
    public bool Contains(long id) => byID.ContainsKey(id);
    public IReadOnlyList<long> UnknownIDs(IEnumerable<long> ids) => ids.Where(id => !byID.ContainsKey(id)).ToArray();
    public IReadOnlyList<PresetCatalogItem> Filtered(PresetItemFilter filter = PresetItemFilter.All, string search = "")
    {
        string query = (search ?? "").Trim();
        // A numeric query such as "1055" matches item id 1055 exactly and also any name containing
        // "1055".
        long? queryID = long.TryParse(query, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long id) ? id : null;
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        return Items.Where(item => item.Matches(filter)).Where(item => query.Length == 0 || item.Id == queryID
            || compare.IndexOf(item.Name, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToArray();
    }
    public bool Equals(PresetItemCatalogSnapshot? other) => other is not null && Patch == other.Patch && FetchDate == other.FetchDate
        && Origin == other.Origin && Items.SequenceEqual(other.Items);
    public override bool Equals(object? obj) => Equals(obj as PresetItemCatalogSnapshot);
    public override int GetHashCode() => HashCode.Combine(Patch, FetchDate, Origin, Items.Count);
}
