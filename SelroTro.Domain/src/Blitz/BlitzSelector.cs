/*
 * Picks one aggregated Blitz row for the reference patch and turns its most-played item, rune,
 * spell and skill entries into recommendation sections, each checked against reference data.
 * Select filters rows by patch and picks the row with the most games among those meeting the
 * policy minimum. It then builds each section through Items, BlitzRuneConstruction.Construct,
 * Spells and Skills, and each section carries its own outcome. When games tie, the earlier list
 * position wins. Problems are returned as NoCoverage with a reason string instead of being thrown.
 */
using System.Globalization;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Blitz;

public static class BlitzSelector
{
    public static BlitzOutcome<BlitzSections> Select(
        IReadOnlyList<BlitzRow> rows,
        BlitzBuildRequest request,
        BlitzReference reference,
        BlitzSelectionPolicy policy,
        string championDisplayName)
    {
        // Only rows whose patch exactly equals the reference patch count; the failure message
        // lists the distinct patches that did arrive, which makes a mismatch visible.
        var forPatch = rows.Where(r => r.Patch == reference.Patch).ToList();
        if (forPatch.Count == 0)
        {
            return BlitzOutcome.NoCoverage<BlitzSections>(
                $"no Blitz rows for patch {reference.Patch} (got {string.Join(", ", rows.Select(r => r.Patch).Distinct())})");
        }

        // The index is taken after the MinGames filter, and OrderByDescending is a stable sort, so
        // ThenBy on the index keeps the earlier row on a tie. Example: games 500, 800, 800 with a
        // minimum of 100 picks the first 800 row.
        var row = forPatch
            .Where(r => r.Games >= policy.MinGames)
            .Select((r, i) => (Row: r, Index: i))
            .OrderByDescending(t => t.Row.Games)
            .ThenBy(t => t.Index)
            .Select(t => t.Row)
            .FirstOrDefault();
        if (row is null)
        {
            // forPatch is non-empty on this path, so Max has values to read.
            return BlitzOutcome.NoCoverage<BlitzSections>(
                $"Blitz sample below {policy.MinGames} games (max {forPatch.Max(r => r.Games)})");
        }

        // Only the ARAM queue maps to map 12 and mode "ARAM"; every other queue maps to 11 and
        // "CLASSIC". These values drive the item and spell legality checks.
        var mapId = request.Queue == BlitzQueue.Aram ? 12 : 11;
        var mode = request.Queue == BlitzQueue.Aram ? "ARAM" : "CLASSIC";
        var scope = new BlitzScope(request.Queue, row.Patch, row.RankPlus, row.Games, request.MatchupChampionId);

        return BlitzOutcome.Ok(new BlitzSections(
            scope,
            Items(row, reference, mapId),
            BlitzRuneConstruction.Construct(row, reference),
            Spells(row, reference, mode),
            Skills(row, championDisplayName)));
    }

