namespace SelroTro.Domain.Builds;

/// <summary>
/// Discriminated union of the two mutually-exclusive outcomes returned by
/// <see cref="IMetaBuildProvider"/>: a retrieved <see cref="BuildCase"/> or a
/// human-readable <see cref="UnavailableCase"/> reason.
/// The private constructor closes the hierarchy: no third case may be added
/// outside this type.
/// </summary>
public abstract record MetaBuildResult
{
    /// <summary>
    /// Private so only the nested records can derive from this type; any other subclass fails to
    /// compile, which lets a switch over BuildCase and UnavailableCase treat those two as the only
    /// outcomes. Record equality compares the wrapped Build or Reason by value.
    /// </summary>
    private MetaBuildResult()
    {
    }

    /// <summary>A retrieved meta build.</summary>
    /// <param name="Build">The retrieved build.</param>
    public sealed record BuildCase(MetaBuild Build) : MetaBuildResult;

    /// <summary>
    /// No build data satisfies the query.
    /// <paramref name="Reason"/> is a human-readable explanation suitable
    /// for display to the player.
    /// </summary>
    /// <param name="Reason">Explanation of why no build is available.</param>
    public sealed record UnavailableCase(string Reason) : MetaBuildResult;

    /// <summary>Factory: wrap a retrieved build in <see cref="BuildCase"/>.</summary>
    public static MetaBuildResult FromBuild(MetaBuild build) => new BuildCase(build);

    /// <summary>Factory: wrap an unavailability reason in <see cref="UnavailableCase"/>.</summary>
    public static MetaBuildResult Unavailable(string reason) => new UnavailableCase(reason);
}

/// <summary>
/// Complete advisory result returned by
/// <see cref="IMetaBuildProvider.FetchAsync(string, MetaQuery)"/>.
/// Wraps <see cref="MetaBuildResult"/> with always-present metadata so
/// consumers never need to query the provider separately for freshness,
/// provenance, or enrichment status.
/// </summary>
/// <param name="Result">The build result or unavailability reason.</param>
/// <param name="Freshness">
/// Whether the build is current, cached, or unverified.
/// </param>
/// <param name="Provenance">
/// Provenance wording to render near the displayed build, e.g.
/// <see cref="OpggProvenance"/> or <see cref="BlitzProvenance"/>.
/// </param>
public sealed record MetaBuildAdvice(
    MetaBuildResult Result,
    MetaFreshness Freshness,
    string Provenance)
{
    // ── Well-known provenance constants ───────────────────────────────────

    /// <summary>
    /// The literal advisory string for OP.GG-sourced builds.
    /// Surfaces must render this verbatim near the displayed build.
    /// </summary>
    public const string OpggProvenance = "op.gg popular — not recommended";

    /// <summary>
    /// The literal advisory string for blitz.gg-sourced builds.
    /// Surfaces must render this verbatim near the displayed build.
    /// </summary>
    public const string BlitzProvenance = "Blitz popular — not recommended";

    // ── Enrichment fields ──────────────────────────────────────────────────

    /// <summary>Which adapter produced this advice.</summary>
    public BuildDataSource Source { get; init; }

    /// <summary>
    /// Human-readable patch + queue scope for display, e.g.
    /// <c>"Patch 16.9 · Ranked Solo"</c>. Null when the provider did not
    /// report scope metadata.
    /// </summary>
    public string? ScopeLabel { get; init; }

    /// <summary>
    /// Whether counter intelligence was successfully fetched.
    /// </summary>
    public SectionStatus CountersStatus { get; init; }

    /// <summary>
    /// <see langword="true"/> (default) when the adapter fetched every
    /// advice section it was asked for. Partial enrichment failure sets this to
    /// <c>false</c> while preserving the base build data.
    /// </summary>
    public bool AdviceComplete { get; init; } = true;

    /// <summary>
    /// Convenience factory: wrap an unavailability reason in a
    /// <see cref="MetaBuildResult.UnavailableCase"/> with
    /// <see cref="MetaFreshness.Unverified"/> freshness and the op.gg
    /// provenance.
    /// </summary>
    /// <param name="why">Human-readable reason for unavailability.</param>
    public static MetaBuildAdvice Unavailable(string why) =>
        new(MetaBuildResult.Unavailable(why), MetaFreshness.Unverified, OpggProvenance);
}
