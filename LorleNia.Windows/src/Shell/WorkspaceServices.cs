/*
 * Builds and holds the champion, item and rune catalog stores, the lane index and the meta-build
 * and matchup providers that the Browser workspace reads, plus the champion tiles its lists show.
 * CreateDefault wires each catalog store to a loader and its own JSON cache file in one folder,
 * while the lane index and both build providers share a single OP.GG MCP client. Loaders put in
 * the owned list are disposed together with the services. ChampionTile wraps one champion with a
 * display name, a lane line and a library-match flag that the view binds to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Opgg;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// The owned services behind the Browser workspace.
/// </summary>
public sealed class WorkspaceServices : IDisposable
{
    private readonly List<IDisposable> _owned = new();

    public WorkspaceServices(
        ChampionCatalogStore champions,
        ItemCatalogStore items,
        RuneCatalogStore runes,
        LaneIndexStore lanes,
        IMetaBuildProvider builds,
        IMatchupBuildProvider matchups)
    {
        Champions = champions;
        Items = items;
        Runes = runes;
        Lanes = lanes;
        Builds = builds;
        Matchups = matchups;
    }

    public ChampionCatalogStore Champions { get; }
    public ItemCatalogStore Items { get; }
    public RuneCatalogStore Runes { get; }
    public LaneIndexStore Lanes { get; }
    public IMetaBuildProvider Builds { get; }
    public IMatchupBuildProvider Matchups { get; }

    public static WorkspaceServices CreateDefault(string? cacheDir = null)
    {
        // With no folder given, the caches go under the user's local application data, so the
        // champion cache ends up at ...\LorleNia.Windows.PublicBeta\cache\champions.json.
        cacheDir ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorleNia.Windows.PublicBeta", "cache");

        var owned = new List<IDisposable>();

        var championLoader = new ChampionCatalogLoader();
        owned.Add(championLoader);
        var itemLoader = new ItemCatalogLoader();
        owned.Add(itemLoader);

        var mcp = new OpggMcpClient();

        var services = new WorkspaceServices(
            new ChampionCatalogStore(
                new LoaderChampionCatalogFetcher(championLoader),
                filePath: Path.Combine(cacheDir, "champions.json")),
            new ItemCatalogStore(
                ct => itemLoader.LoadAsync(ct),
                filePath: Path.Combine(cacheDir, "items.json")),
            new RuneCatalogStore(
                async ct =>
                {
                    // A fresh rune loader is made and disposed for each load, so it never joins
                    // the owned list.
                    using var loader = new RuneCatalogLoader();
                    return await loader.LoadAsync(ct).ConfigureAwait(false);
                },
                filePath: Path.Combine(cacheDir, "runes.json")),
            new LaneIndexStore(new OpggLaneIndexFetcher(mcp)),
            OpggProviderFactory.CreateMetaBuildProvider(mcp),
            OpggProviderFactory.CreateMatchupProvider(mcp));
        // Only the champion and item loaders are added here, so Dispose disposes those two.
        services._owned.AddRange(owned);

        return services;
    }

    public void Dispose()
    {
        foreach (var d in _owned)
            d.Dispose();
    }
}

/// <summary>
/// One tile in the search result list / picker grid.
/// </summary>
public sealed class ChampionTile : ObservableObject
{
    private string _laneText;
    private bool _matchesLibrary;

    public ChampionTile(BrowserChampion champion, string portraitUrl)
    {
        Champion = champion;
        PortraitUrl = portraitUrl;
        // Name is the localized display text looked up by numeric id, while CanonicalName keeps
        // the catalog's own name.
        Name = SelroTro.Domain.Localization.GameText.Champion(champion.NumericId, champion.Name);
        _laneText = "";
        // A new tile has no lane text and counts as matching the library until its owner sets both
        // through the internal setters.
        _matchesLibrary = true;
    }

    public BrowserChampion Champion { get; }
    public string PortraitUrl { get; }
    public string Name { get; }
    public string CanonicalName => Champion.Name;

    /// <summary>The lanes this champion plays.</summary>
    public string LaneText
    {
        get => _laneText;
        internal set => SetProperty(ref _laneText, value);
    }

    public bool MatchesLibrary
    {
        get => _matchesLibrary;
        internal set => SetProperty(ref _matchesLibrary, value);
    }
}