    /// <summary>
    /// Builds the items section from the merged set with the most games. The set must have no
    /// duplicate ids, only items legal on mapId, at most one boots item and at least one non-boots
    /// item. Example: sets [3,1] with 40 games and [1,3] with 30 games share the key "1,3" and
    /// merge to 70 games.
    /// </summary>
    public static BlitzOutcome<BlitzItems> Items(BlitzRow row, BlitzReference reference, int mapId)
    {
        // Merge exactly-equal sets: summed games, the most-played entry represents the set, earliest slot breaks ties.
        var merged = row.CoreItems
            .Where(c => c.ItemIds.Count > 0)
            .Select((c, i) => new { Entry = c, Slot = i, Key = string.Join(",", c.ItemIds.OrderBy(x => x)) })
            .GroupBy(x => x.Key)
            .Select(g => (
                Key: g.Key,
                Games: g.Sum(x => (long)x.Entry.Games),
                Representative: g.OrderByDescending(x => x.Entry.Games).ThenBy(x => x.Slot).First().Entry,
                MinSlot: g.Min(x => x.Slot)))
            .OrderByDescending(x => x.Games)
            .ThenBy(x => x.MinSlot)
            .ToList();
        if (merged.Count == 0)
        {
            return BlitzOutcome.NoCoverage<BlitzItems>("items: no core sets");
        }

        var core = merged[0];
        // Games are summed as long so that adding many entries cannot wrap; the total must fit in
        // an int because the result casts it.
        if (core.Games > int.MaxValue)
        {
            return BlitzOutcome.NoCoverage<BlitzItems>("items: merged games overflow");
        }

        // Boots and core items keep the representative entry's own order; only the id list in the
        // result uses the sorted key.
        var ids = core.Representative.ItemIds;
        if (ids.Distinct().Count() != ids.Count)
        {
            return BlitzOutcome.NoCoverage<BlitzItems>("items: duplicate core id");
        }

        foreach (var id in ids)
        {
            if (!reference.IsItemLegal(id, mapId))
            {
                return BlitzOutcome.NoCoverage<BlitzItems>(
                    $"items: {id} is unknown, unpurchasable or off map {mapId}");
            }
        }
        var boots = ids.Where(reference.IsBoots).ToList();
        if (boots.Count > 1)
        {
            return BlitzOutcome.NoCoverage<BlitzItems>("items: two boots in one core");
        }

        var nonBootsCore = ids.Where(id => !reference.IsBoots(id)).ToList();
        if (nonBootsCore.Count == 0)
        {
            return BlitzOutcome.NoCoverage<BlitzItems>("items: core has no non-boots item");
        }

        // A starter set containing any illegal item is skipped instead of failing the section; if
        // no set qualifies, the starter list is empty.
        var starter = row.StartingItems
            .Select((s, i) => (S: s, Slot: i))
            .Where(t => t.S.ItemIds.Count > 0 && t.S.ItemIds.All(id => reference.IsItemLegal(id, mapId)))
            .OrderByDescending(t => t.S.Games)
            .ThenBy(t => t.Slot)
            .Select(t => t.S.ItemIds)
            .FirstOrDefault() ?? [];
        var starterItems = starter.Select(Item).ToList();

        // Names are read through the indexer, and every id passed here has already passed
        // IsItemLegal.
        MetaItem Item(int id) => new(id, reference.Items[id].Name);

        // The id list is rebuilt from the sorted key, so it is in ascending order; the games value
        // is the merged total.
        return BlitzOutcome.Ok(new BlitzItems(
            starterItems,
            boots.Count == 1 ? Item(boots[0]) : null,
            nonBootsCore.Select(Item).ToList(),
            core.Key.Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList(),
            (int)core.Games));
    }

    /// <summary>
    /// Takes the most-played pair and requires exactly two different ids, each found in
    /// reference.Spells and allowed in mode.
    /// </summary>
    public static BlitzOutcome<IReadOnlyList<SpellRec>> Spells(BlitzRow row, BlitzReference reference, string mode)
    {
        var spell = row.SummonerSpells
            .Select((s, i) => (S: s, Slot: i))
            .OrderByDescending(t => t.S.Games)
            .ThenBy(t => t.Slot)
            .Select(t => t.S)
            .FirstOrDefault();
        if (spell is null)
        {
            return BlitzOutcome.NoCoverage<IReadOnlyList<SpellRec>>("spells: none");
        }
        if (spell.SpellIds.Count != 2 || spell.SpellIds[0] == spell.SpellIds[1])
        {
            return BlitzOutcome.NoCoverage<IReadOnlyList<SpellRec>>("spells: not two distinct ids");
        }
        foreach (var id in spell.SpellIds)
        {
            if (!reference.Spells.TryGetValue(id, out var s) || !s.Modes.Contains(mode))
            {
                return BlitzOutcome.NoCoverage<IReadOnlyList<SpellRec>>($"spells: {id} unknown or not legal in {mode}");
            }
        }
        return BlitzOutcome.Ok<IReadOnlyList<SpellRec>>(
            spell.SpellIds.Select(id => new SpellRec(id, reference.Spells[id].Name)).ToList());
    }

    /// <summary>
    /// Takes the most-played order, rejects it with the champion-specific reason from Violation,
    /// and derives the priority from the champion's kit.
    /// </summary>
    public static BlitzOutcome<BlitzSkills> Skills(BlitzRow row, string championDisplayName)
    {
        var order = row.SkillOrders
            .Select((s, i) => (S: s, Slot: i))
            .OrderByDescending(t => t.S.Games)
            .ThenBy(t => t.Slot)
            .Select(t => t.S)
            .FirstOrDefault();
        if (order is null)
        {
            return BlitzOutcome.NoCoverage<BlitzSkills>("skills: none");
        }
        var violation = BlitzSkillKits.Violation(order.Order, championDisplayName);
        if (violation is not null)
        {
            return BlitzOutcome.NoCoverage<BlitzSkills>($"skills: {violation}");
        }

        var kit = BlitzSkillKits.For(championDisplayName);
        return BlitzOutcome.Ok(new BlitzSkills(
            order.Order,
            BlitzSkillKits.Priority(order.Order, kit),
            kit));
    }
}
