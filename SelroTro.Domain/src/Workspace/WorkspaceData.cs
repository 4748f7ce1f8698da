namespace SelroTro.Domain.Workspace;

/// <summary>
/// Fetches the lane index and returns its response text.
/// </summary>
public interface ILaneIndexFetcher
{
    /// <summary>
    /// Fetches the lane list as text.
    /// </summary>
    Task<string> FetchLaneListTextAsync(CancellationToken ct);
}

/// <summary>
/// Fetches the champion catalog from Data Dragon and validates it.
/// </summary>
public interface IChampionCatalogFetcher
{
    /// <summary>
    /// Returns a catalog that has already been validated, so callers do not repeat the checks.
    /// </summary>
    Task<SelroTro.Domain.Builds.ChampionCatalog> FetchValidatedCatalogAsync(
        CancellationToken ct);
}
