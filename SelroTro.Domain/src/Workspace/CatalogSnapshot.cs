namespace SelroTro.Domain.Workspace;

using SelroTro.Domain.Builds;

/// <summary>A validated champion catalog plus its provenance.</summary>
public sealed record CatalogSnapshot(ChampionCatalog Catalog, CatalogOrigin Origin, DateTimeOffset At);

/// <summary>The result of a refresh attempt.</summary>
public sealed record CatalogRefresh(CatalogSnapshot Snapshot, bool RefreshFailed);
