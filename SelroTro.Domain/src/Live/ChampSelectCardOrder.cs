using SelroTro.Domain.League;

namespace SelroTro.Domain.Live;

/// <summary>
/// The champ-select dashboard's card order for each draft stage, putting first what the player
/// decides next: bans while banning, counters while picking, the build once locked. The tier list
/// is the Home tab's; the dashboard has no card for it.
/// </summary>
public static class ChampSelectCardOrder
{
    public static IReadOnlyList<ChampSelectCard> Order(ChampSelectStage stage) => stage switch
    {
        ChampSelectStage.Banning =>
        [
            ChampSelectCard.Enemy, ChampSelectCard.Counters,
            ChampSelectCard.Build, ChampSelectCard.Rune, ChampSelectCard.Spells, ChampSelectCard.Synergy,
        ],
        ChampSelectStage.Picking =>
        [
            ChampSelectCard.Counters, ChampSelectCard.Enemy,
            ChampSelectCard.Synergy, ChampSelectCard.Build, ChampSelectCard.Rune, ChampSelectCard.Spells,
        ],
        ChampSelectStage.Locked =>
        [
            ChampSelectCard.Build, ChampSelectCard.Rune, ChampSelectCard.Spells, ChampSelectCard.Synergy,
            ChampSelectCard.Enemy, ChampSelectCard.Counters, ChampSelectCard.LoadingTeams,
        ],
        _ =>
        [
            ChampSelectCard.Build, ChampSelectCard.Rune, ChampSelectCard.Counters,
            ChampSelectCard.Spells, ChampSelectCard.Synergy, ChampSelectCard.Enemy,
        ],
    };
}
