using System.Globalization;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Blitz;

/// <summary>Which snapshot a build is read from.</summary>
/// <param name="Queue">queue the snapshot was sampled from.</param>
/// <param name="Patch">game patch of the snapshot.</param>
/// <param name="RankPlus">the rank bucket ("ALL" for all ranks).</param>
/// <param name="Games">sample size of this snapshot.</param>
/// <param name="MatchupChampionId">null = the whole pool; non-null = that single champion's matchup snapshot.</param>
public sealed record BlitzScope(BlitzQueue Queue, string Patch, string RankPlus, int Games, int? MatchupChampionId)
{
    /// <summary>Plain-language sample description for tooltips ("ARAM · all ranks · patch 14.11",
    /// "Diamond+ · patch 14.11"); an unreported rank says so.</summary>
    public string Label
    {
        // Recomputed on every read; nothing is cached.
        get
        {
            // Blank or whitespace-only rank reads "rank unreported"; the "ALL" check is
            // case-sensitive, so "all" becomes "All+". Other ranks are trimmed, lowercased, then
            // title-cased with invariant rules, e.g. " DIAMOND" gives "Diamond+", independent of
            // the user's culture.
            var bucket = string.IsNullOrWhiteSpace(this.RankPlus)
                ? "rank unreported"
                : this.RankPlus == "ALL"
                    ? "all ranks"
                    : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(this.RankPlus.Trim().ToLowerInvariant()) + "+";
            // Only ARAM names its queue in the label; every other queue shows just rank and patch,
            // e.g. "Diamond+ · patch 14.11". Games and MatchupChampionId never appear in the
            // label.
            return this.Queue == BlitzQueue.Aram
                ? $"ARAM · {bucket} · patch {this.Patch}"
                : $"{bucket} · patch {this.Patch}";
        }
    }
}

/// <summary>The mode's full build: starter items, boots, the core items, and the ids of the
/// core item set with the number of games it was seen in.</summary>
public sealed record BlitzItems(IReadOnlyList<MetaItem> Starter, MetaItem? Boots,
    IReadOnlyList<MetaItem> Core, IReadOnlyList<int> CoreSetIds, int CoreSetGames);

/// <summary>The leveling model: the skill order, the skill priority, and the skill kit.</summary>
public sealed record BlitzSkills(IReadOnlyList<int> Order, IReadOnlyList<string> Priority,
    BlitzSkillKit Kit);

/// <summary>The sections of one Blitz reveal, one outcome apiece, all on the same scope.</summary>
public sealed record BlitzSections(BlitzScope Scope,
    BlitzOutcome<BlitzItems> Items,
    BlitzOutcome<MetaRunePage> Runes,
    BlitzOutcome<IReadOnlyList<SpellRec>> Spells,
    BlitzOutcome<BlitzSkills> Skills);
