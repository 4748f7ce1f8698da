namespace SelroTro.Domain.Builds;

/// <summary>
/// Per-item id → total gold cost, plus recipe components, the non-standard recipe link and
/// the display name. <see cref="Empty"/> (no costs) is the fallback when no catalog is available.
/// </summary>
public sealed class ItemCatalog
{
    public static readonly ItemCatalog Empty =
        new(new Dictionary<int, int>(), null, null, null, null);

    public string Name(int id) => NameById.TryGetValue(id, out var name) ? name : null;

    public IReadOnlyDictionary<int, int> TotalCostById { get; }
    public IReadOnlyDictionary<int, IReadOnlyList<int>> ComponentsById { get; }
    public IReadOnlyDictionary<int, int> SpecialRecipeById { get; }
    public IReadOnlyDictionary<int, string> NameById { get; }

    public string Patch { get; }

    public ItemCatalog(
        IReadOnlyDictionary<int, int> totalCostById,
        IReadOnlyDictionary<int, IReadOnlyList<int>> componentsById = null,
        IReadOnlyDictionary<int, int> specialRecipeById = null,
        IReadOnlyDictionary<int, string> nameById = null,
        string patch = null)
    {
        // Blank patch text is kept as null so callers have one value for "unknown".
        Patch = string.IsNullOrWhiteSpace(patch) ? null : patch;
        TotalCostById = totalCostById;
        // Absent maps become empty, so lookups never have to test for null.
        ComponentsById = componentsById ?? new Dictionary<int, IReadOnlyList<int>>();
        SpecialRecipeById = specialRecipeById ?? new Dictionary<int, int>();
        NameById = nameById ?? new Dictionary<int, string>();
    }

    /// <summary>Total cost, or null when the id isn't in the catalog or has no positive cost.</summary>
    public int? GoldCost(int id) =>
        TotalCostById.TryGetValue(id, out var cost) && cost > 0 ? cost : null;

    /// <summary>Direct components (empty when the item has no recipe in the catalog).</summary>
    public IReadOnlyList<int> Components(int id) =>
        ComponentsById.TryGetValue(id, out var components) ? components : Array.Empty<int>();

    /// <summary>
    /// The item's direct components, most expensive first.
    /// </summary>
    public IReadOnlyList<int> BuildPath(int id) =>
        Components(id).OrderByDescending(c => TotalCostById.TryGetValue(c, out var cost) ? cost : 0).ToList();

    /// <summary>
    /// True when the item's recipe tree (components or non-standard recipe links) contains
    /// the base boots (1001).
    /// </summary>
    public bool IsBootsLine(int id) => RecipeTreeContains(id, 1001, 0);

    /// <summary>
    /// Gold still to spend on an item given what's already owned: owned parts of the recipe
    /// tree are not paid for again. <c>null</c> when the item has no known cost.
    /// </summary>
    public int? RemainingCost(int id, IReadOnlySet<int> owned)
    {
        var total = GoldCost(id);
        if (total is null) { return null; }

        return Remaining(id, total.Value, owned, 0);
    }

    /// <summary>An owned item costs nothing; otherwise the item's own combine cost (total minus
    /// its components' costs, never below zero) plus what remains for each component.</summary>
    private int Remaining(int id, int total, IReadOnlySet<int> owned, int depth)
    {
        if (owned.Contains(id)) { return 0; }
        var directComponents = Components(id);
        // At the depth limit the full price of the subtree is charged, as if nothing below it were
        // owned.
        if (directComponents.Count == 0 || depth >= MaxRecipeDepth) { return total; }

        // Components missing from the cost table count as 0 gold.
        var componentsCost = directComponents.Sum(c => TotalCostById.TryGetValue(c, out var cost) ? cost : 0);
        // Example: a 3000 item from 1300 and 1100 parts, with the 1300 part owned, costs 600 to
        // combine, 0 for the owned part and 1100 for the other, 1700 in all.
        return Math.Max(0, total - componentsCost)
            + directComponents.Sum(c => Remaining(c, TotalCostById.TryGetValue(c, out var cost) ? cost : 0, owned, depth + 1));
    }

    /// <summary>True when the item is owned, when an item along its chain of non-standard recipe
    /// links is owned, or when an owned item's recipe tree contains it.</summary>
    public bool IsAcquired(int id, IReadOnlySet<int> owned)
    {
        if (owned.Contains(id)) { return true; }

        // The non-standard link is followed hop by hop; MaxRecipeDepth caps the chain so a link
        // cycle still ends.
        int? current = SpecialRecipeById.TryGetValue(id, out var special) ? special : null;
        var hops = 0;
        while (current is not null && hops < MaxRecipeDepth)
        {
            if (owned.Contains(current.Value)) { return true; }

            current = SpecialRecipeById.TryGetValue(current.Value, out var next) ? next : null;
            hops++;
        }

        // An item counts as acquired when an owned item was built from it, e.g. owned boots
        // upgrades cover base boots.
        return owned.Any(o => RecipeTreeContains(o, id, 0));
    }

    /// <summary>True when <paramref name="target"/> appears at any depth under <c>id</c>'s
    /// components or its non-standard recipe link.</summary>
    private bool RecipeTreeContains(int id, int target, int depth)
    {
        // Past the depth limit the target is reported as not found, so very deep trees can give
        // false negatives.
        if (depth >= MaxRecipeDepth) { return false; }
        foreach (var child in Components(id))
        {
            if (child == target || RecipeTreeContains(child, target, depth + 1)) { return true; }
        }

        return SpecialRecipeById.TryGetValue(id, out var special)
               && (special == target || RecipeTreeContains(special, target, depth + 1));
    }

    /// <summary>
    /// Ids the catalog has no cost for. An empty catalog yields nothing.
    /// </summary>
    public IReadOnlyList<int> UnknownItemIDs(IEnumerable<int> ids) =>
        TotalCostById.Count == 0 ? Array.Empty<int>() : ids.Where(i => !TotalCostById.ContainsKey(i)).ToList();

    // Bounds recipe-tree walks, so a self-referential or cyclic catalog entry
    // cannot recurse forever.
    private const int MaxRecipeDepth = 8;
}
