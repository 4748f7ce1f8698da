using SelroTro.Domain.Opgg;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.League;
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Synergy;
using SelroTro.Domain.Workspace;
using LorleNia.Windows.Integration;
using LorleNia.Windows.Shell;

namespace LorleNia.Windows.ChampSelect;

/// <summary>
/// Champ select's live data driver: owns the poll loop that feeds <see cref="ChampSelectEngine"/> from the
/// local League client, and caches the latest observed draft session.
/// </summary>
public sealed class ChampSelectPollLoop : IDisposable
{
    private readonly Action<string>? _logError;
    private readonly ChampionCatalogLoader _championCatalogLoader;
    private readonly SelroTro.Domain.Synergy.SynergyCatalog _synergyCatalog;
    private readonly Func<LCUClient?>? _discover;
    private Task? _championCatalogLoad;
    private LCUClient? _client;
    private CancellationTokenSource? _loopCts;
    private volatile DraftObservation? _observation;

    /// <summary>The engine the loop drives.</summary>
    public ChampSelectEngine Engine { get; }

    /// <summary>The latest observed champ select session, or null outside champ select or when the client is unreachable.</summary>
    public DraftObservation? LatestObservation => _observation;

    /// <summary>
    /// The live team as an immutable snapshot, or null unless the engine is in champ select with a confirmed
    /// mode, the cached observation belongs to the current draft generation, and the mode is not Arena.
    ///</summary>
    public TeamSnapshot? CaptureTeam()
    {
        // The volatile field is read once, so every check below tests the same observation even
        // while the loop replaces it.
        var observation = _observation;
        if (Engine.Phase != SelroTro.Domain.ChampSelect.Phase.InSelect ||
            observation is null ||
            !observation.ModeConfirmed ||
            !Engine.ModeConfirmed ||
            observation.Generation != Engine.DraftGeneration ||
            Engine.GameMode == MetaModeRoute.Arena)
            return null;

        // A null MyTeam gives an empty pick list; the local player and cells with no champion yet
        // (id 0 or below) are left out.
        var teammates = (observation.Session.MyTeam ?? Array.Empty<ChampSelectSession.Cell>())
            .Where(c => c.CellId != observation.Session.LocalPlayerCellId && c.ChampionId > 0)
            .Select(c => new TeamPick(
                c.CellId,
                c.ChampionId,
                MetaRoleExtensions.FromLivePosition(c.AssignedPosition)))
            .ToArray();

        return new TeamSnapshot(
            Engine.GameMode == MetaModeRoute.Aram ? StudyMode.Aram : StudyMode.SummonersRift,
            teammates);
    }

    /// <summary>
    /// A freshly read draft state — never the poll loop's cached observation: reads champ select and the
    /// gameflow directly from a newly discovered client, or returns null when no client is found.
    /// </summary>
    public async Task<FreshDraftRead?> ReadFreshAsync(CancellationToken ct)
    {
        // This creates its own client instead of reusing the loop's, and always disposes it, so
        // the loop's _client is never shared or closed by this call.
        var client = Discover();
        if (client is null)
            return null;
        try
        {
            var observedAt = DateTimeOffset.UtcNow;
            // The two fetches run in sequence; observedAt is taken before both, so it marks the
            // earliest possible time of the read.
            var select = await client.ChampSelectFetchAsync(ct).ConfigureAwait(false);
            var flow = await client.GameflowFetchAsync(ct).ConfigureAwait(false);
            return new FreshDraftRead(select, flow, observedAt);
        }
        finally
        {
            client.Dispose();
        }
    }

    public ChampSelectPollLoop(Action<string>? logError = null)
        : this(logError, webHandler: null, discover: null)
    {
    }

    /// <summary>
    /// With a <paramref name="webHandler"/>, the champion catalog and op.gg requests go through it;
    /// with <paramref name="discover"/>, that finds the League client instead of
    /// <see cref="LcuDiscovery"/>.
    /// </summary>
    internal ChampSelectPollLoop(Action<string>? logError, HttpMessageHandler? webHandler, Func<LCUClient?>? discover)
    {
        _logError = logError;
        _discover = discover;

        _championCatalogLoader = webHandler is null
            ? new ChampionCatalogLoader(_logError)
            : new ChampionCatalogLoader(webHandler, _logError);
        var opggClient = new OpggMcpClient(webHandler, logError: null);
        var provider = BlitzComposition.ChampSelectMetaProvider(opggClient);
        var sourceOnlyProvider = BlitzComposition.MatchupProviders(opggClient).Spells;
        var summoner = OpggProviderFactory.CreateSummonerProfileFetcher(opggClient);
        var profiles = OpggProviderFactory.CreatePlayerTagFetcher(opggClient);
        Engine = new ChampSelectEngine(
            provider,
            sourceOnlyProvider,
            summoner.FetchSoloRankAsync,
            (gameName, tagLine, region) => profiles.FetchChampPoolAsync(
                gameName,
                tagLine,
                region));
        // The synergy catalog loads synchronously in the constructor, and the champion catalog
        // starts empty until Start loads it.
        _synergyCatalog = new SynergyCatalogLoader().Load();
        Engine.LoadCatalogs(
            ChampionCatalog.Empty,
            _synergyCatalog);
    }

