using LorleNia.Windows.Integration;
using SelroTro.Domain.Benchmarks;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Live;
using SelroTro.Domain.LiveClient;
using SelroTro.Domain.Opgg;

namespace LorleNia.Windows.Live;

/// <summary>
/// The in-game data driver, twin of the champ select poll loop: polls the game's Live Client Data
/// API and hands every <see cref="AllGameData"/> snapshot to the overlay engines; a missing
/// snapshot (no game running) resets them.
/// </summary>
public sealed class LiveClientPollLoop : IDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);

    private readonly Action<string> _logError;
    private readonly Func<LiveClientDataClient> _createClient;
    private readonly ChampionCatalogLoader _championCatalogLoader;
    private readonly ItemCatalogLoader _itemCatalogLoader;
    private readonly TimeSpan _interval;
    private Task? _catalogLoad;
    private LiveClientDataClient? _client;
    private CancellationTokenSource? _loopCts;
    // The engines that fetch advice (op.gg) get the next snapshot only once their previous one is
    // handled, so a slow fetch never holds back the gold, farm and cooldown panels.
    private Task _adviceTask = Task.CompletedTask;

    /// <summary>Gold spent per player and the lane matchup.</summary>
    public GoldSpentEngine Gold { get; } = new();

    /// <summary>Enemy summoner spell and ultimate timers.</summary>
    public CooldownPanelEngine Cooldown { get; }

    /// <summary>CS and CS per minute against the lane benchmark.</summary>
    public FarmEngine Farm { get; }

    /// <summary>The popular build for the champion being played.</summary>
    public PopularBuildEngine PopularBuild { get; }

    /// <summary>Counter advice and the lane matchup build.</summary>
    public MatchupOverlayEngine Matchup { get; }

    /// <summary>The champion's skill combos.</summary>
    public ComboOverlayEngine Combo { get; }

    public LiveClientPollLoop(Action<string> logError)
        : this(
            logError,
            () => LeagueClientFactory.CreateLiveClient(logError),
            new OpggMcpClient(logError: null),
            new ChampionCatalogLoader(logError),
            new ItemCatalogLoader(logError))
    {
    }

    /// <summary>The loop over the given live client, op.gg client and catalog loaders.</summary>
    public LiveClientPollLoop(
        Action<string> logError,
        Func<LiveClientDataClient> createClient,
        OpggMcpClient opgg,
        ChampionCatalogLoader championCatalogLoader,
        ItemCatalogLoader itemCatalogLoader,
        TimeSpan? interval = null)
    {
        _logError = logError;
        _createClient = createClient;
        _championCatalogLoader = championCatalogLoader;
        _itemCatalogLoader = itemCatalogLoader;
        _interval = interval ?? DefaultInterval;

        Cooldown = new CooldownPanelEngine();
        Farm = new FarmEngine(new FarmBenchmarkLoader().Load());
        PopularBuild = new PopularBuildEngine(BlitzComposition.PopularMetaProvider(opgg));
        Matchup = new MatchupOverlayEngine(BlitzComposition.MatchupProviders(opgg).Matchup);
        Combo = new ComboOverlayEngine(OpggProviderFactory.CreateComboProvider(opgg));
    }

    public void Start()
    {
        // A second Start while running does nothing; the catalogs load at most once.
        if (_loopCts is not null) return;
        _catalogLoad ??= LoadCatalogsAsync();
        var cts = new CancellationTokenSource();
        _loopCts = cts;
        // Fire-and-forget: poll failures are caught inside the loop.
        _ = RunLoopAsync(cts.Token);
    }

    public void Stop()
    {
        _loopCts?.Cancel();
        _loopCts = null;
        _client?.Dispose();
        _client = null;
        // Stopped means no game data: the panels empty as they do at game end.
        HandleSnapshot(null);
    }

    private async Task LoadCatalogsAsync()
    {
        var champions = _championCatalogLoader.LoadAsync();
        var items = _itemCatalogLoader.LoadAsync();
        var championCatalog = await champions.ConfigureAwait(false);
        PopularBuild.SetChampionCatalog(championCatalog);
        Matchup.SetChampionCatalog(championCatalog);
        Cooldown.SetChampionCatalog(championCatalog);
        Combo.SetChampionCatalog(championCatalog);
        var itemCatalog = await items.ConfigureAwait(false);
        PopularBuild.SetItemCatalog(itemCatalog);
        Matchup.SetItemCatalog(itemCatalog);
        // Gold spent counts each item at its full cost, components included.
        Gold.SetPriceTable(itemCatalog.TotalCostById);
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // The first poll waits for the catalogs, so no engine sees a game with empty catalogs.
        if (_catalogLoad is not null)
        {
            try
            {
                await _catalogLoad.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logError($"LiveClientPollLoop: catalog load failed: {ex}");
            }
        }

        await PollCycle.RunAsync(nameof(LiveClientPollLoop), PollOnceAsync, _interval, _logError, ct)
            .ConfigureAwait(false);
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var client = _client ??= _createClient();
        var snap = await client.AllGameDataAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        HandleSnapshot(snap);
    }

    /// <summary>Hands one snapshot to every engine; null (no game) resets them.</summary>
    private void HandleSnapshot(AllGameData? snap)
    {
        Gold.Handle(snap);
        Farm.Handle(snap);
        Cooldown.Handle(snap);
        if (snap is null)
        {
            // A reset goes through at once, even past a fetch still in flight: the engines drop a
            // result that comes back after the game ended.
            _ = HandleAdviceAsync(null);
        }
        else if (_adviceTask.IsCompleted)
        {
            _adviceTask = HandleAdviceAsync(snap);
        }
    }

    private async Task HandleAdviceAsync(AllGameData? snap)
    {
        try
        {
            await Task.WhenAll(
                PopularBuild.HandleAsync(snap),
                Matchup.HandleAsync(snap),
                Combo.HandleAsync(snap)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logError($"LiveClientPollLoop: advice fetch failed: {ex}");
        }
    }

    public void Dispose()
    {
        Stop();
        Cooldown.Dispose();
        _championCatalogLoader.Dispose();
        _itemCatalogLoader.Dispose();
    }
}
