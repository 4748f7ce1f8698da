/*
 * A closed set of rank display states. The private constructor lets only the nested records
 * derive, so a switch over Loading, Unavailable, Unranked and Ranked covers every case.
 */
using SelroTro.Domain.Ranked;

namespace SelroTro.Domain.ChampSelect;

public abstract record RankState
{
    private RankState() { }

    /// <summary>
    /// These are shared single instances, while Ranked makes a new record for each snapshot.
    /// </summary>
    public static readonly RankState Loading = new LoadingState();
    public static readonly RankState Unavailable = new UnavailableState();
    public static readonly RankState Unranked = new UnrankedState();
    public static RankState Ranked(SummonerRankSnapshot snapshot) => new RankedState(snapshot);

    public sealed record LoadingState : RankState;
    public sealed record UnavailableState : RankState;
    public sealed record UnrankedState : RankState;
    public sealed record RankedState(SummonerRankSnapshot Snapshot) : RankState;
}
