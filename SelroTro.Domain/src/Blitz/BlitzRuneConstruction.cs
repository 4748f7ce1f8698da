namespace SelroTro.Domain.Blitz;

/// <summary>
/// DP.GG's rune-selection rule:
/// keystone = most games (tie: lowest id); primary runes = most-games pick per
/// row 1-3; secondary tree = most games across runes NOT in the primary tree;
/// secondary runes = most-games pick per distinct row of that tree, min 2
/// distinct rows, order by ascending tree row. Shards = most games per slot.
/// Every legality failure is a NO-COVERAGE outcome, never an error.
/// </summary>
public static class BlitzRuneConstruction
{
    public static BlitzOutcome<SelroTro.Domain.Builds.MetaRunePage> Construct(
        BlitzRow row, BlitzReference reference)
    {
        BlitzRuneIds? derived = Derive(row, reference, out string why);
        if (derived == null)
            return BlitzOutcome.NoCoverage<SelroTro.Domain.Builds.MetaRunePage>("runes: " + why);
        // Derive already enforces most of these rules; the legality check still runs so any page
        // reaching the result has passed the same rules as other recommendations.
        IReadOnlyList<string> violations = BlitzRuneLegality.Violations(derived, reference);
        if (violations.Count > 0)
            return BlitzOutcome.NoCoverage<SelroTro.Domain.Builds.MetaRunePage>(
                "runes illegal: " + violations[0]);
        // An unnamed rune id becomes an empty name rather than failing construction.
        string Name(int id) => reference.RuneName(id) ?? "";
        // The primary list sent out puts the keystone first, followed by the three row picks.
        List<int> primary = [derived.Keystone, .. derived.Primary];
        return BlitzOutcome.Ok(new SelroTro.Domain.Builds.MetaRunePage(
            reference.Trees[derived.PrimaryTree].Name,
            primary,
            primary.Select(Name).ToList(),
            reference.Trees[derived.SecondaryTree].Name,
            derived.Secondary,
            derived.Secondary.Select(Name).ToList(),
            derived.Shards,
            null,
            null,
            true));
    }

    public static BlitzRuneIds? Derive(
        BlitzRow row, BlitzReference reference, out string why)
    {
        why = "";
        // Anomalies are checked before any selection, so one contradictory entry anywhere in the
        // row rejects the whole row even if the winning picks are consistent.
        string? anomaly = PayloadAnomaly(row, reference);
        if (anomaly != null)
        {
            why = anomaly;
            return null;
        }
        // A payload entry in the wrong tree is indistinguishable, after
        // DDragon attribution, from a rune absent at the top level: the
        // per-row queries are the ground truth (dp.gg renders exactly
        // these), validated against the payload's tree rows so a
        // contradictory payload is the row-less case here.
        bool KeystoneValid(BlitzKeystoneEntry k) =>
            k.TreeId != 0
            && reference.TreeOf(k.KeystoneId) is { } t && t == k.TreeId
            && reference.RowOf(k.KeystoneId) == 0;
        bool RuneValid(BlitzRuneEntry r) =>
            r.TreeId != 0
            && reference.TreeOf(r.RuneId) is { } t && t == r.TreeId;
        // Highest games wins; ties go to the lowest keystone id so the result is deterministic.
        BlitzKeystoneEntry? keystone = row.Keystones.Where(KeystoneValid)
            .OrderByDescending(k => k.Games).ThenBy(k => k.KeystoneId).FirstOrDefault();
        if (keystone == null)
        {
            why = "no valid keystone";
            return null;
        }
        int tree = keystone.TreeId;
        List<BlitzRuneEntry> runes = row.Runes.Where(RuneValid).ToList();
        List<int> primary = [];
        for (int idx = 0; idx < 3; idx++)
        {
            int want = idx + 1;
            // A primary pick must sit at the matching index, in the keystone's tree, and in the
            // row that index names.
            BlitzRuneEntry? pick = runes.Where(
                    r => r.Index == idx && r.TreeId == tree
                         && reference.RowOf(r.RuneId) == want)
                .OrderByDescending(r => r.Games).ThenBy(r => r.RuneId).FirstOrDefault();
            if (pick == null)
            {
                why = $"no row-{idx + 1} rune in the keystone tree";
                return null;
            }
            primary.Add(pick.RuneId);
        }
        // The secondary tree is chosen by summing games over index-3 entries only, per tree; sums
        // use long so many large counts cannot overflow int.
        int? sTree = runes.Where(r => r.Index == 3 && r.TreeId != tree)
            .GroupBy(r => r.TreeId).Select(g => (Tree: g.Key, Games: g.Sum(r => (long)r.Games)))
            .OrderByDescending(t => t.Games).ThenBy(t => t.Tree)
            .Select(t => (int?)t.Tree).FirstOrDefault();
        if (sTree == null) { why = "no secondary tree"; return null; }
        // Minors pool index 3 and 4 entries of the chosen tree and sum games per rune id, so a
        // rune seen at both indices counts once with combined games.
        List<int> minors = runes.Where(
                r => r.Index is 3 or 4 && r.TreeId == sTree
                     && reference.RowOf(r.RuneId) is >= 1 and <= 3)
            .GroupBy(r => r.RuneId).Select(g => (Id: g.Key, Games: g.Sum(r => (long)r.Games)))
            .OrderByDescending(t => t.Games).ThenBy(t => t.Id)
            .Select(t => t.Id).ToList();
        if (minors.Count == 0) { why = "no secondary runes"; return null; }
        int first = minors[0];
        // The second pick is the next most-played minor whose row differs from the first; picking
        // the top two outright could put both in one row, which legality rejects.
        int? second = minors.Skip(1).Where(id => reference.RowOf(id) != reference.RowOf(first))
            .Select(id => (int?)id).FirstOrDefault();
        if (second == null) { why = "no second secondary rune in a distinct row"; return null; }
        List<int> secondary = [first, second.Value];
        // Page order follows ascending tree row, not popularity: a row-3 top pick with a row-1
        // runner-up yields [row-1 id, row-3 id].
        secondary = secondary.OrderBy(id => reference.RowOf(id)).ToList();
        List<int> shards = [];
        // Slot order offense, flex, defense matches the slot indices Violations checks against
        // ShardRows.
        foreach (IReadOnlyList<BlitzShardEntry> slot
                 in new IReadOnlyList<BlitzShardEntry>[]
                 {
                     row.Shards.Offense, row.Shards.Flex, row.Shards.Defense
                 })
        {
            BlitzShardEntry? pick = slot.OrderByDescending(s => s.Games)
                .ThenBy(s => s.ShardId).FirstOrDefault();
            // An empty shard slot yields no coverage rather than a partial page.
            if (pick == null) { why = "missing shard slot"; return null; }
            shards.Add(pick.ShardId);
        }
        why = "";
        return new BlitzRuneIds(tree, keystone.KeystoneId, primary, sTree.Value, secondary, shards);
    }

