/*
 * Wraps a catalog loader so callers only receive a catalog that has at least one champion and a
 * patch; anything else becomes an exception.
 */
namespace SelroTro.Domain.Workspace;

using SelroTro.Domain.Builds;

/// <summary>Adapts <c>ChampionCatalogLoader</c> to the domain's
/// <c>IChampionCatalogFetcher</c> port.</summary>
public sealed class LoaderChampionCatalogFetcher : IChampionCatalogFetcher
{
    private readonly ChampionCatalogLoader _loader;
    public LoaderChampionCatalogFetcher(ChampionCatalogLoader loader) => _loader = loader;

    public async Task<ChampionCatalog> FetchValidatedCatalogAsync(CancellationToken ct)
    {
        var catalog = await _loader.LoadAsync(ct).ConfigureAwait(false);
        // An empty name map or a null or empty patch counts as a failed download, so callers never
        // get a catalog that would list nothing.
        if (catalog.ByName.Count == 0 || string.IsNullOrEmpty(catalog.Patch))
            throw new InvalidOperationException("champion catalog download returned nothing");
        return catalog;
    }
}
