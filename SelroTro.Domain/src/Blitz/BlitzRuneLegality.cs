/*
 * Checks a rune page against the reference's tree and row attribution and returns a message for
 * every rule it breaks, so an empty list means the page is legal. Construct reports only the first
 * message.
 */
namespace SelroTro.Domain.Blitz;

/// <summary>
/// Rune-page legality over real attribution: domain derivations and
/// picked recommendations must pass it.
/// </summary>
public static class BlitzRuneLegality
{
    public static IReadOnlyList<string> Violations(
        BlitzRuneIds page, BlitzReference reference)
    {
        List<string> v = [];
        // An unknown primary tree ends the check at once, because the keystone and primary-row
        // checks all need that tree's rows.
        if (!reference.Trees.TryGetValue(page.PrimaryTree, out BlitzRuneTree? tree))
        {
            v.Add($"primary tree {page.PrimaryTree} unknown");
            return v;
        }
        if (!tree.Rows[0].Contains(page.Keystone))
            v.Add($"keystone {page.Keystone} not in {tree.Name} row 0");
        if (page.Primary.Count != 3)
            v.Add($"{page.Primary.Count} primary minors, expected 3");
        // The i < 3 bound limits the check to rows 1-3 even when Primary has extra entries, which
        // were already reported above.
        for (int i = 0; i < page.Primary.Count && i < 3; i++)
            if (!tree.Rows[i + 1].Contains(page.Primary[i]))
                v.Add($"primary rune {page.Primary[i]} not in {tree.Name} row {i + 1}");
        // When the secondary tree is unknown, sTree stays null. Tree membership is then skipped at
        // 195, but the row checks still run.
        if (!reference.Trees.TryGetValue(page.SecondaryTree, out BlitzRuneTree? sTree))
            v.Add($"secondary tree {page.SecondaryTree} unknown");
        else if (page.SecondaryTree == page.PrimaryTree)
            v.Add("secondary tree equals primary tree");
        if (page.Secondary.Count != 2)
            v.Add($"{page.Secondary.Count} secondary runes, expected 2");
        if (page.Secondary.Distinct().Count() != page.Secondary.Count)
            v.Add("duplicate secondary rune");
        List<int?> rows = [];
        foreach (int id in page.Secondary)
        {
            if (sTree != null && reference.TreeOf(id) != sTree.Id)
                v.Add($"secondary rune {id} not in secondary tree");
            int? row = reference.RowOf(id);
            if (row is not (>= 1 and <= 3))
                v.Add($"secondary rune {id} is a keystone or unknown");
            rows.Add(row);
        }
        // Two runes with unknown rows also count as sharing a row, since null equals null here.
        if (rows.Count == 2 && rows[0] == rows[1])
            v.Add("secondary runes share a row");
        if (page.Shards.Count != 3)
            v.Add($"{page.Shards.Count} shards, expected 3");
        // Slots are positional: index 0, 1 and 2 match the offense, flex and defense order that
        // Derive builds.
        for (int i = 0; i < page.Shards.Count && i < 3; i++)
            if (!BlitzReference.ShardRows[i].Contains(page.Shards[i]))
                v.Add($"shard {page.Shards[i]} not allowed in slot {i}");
        return v;
    }
}
