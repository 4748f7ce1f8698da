namespace SelroTro.Domain.Builds;

/// <summary>
/// Port that retrieves meta builds and matchup data for a named
/// champion on demand.
///
/// When no data is available, implementations return
/// <see cref="MetaBuildResult.UnavailableCase"/> with a human-readable reason
/// rather than fabricating build data.
/// </summary>
public interface IMetaBuildProvider
{
    /// <summary>
    /// Retrieves the best-effort meta build and matchup data for
    /// <paramref name="championDisplayName"/> under <paramref name="query"/>.
    /// The returned <see cref="MetaBuildAdvice"/> carries a provenance
    /// wording and a <see cref="MetaFreshness"/> indicator so consumers can
    /// display them without additional calls.
    ///
    /// When no data is available, returns
    /// <see cref="MetaBuildResult.UnavailableCase"/> carrying a human-readable
    /// reason — never fabricates build data.
    /// </summary>
    /// <param name="championDisplayName">
    /// Display name of the target champion.
    /// </param>
    /// <param name="query">
    /// Selection criteria for the build.
    /// </param>
    Task<MetaBuildAdvice> FetchAsync(string championDisplayName, MetaQuery query);

    /// <summary>
    /// Variant accepting a <see cref="CancellationToken"/> so callers can
    /// propagate a deadline.
    /// The default implementation ignores the token and delegates to
    /// <see cref="FetchAsync(string, MetaQuery)"/>.
    /// </summary>
    Task<MetaBuildAdvice> FetchAsync(string championDisplayName, MetaQuery query, CancellationToken ct) =>
        FetchAsync(championDisplayName, query);
}
