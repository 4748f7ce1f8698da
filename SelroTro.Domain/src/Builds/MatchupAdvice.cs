using SelroTro.Domain.ChampSelect;

namespace SelroTro.Domain.Builds;

/// <summary>
/// The opponent-specific advice lane: for the chosen champion against an enemy lane counter, the
/// op.gg verdict ("유리"/"불리"/"대등") plus the best opponent's recommended keystone, skill order and summoner
/// spells — distinct from the static item/rune build ([MetaBuild]). DTO-shaped on purpose:
/// the unknown verdict ("?") is NOT collapsed to a neutral — it stays unknown.
/// </summary>
public sealed record MatchupExtras(
    MatchupVerdict Verdict,
    string Opponent,
    string? Keystone = null,
    IReadOnlyList<string>? SkillOrder = null,
    IReadOnlyList<string>? SummonerSpells = null,
    string? PlayStyle = null,
    string? OpponentTip = null,
    bool VerdictKnown = true);

/// <summary>
/// The opponent-specific advice, discriminated (data-only): either a
/// matchup against a known lane opponent, carrying its [MatchupExtras], or the explicitly
/// UNAVAILABLE case — no opponent, ambiguous roster, the no-game blank, or a fetch failure — carrying
/// a stable, provenance-free reason the Now view renders verbatim (no source name leaks into the
/// viewmodel).
/// </summary>
public abstract record MatchupResult
{
    /// <summary>
    /// The private constructor closes the hierarchy, so BuildCase and UnavailableCase are the only
    /// cases and a switch over them is exhaustive.
    /// </summary>
    private MatchupResult() { }

    /// <summary>The matchup against a known lane opponent, carrying its advice extras.</summary>
    /// <param name="Build">The static item/rune half ([MetaBuild]).</param>
    public sealed record BuildCase(MetaBuild Build, MatchupExtras Extras) : MatchupResult;

    /// <summary>The explicitly unavailable case: no opponent, ambiguous roster, the no-game blank, or a
    /// fetch failure. <paramref name="Reason"/> is a stable, provenance-free view string — it never
    /// names a source; the provenance label is the containing [MatchupAdvice]'s <c>Provenance</c>.</summary>
    public sealed record UnavailableCase(string Reason) : MatchupResult;

    /// <summary>
    /// Factories return the base type, so callers hold a MatchupResult and have to branch on the
    /// case rather than keep a concrete record.
    /// </summary>
    public static MatchupResult FromBuild(MetaBuild build, MatchupExtras extras) => new BuildCase(build, extras);
    public static MatchupResult Unavailable(string reason) => new UnavailableCase(reason);
}

/// <summary>
/// The matchup lane's result with its advisory metadata: freshness, provenance label, data source,
/// scope label, editorial status and whether the advice is complete.
/// </summary>
public sealed record MatchupAdvice(MatchupResult Result, MetaFreshness Freshness, string Provenance)
{
    /// <summary>
    /// These provenance strings are display text shown with the advice; changing them changes what
    /// the user sees.
    /// </summary>
    public const string OpggProvenance = "op.gg matchup · all ranks";
    public const string BlitzProvenance = "Blitz matchup";

    /// <summary>An unavailable matchup with the given reason, unverified and labelled with the op.gg provenance.</summary>
    public static MatchupAdvice Unavailable(string why) =>
        new(MatchupResult.Unavailable(why), MetaFreshness.Unverified, OpggProvenance);

    /// <summary>
    /// Source, ScopeLabel and EditorialStatus fall back to their type defaults when an initializer
    /// leaves them out, including in Unavailable.
    /// </summary>
    public BuildDataSource Source { get; init; }
    public string? ScopeLabel { get; init; }
    public SectionStatus EditorialStatus { get; init; }
    /// <summary>
    /// Defaults to true, so a result is reported complete unless the producer sets it false.
    /// </summary>
    public bool AdviceComplete { get; init; } = true;
}