    /// <summary>
    /// Payload entries must agree with DDragon attribution: a tree
    /// contradiction, rune indices outside 0-4, a keystone that is not in
    /// its rune row 0, or an index that disagrees with its rune row is a
    /// PAYLOAD ANOMALY — an evidence gap the fail-closed wire must record,
    /// never silently accepted into a maximized selection (for
    /// example, a Thunderlord wire carried a keystone's own tree for a
    /// runeId that is actually a Domination secondary rune).
    /// </summary>
    public static string? PayloadAnomaly(BlitzRow row, BlitzReference reference)
    {
        foreach (BlitzKeystoneEntry k in row.Keystones)
        {
            // Entries with tree id 0 are skipped here and also filtered out by KeystoneValid and
            // RuneValid, so they never affect selection.
            if (k.TreeId == 0) continue;
            if (reference.TreeOf(k.KeystoneId) is not { } actual)
                return $"unknown keystone {k.KeystoneId}";
            if (actual != k.TreeId)
                return $"keystone {k.KeystoneId} payload tree {k.TreeId} contradicts DDragon {actual}";
            if (reference.RowOf(k.KeystoneId) != 0)
                return $"keystone {k.KeystoneId} is not in a keystone row";
        }
        foreach (BlitzRuneEntry r in row.Runes)
        {
            if (r.TreeId == 0) continue;
            if (r.Index is < 0 or > 4) return $"rune index {r.Index} outside 0..4";
            if (reference.TreeOf(r.RuneId) is not { } actual)
                return $"unknown rune {r.RuneId}";
            if (actual != r.TreeId)
                return $"rune {r.RuneId} payload tree {r.TreeId} contradicts DDragon {actual}";
            int? rowPos = reference.RowOf(r.RuneId);
            // Indices 0-2 are the keystone tree's rows 1-3 layout; 3 and 4
            // are secondary-tree minors, whose tree varies.
            if (r.Index <= 2 && rowPos != r.Index + 1)
                return $"rune {r.RuneId} at index {r.Index} is not in row {r.Index + 1}";
            if (r.Index >= 3 && rowPos is not (>= 1 and <= 3))
                return $"rune {r.RuneId} at index {r.Index} is not a minor rune";
        }
        return null;
    }
}
