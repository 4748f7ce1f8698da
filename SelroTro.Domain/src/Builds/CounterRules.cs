using System.Text.Json.Serialization;

namespace SelroTro.Domain.Builds;

/// <summary>
/// The external per-patch counter dataset. Per-champ overrides
/// we are <i>confident of only</i> — most champions resolve through the Data
/// Dragon class tag; the iceberg starts at the top. The engine's own defensive
/// facts stand in as the fallback.
/// </summary>
public sealed class CounterRules
{
    public string TargetPatch { get; }

    /// <summary>championId → explicit profile, wins over Data Dragon tags.</summary>
    public IReadOnlyDictionary<string, ChampOverride> ChampOverrides { get; }

    public IReadOnlyList<ItemRule> Items { get; }

    /// <summary>
    /// System.Text.Json binds the JSON properties to these parameters by name, so renaming a
    /// parameter breaks loading of existing data files.
    /// </summary>
    [JsonConstructor]
    public CounterRules(string targetPatch, IReadOnlyDictionary<string, ChampOverride> champOverrides, IReadOnlyList<ItemRule> items)
    {
        TargetPatch = targetPatch;
        ChampOverrides = champOverrides;
        Items = items;
    }

    /// <summary>
    /// Fallback with no patch, overrides or items; it is a single shared instance, so its
    /// collections must not be modified.
    /// </summary>
    public static readonly CounterRules Empty = new(
        string.Empty,
        new Dictionary<string, ChampOverride>(),
        new List<ItemRule>());

    /// <summary>`Cc` is an integer count.</summary>
    public sealed record ChampOverride(
        DamageType? DamageType,
        int? Cc);

    /// <summary>
    /// Priority is stored as given; Group is null unless set.
    /// </summary>
    public sealed record ItemRule(
        int Id,
        string Name,
        IReadOnlyList<string> Counters,
        IReadOnlyList<string> ClassFit,
        int Priority,
        bool Generic,
        string? Group = null);

    /// <summary>
    /// Builds a new list on every read, in the same order as Items; duplicate ids are kept.
    /// </summary>
    public IReadOnlyList<int> AllItemIDs => Items.Select(i => i.Id).ToList();
}
