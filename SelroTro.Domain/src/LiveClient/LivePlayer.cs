namespace SelroTro.Domain.LiveClient;

/// <summary>
/// One row of the Live Client Data API's <c>allPlayers[]</c>. Team is "ORDER" or "CHAOS";
/// Position is "TOP", "JUNGLE", "MIDDLE", "BOTTOM", "UTILITY" or empty outside Summoner's Rift.
/// A missing items array decodes as no items.
/// </summary>
public sealed record LivePlayer(
    string ChampionName,
    string Team,
    string? Position = null,
    int? Level = null,
    IReadOnlyList<LiveItem> Items = null!,
    LiveScores? Scores = null,
    LiveSummonerSpells? SummonerSpells = null,
    string? SummonerName = null,
    string? RiotIdGameName = null)
{
    public IReadOnlyList<LiveItem> Items { get; init; } = Items ?? [];
}

/// <summary>One entry of a player's <c>items[]</c>: the item id (wire name <c>itemID</c>), its unit price and stack count.</summary>
public sealed record LiveItem(int ItemId, int Price = 0, int Count = 1);
