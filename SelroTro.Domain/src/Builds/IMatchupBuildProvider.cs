using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Builds;

// The matchup lane returns MatchupAdvice, the summoner-spell lane returns SpellRec with its
// own provenance.

/// <summary>The MATCHUP build lane.</summary>
public interface IMatchupBuildProvider
{
    /// <summary>
    /// Implementations that cannot cancel only need this overload; the token overload falls back to
    /// it.
    /// </summary>
    Task<MatchupAdvice> FetchMatchupAsync(string myChampion, string opponentChampion, MetaRole role);
    /// <summary>
    /// The default ignores the token, so cancellation only reaches providers that override this
    /// overload.
    /// </summary>
    Task<MatchupAdvice> FetchMatchupAsync(string myChampion, string opponentChampion, MetaRole role, CancellationToken ct) =>
        FetchMatchupAsync(myChampion, opponentChampion, role);
}

/// <summary>The SUMMONER-SPELL lane (moved off the build). Provenance: the SpellRec's own
/// [SpellRec.DataSource], not the MatchupResult's.</summary>
public interface ISummonerSpellRecProvider
{
    /// <summary>
    /// Spell recommendations come back as a separate list with their own data source, independent
    /// of MatchupAdvice.
    /// </summary>
    Task<IReadOnlyList<SpellRec>> FetchSummonerSpellsAsync(string my, string opponent, MetaRole role);
    /// <summary>
    /// The default drops the token and calls the overload without one.
    /// </summary>
    Task<IReadOnlyList<SpellRec>> FetchSummonerSpellsAsync(string my, string opponent, MetaRole role, CancellationToken ct) =>
        FetchSummonerSpellsAsync(my, opponent, role);

    /// <summary>
    /// The default adapts the list overload through FromLegacyAsync, so a provider that implements
    /// only the list method still produces an outcome.
    /// </summary>
    Task<SpellRecOutcome> FetchSummonerSpellOutcomeAsync(string my, string opponent, MetaRole role, CancellationToken ct) =>
        SpellRecOutcome.FromLegacyAsync(FetchSummonerSpellsAsync(my, opponent, role, ct));
}
