/*
 * Finds the local player's entry in a live game snapshot by matching the active player's Riot ID
 * game name or summoner name, then packs that champion, team, position and owned item ids into a
 * record, or returns null when nothing matches.
 */
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Builds;

// The local player's champion + owned item ids, matched by RiotIdGameName/SummonerName ≡ ActivePlayer. Null if unmatched.
public sealed record ResolvedSelf(
    string ChampionName,
    string Team,
    IReadOnlySet<int> OwnedItemIDs,
    string? Position = null)
{
    public static ResolvedSelf? Resolve(AllGameData game)
    {
        var active = game.ActivePlayer;
        if (active is null) return null;
        // Empty names are skipped so two blank names never count as a match; the first player
        // matching either name wins.
        var me = game.AllPlayers.FirstOrDefault(p =>
            (!string.IsNullOrEmpty(active.RiotIdGameName) && p.RiotIdGameName == active.RiotIdGameName) ||
            (!string.IsNullOrEmpty(active.SummonerName)   && p.SummonerName   == active.SummonerName));
        if (me is null) return null;
        var ids = me.Items.Select(i => i.ItemId).ToHashSet();
        return new ResolvedSelf(me.ChampionName, me.Team, ids, me.Position);
    }
}
