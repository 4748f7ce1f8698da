namespace SelroTro.Domain.Ranked;

/// <summary>
/// Outcome of one ranked-data fetch for a summoner. A closed sum type: an
/// op.gg solo null is genuine Unranked, while a missing name or a page
/// without usable profile data is Unavailable — "unknown" is never
/// collapsed into "unranked".
/// </summary>
public abstract record RankFetchResult
{
    /// <summary>
    /// The private constructor allows only the three nested records as subtypes, keeping the set
    /// closed for pattern matching.
    /// </summary>
    private RankFetchResult()
    {
    }

    public sealed record RankedResult(SummonerRankSnapshot Snapshot) : RankFetchResult;

    public sealed record UnrankedResult : RankFetchResult;

    public sealed record UnavailableResult : RankFetchResult;

    /// <summary>
    /// Shared instances; record equality also makes any new UnrankedResult equal to these.
    /// </summary>
    public static readonly RankFetchResult Unranked = new UnrankedResult();
    public static readonly RankFetchResult Unavailable = new UnavailableResult();

    /// <summary>Ranked with the given ladder snapshot.</summary>
    public static RankFetchResult Ranked(SummonerRankSnapshot snapshot)
        => new RankedResult(snapshot);
}
