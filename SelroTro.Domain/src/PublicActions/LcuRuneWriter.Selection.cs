namespace SelroTro.Domain.PublicActions;

using System.Text.Json.Nodes;

public sealed partial class LcuRuneWriter
{
    /// <summary>
    /// Resolves the recommendation against the client's live perk styles: the primary style is
    /// the one whose first four slots offer the four primary runes in order, the secondary a
    /// different style offering both secondary runes in two distinct non-keystone slots. A
    /// recommended rune the client lists as disabled is refused.
    /// </summary>
    private async Task<Selection> SelectionAsync(RuneRecommendation recommendation, CancellationToken ct)
    {
        var styles = LcuJson.AsObjects(Successful(await ReadAsync("/lol-perks/v1/styles", ct).ConfigureAwait(false)))
            ?? throw new Stop(RuneApplyFailure.ClientMessage("League rune styles could not be read."));
        var parsed = new List<(int Id, IReadOnlyList<IReadOnlyList<int>> Slots)>();
        foreach (var style in styles)
        {
            if (LcuJson.AsInt(style["id"]) is { } id && Slots(style) is { } slots) parsed.Add((id, slots));
        }

        var primary = parsed.Where(s => OffersPrimary(s.Slots, recommendation.PrimaryRuneIds)).Select(s => (int?)s.Id).FirstOrDefault()
            ?? throw new Stop(RuneRefusalReason.StyleIdUnresolved);
        var secondary = parsed.Where(s => s.Id != primary && OffersSecondary(s.Slots, recommendation.SecondaryRuneIds))
            .Select(s => (int?)s.Id).FirstOrDefault()
            ?? throw new Stop(RuneRefusalReason.StyleIdUnresolved);

        var disabled = LcuJson.AsInts(Successful(await ReadAsync("/lol-perks/v1/perks/disabled", ct).ConfigureAwait(false)))
            ?? throw new Stop(RuneApplyFailure.ClientMessage("League disabled runes could not be read."));
        var ids = recommendation.AllIds;
        if (ids.Any(disabled.Contains)) throw new Stop(RuneRefusalReason.DisabledPerkInRecommendation);

        return new Selection(primary, secondary, ids);
    }

    private static bool OffersPrimary(IReadOnlyList<IReadOnlyList<int>> slots, IReadOnlyList<int> primary)
    {
        if (slots.Count < primary.Count) return false;
        for (var i = 0; i < primary.Count; i++)
        {
            if (!slots[i].Contains(primary[i])) return false;
        }
        return true;
    }

    private static bool OffersSecondary(IReadOnlyList<IReadOnlyList<int>> slots, IReadOnlyList<int> secondary)
    {
        // Slot 0 holds the keystones, which a secondary tree never offers; slots 1-3 are its rows.
        var rows = slots.Skip(1).Take(3).ToList();
        var used = new HashSet<int>();
        foreach (var rune in secondary)
        {
            var row = rows.FindIndex(r => r.Contains(rune));
            if (row < 0 || !used.Add(row)) return false;
        }
        return true;
    }
}