    public void Start()
    {
        // A second Start while running does nothing; the catalog load starts at most once, even
        // across Stop and Start.
        if (_loopCts is not null) return;

        if (_championCatalogLoad is null)
            _championCatalogLoad = LoadChampionCatalogAsync();

        var cts = new CancellationTokenSource();
        _loopCts = cts;
        // Fire-and-forget: poll failures are caught inside the loop, so the task is never awaited.
        _ = RunLoopAsync(cts.Token);
    }

    private async Task LoadChampionCatalogAsync()
    {
        var championCatalog = await _championCatalogLoader.LoadAsync().ConfigureAwait(false);
        Engine.LoadCatalogs(championCatalog, _synergyCatalog);
    }

    public void Stop()
    {
        // The old loop may still finish one in-flight poll after this point, because cancellation
        // is cooperative.
        _loopCts?.Cancel();
        _loopCts = null;
        _client?.Dispose();
        _client = null;
        _observation = null;
        Engine.Stop();
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // The first poll waits for the champion catalog, so the engine never handles a session
        // with the empty catalog. If the load throws, this loop ends before its first poll.
        if (_championCatalogLoad is not null)
            await _championCatalogLoad.ConfigureAwait(false);

        // Polls run 1.5 seconds after the previous cycle ends, not at a fixed rate.
        await PollCycle.RunAsync(nameof(ChampSelectPollLoop), PollOnceAsync, TimeSpan.FromMilliseconds(1500), _logError, ct)
            .ConfigureAwait(false);
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        // The client is kept between ticks and rediscovered only after it is cleared by an
        // unreachable fetch or by Stop.
        var client = _client ?? (_client = Discover());
        if (client is null)
        {
            _observation = null;
            Engine.HandleClientUnreachable();
            return;
        }

        var observedAt = DateTimeOffset.UtcNow;

        var fetch = await client.ChampSelectFetchAsync(ct).ConfigureAwait(false);
        switch (fetch)
        {
            case ChampSelectFetch.SessionFetch session:
                await Engine.HandleSessionAsync(
                        session.Session,
                        c => client.GameflowFetchAsync(c),
                        ct)
                    .ConfigureAwait(false);
                // The observation is built after the engine handles the session, so it carries the
                // generation and mode-confirmed state that this session produced.
                _observation = new DraftObservation(
                    session.Session,
                    observedAt,
                    Engine.DraftGeneration,
                    Engine.ModeConfirmed);
                break;
            case ChampSelectFetch.NotInSelectFetch:
                _observation = null;
                await Engine.HandleNotInSelectAsync(
                        c => client.GameflowFetchAsync(c),
                        c => client.CurrentSummonerPuuidAsync(c),
                        c => client.RegionCodeAsync(c),
                        (summonerId, c) => client.SummonerRiotIdBySummonerIdAsync(summonerId, c),
                        ct)
                    .ConfigureAwait(false);
                break;
            case ChampSelectFetch.UnreachableFetch:
                // Only the cached client is disposed; if Stop already replaced or cleared _client,
                // it stays untouched.
                if (ReferenceEquals(_client, client))
                {
                    client.Dispose();
                    _client = null;
                }

                _observation = null;
                Engine.HandleClientUnreachable();
                break;
        }
    }

    /// <summary>
    /// Discovers the local League client and creates an <see cref="LCUClient"/> for it, or returns null when
    /// no client is found. The discovery is timed through <c>StartupTrace</c>.
    /// </summary>
    private LCUClient? Discover()
    {
        var start = StartupTrace.Start();
        try
        {
            return _discover is null ? DiscoverCore() : _discover();
        }
        finally
        {
            StartupTrace.End("PollLoop.Discover", start, StartupTrace.Detail);
        }
    }

    private LCUClient? DiscoverCore()
    {
        var credentials = LcuDiscovery.Discover(_logError);
        return credentials is null
            ? null
            : LeagueClientFactory.CreateLcuClient(credentials, _logError);
    }

    public void Dispose()
    {
        Stop();
        _championCatalogLoader.Dispose();
    }
}

/// <summary>
/// A fresh champ select read: the select fetch plus the gameflow read alongside it, and when it was taken.
/// </summary>
public sealed record FreshDraftRead(ChampSelectFetch Select, GameflowFetch? Gameflow, DateTimeOffset At);

/// <summary>The loop's cached read of one champ select session.</summary>
public sealed record DraftObservation(
    ChampSelectSession Session,
    DateTimeOffset At,
    int Generation,
    bool ModeConfirmed);
