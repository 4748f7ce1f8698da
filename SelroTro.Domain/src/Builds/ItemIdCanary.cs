/*
 * Checks that every item id referenced by the counter rules exists in a loaded catalog, and
 * renders the outcome as log lines. Run skips the check when the catalog has no cost entries.
 * Otherwise it collects the missing ids, each paired with a name looked up from rules.Items.
 * FormatLogLines then emits either one summary line or one line per stale id.
 */
namespace SelroTro.Domain.Builds;

public static class ItemIdCanary
{
    public static Result Run(ItemCatalog catalog, CounterRules rules)
    {
        if (catalog.TotalCostById.Count == 0)
            return new Result(Skipped: true, 0, Array.Empty<StaleItem>());

        var all = rules.AllItemIDs;
        var missingIds = catalog.UnknownItemIDs(all);
        if (missingIds.Count == 0)
            return new Result(Skipped: false, all.Count, Array.Empty<StaleItem>());

        // TryAdd keeps the first name when rules.Items repeats an id; a missing id with no
        // matching item is labelled "?".
        var nameById = new Dictionary<int, string>();
        foreach (var item in rules.Items)
            nameById.TryAdd(item.Id, item.Name);

        var stale = missingIds
            .Select(id => new StaleItem(id, nameById.TryGetValue(id, out var n) ? n : "?"))
            .ToList();
        return new Result(Skipped: false, all.Count, stale);
    }

    public static IReadOnlyList<string> FormatLogLines(Result result)
    {
        if (result.Skipped)
            return new[] { "item-id canary: DDragon catalog empty (load failed or warm-up) — curated-id validation skipped" };
        if (result.Stale.Count == 0)
            return new[] { $"item-id canary: all {result.TotalChecked} curated counter-rule ids present in DDragon" };
        return result.Stale
            .Select(s => $"item-id ROT: curated id {s.Id} ('{s.Name}') absent from DDragon — icon falls back to name; update counter-rules.json")
            .ToList();
    }

    public readonly record struct Result(bool Skipped, int TotalChecked, IReadOnlyList<StaleItem> Stale)
    {
        /// <summary>
        /// A skipped run reports false here even though its Stale list is empty.
        /// </summary>
        public bool AllPresent => !Skipped && Stale.Count == 0;
    }

    public readonly record struct StaleItem(int Id, string Name);
}
