using System.Linq;
using SelroTro.Domain.Builds;
using SelroTro.Domain.League;
using SelroTro.Domain.PlayerTags;
using SelroTro.Domain.Ranked;
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Synergy;
using SelroTro.Domain.Telemetry;

namespace SelroTro.Domain.ChampSelect;

/// <summary>
/// Champion-select brain: maps <see cref="ChampSelectSession"/>
/// → <see cref="ChampSelectReadout"/> stage, resolves my champion name via the catalog
/// ID→name map, drives <see cref="IMetaBuildProvider"/> with a single-flight
/// latch + conditional-clear throttle, and owns the synergy resolution. The host
/// renders from the published properties. A build result from a superseded
/// selection is discarded on return.
/// </summary>
public sealed class ChampSelectEngine
{
    // ISO-position rank for the scouting-board ordering — in-game lane order
    // (Top→Jungle→Mid→Bottom→Support); a missing/unknown position sorts to the end.
    private static readonly IReadOnlyDictionary<string, int> RoleRank = new Dictionary<string, int>
    {
        ["top"] = 0,
        ["jungle"] = 1,
        ["middle"] = 2,
        ["bottom"] = 3,
        ["utility"] = 4,
    };

    private readonly IMetaBuildProvider _metaBuildProvider;
    private readonly ISummonerSpellRecProvider _spellProvider;
    private readonly Func<string, string, string, Task<RankFetchResult>> _fetchSoloRank;
    private readonly Func<string, string, string, Task<PlayerTagResult>> _fetchChampPool;
    private readonly Func<int, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;
    private ChampionCatalog _catalog = ChampionCatalog.Empty;
    private SynergyCatalog _synergyCatalog = SynergyCatalog.Empty;
    private IReadOnlyDictionary<int, string> _idToName = new Dictionary<int, string>();
    private string? _builtForChampRole;
    private string? _adviceKey;
    private string? _attemptKey;
    private DateTimeOffset _attemptAt;
    private bool _modeConfirmed;
    private int _selectGeneration;
    private string? _spellScopeKey;
    private CancellationTokenSource? _spellScopeCts;
    private readonly SpellRecState _spellState = new();

    // Pre-game loading-screen scouting review: survives the gameflow-poll state flip out of
    // ChampSelect (the session disappears once draft ends) so the scouting board stays
    // rendered for the entire loading screen; torn down on a new select session or a
    // non-loading gameflow snapshot.
    private readonly Dictionary<int, string> _positionByChampionId = new();
    private List<LoadingPlayer> _loadingAllies = new();
    private List<LoadingPlayer> _loadingEnemies = new();
    private readonly Dictionary<int, Task> _tagTasks = new();
    private string? _loadingRegion;
    private int _loadingGeneration;
    private int _tagGeneration;
    private int _spellFanOutStopToken;
    private Task? _loadingFanOutTask;
    private Task? _spellFanOutTask;

    public ChampSelectEngine(
        IMetaBuildProvider metaBuildProvider,
        ISummonerSpellRecProvider spellProvider,
        Func<string, string, string, Task<RankFetchResult>>? fetchSoloRank = null,
        Func<string, string, string, Task<PlayerTagResult>>? fetchChampPool = null,
        Func<int, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? now = null)
    {
        _metaBuildProvider = metaBuildProvider ?? throw new ArgumentNullException(nameof(metaBuildProvider));
        _spellProvider = spellProvider ?? throw new ArgumentNullException(nameof(spellProvider));
        _fetchSoloRank = fetchSoloRank ?? ((_, _, _) => Task.FromResult(RankFetchResult.Unavailable));
        _fetchChampPool = fetchChampPool ?? ((_, _, _) => Task.FromResult(PlayerTagResult.Unavailable));
        _delay = delay ?? ((ms, ct) => Task.Delay(ms, ct));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    // Minimum gap between build fetch attempts for the same (champion, mode, role) scope,
    // also used as the retry delay after a failed spell lookup.
    public static readonly TimeSpan BuildRetryThrottle = TimeSpan.FromSeconds(15);

    /// <summary>Current scouting-board phase:
    /// <see cref="ChampSelect.Phase.InSelect"/> for the draft lobby, <see
    /// cref="ChampSelect.Phase.LoadingScreen"/> once the draft ends but the match hasn't
    /// started, <see cref="ChampSelect.Phase.Idle"/> when the client is reachable but
    /// idle, <see cref="ChampSelect.Phase.ClientOffline"/> when the client can't be reached.</summary>
    public Phase Phase { get; private set; }

    /// <summary>Monotonic counter, incremented on entering champ select and on every reset.
    /// The host's <c>fetchPortrait</c> callback captures it so a stale-session portrait
    /// can't paint atop a newly-entered select.</summary>
    public int DraftGeneration => Volatile.Read(ref _selectGeneration);

    /// <summary>False until a post-entry gameflow snapshot reports a supported map
    /// (11, 12 or 30) rather than assuming Summoner's Rift on every champ-select entry.</summary>
    public bool ModeConfirmed => Volatile.Read(ref _modeConfirmed);

    /// <summary>Launcher-parity display stage (view-model title/subtitle).</summary>
    public ChampSelectStage Stage { get; private set; }

    public string? MyChampionName { get; private set; }

    /// <summary>Data Dragon key of the resolved champion; null until resolved (render
    /// falls back to the name).</summary>
    public string? MyChampionKey { get; private set; }

    /// <summary>Role assigned by the server for the local player; Unknown until known.</summary>
    public MetaRole AssignedRole { get; private set; } = MetaRole.Unknown;

    /// <summary>false → the "theirTeamIds never populated" empty banner.</summary>
    public bool EnemyKnown { get; private set; }

    public IReadOnlyList<string> EnemyNames { get; private set; } = Array.Empty<string>();

    public IReadOnlyList<string> EnemyKeys { get; private set; } = Array.Empty<string>();

    public MetaBuildAdvice? Advice { get; private set; }

    public IReadOnlyList<CounterRow> CounterRows { get; private set; } = Array.Empty<CounterRow>();

    public SynergyDuo? SynergyDuo { get; private set; }

    public string? SynergyPartnerName { get; private set; }

    /// <summary>The mode whose build/runes emphasis is fetched, resolved from the
    /// gameflow snapshot's map; Summoner's Rift when unknown.</summary>
    public MetaModeRoute GameMode { get; private set; } = MetaModeRoute.SummonersRift;

    /// <summary>One summoner-spell row per enemy champion in the resolved session.</summary>
    public IReadOnlyList<EnemySpellRec> SpellRecs { get; private set; } = Array.Empty<EnemySpellRec>();

    /// <summary>Pre-game loading-screen teammates, sorted by assigned position.</summary>
    public IReadOnlyList<LoadingPlayer> LoadingAllies => _loadingAllies;

    public IReadOnlyList<LoadingPlayer> LoadingEnemies => _loadingEnemies;

    /// <summary>False when the local player's puuid couldn't be read (or in an arena
    /// lobby) — the ally team shown is then only an assumption, and the host's
    /// loading-section header surfaces that uncertainty instead of asserting it.</summary>
    public bool LoadingTeamsIdentified { get; private set; }

    /// <summary>Arena detection (mapId 30): the review board shows TeamOne as its
    /// only group instead of identifying the local player onto one team.</summary>
    public bool IsArenaLobby { get; private set; }

    /// <summary>Fired synchronously, on the engine thread, at the transition into
    /// InSelect. The host subscribes this to reset UI belonging to the bottom panel's
    /// tabs, rather than having the engine reach into UI-owned state itself.</summary>
    public event Action? EnteredChampSelect;

    public void LoadCatalogs(ChampionCatalog catalog, SynergyCatalog synergyCatalog)
    {
        _catalog = catalog;
        _synergyCatalog = synergyCatalog;
        _idToName = BuildIdToName(catalog);
    }

    /// <summary>Champion ID → canonical name map, built once from the catalog.</summary>
    public static IReadOnlyDictionary<int, string> BuildIdToName(ChampionCatalog catalog)
    {
        var map = new Dictionary<int, string>();
        foreach (var (name, info) in catalog.ByName)
        {
            if (info.NumericId is { } id)
            {
                map[id] = name;
            }
        }

        return map;
    }

    /// <summary>Draft-tool invariant — recommendations only in-lobby. Fetches through
    /// <see cref="IMetaBuildProvider.FetchAsync"/> once per (champion, mode, role) scope
    /// until a complete result lands, retrying at most every <see cref="BuildRetryThrottle"/>.</summary>
    public async Task HandleSessionAsync(
        ChampSelectSession? session,
        Func<CancellationToken, Task<GameflowFetch>> fetchGameflow,
        CancellationToken ct = default)
    {
        if (session is null)
        {
            Reset(ChampSelect.Phase.Idle);
            return;
        }

        // Entry is detected from the phase, not the session. Every poll after the first in the
        // same draft skips this reset block.
        var enteredSelect = Phase != ChampSelect.Phase.InSelect;
        if (enteredSelect)
        {
            Phase = ChampSelect.Phase.InSelect;
            // Raised before the generation bump and the state clears, so handlers still observe
            // the previous select's published values.
            EnteredChampSelect?.Invoke();
            // Bumping here invalidates any build, spell or portrait work begun under an earlier
            // select.
            _selectGeneration++;
            CancelSpellScope();
            _builtForChampRole = null;
            _adviceKey = null;
            _attemptKey = null;
            Advice = null;
            MyChampionName = null;
            MyChampionKey = null;
            CounterRows = Array.Empty<CounterRow>();
            SpellRecs = Array.Empty<EnemySpellRec>();
            _spellState.Reset();
            // Positions are collected fresh per draft. The loading board later sorts by this map
            // after the session is gone, so it must not be cleared on leaving select.
            _positionByChampionId.Clear();
            _modeConfirmed = false;
        }

        // The mode is re-read from gameflow on entry and on every poll until a supported
        // map confirms it. Capture the generation before the await so a result from a
        // superseded select can't overwrite the current one's mode.
        if (enteredSelect || !_modeConfirmed)
        {
            // Mode confirmation awaits gameflow, and a new entry or Reset can increment
            // _selectGeneration meanwhile. Comparing against this capture drops the stale map.
            var confirmGen = _selectGeneration;
            var fetch = await fetchGameflow(ct).ConfigureAwait(false);
            // A newer entry or reset happened while this fetch was in flight — apply nothing.
            if (confirmGen != _selectGeneration || Phase != ChampSelect.Phase.InSelect) { return; }

            int? mapId = fetch is GameflowFetch.SessionFetch sessionFetch ? sessionFetch.Session.ResolvedMapId : null;
            GameMode = mapId.HasValue
                ? MetaModeRouteResolver.ResolveMetaMode(mapId)
                : MetaModeRoute.SummonersRift;
            // Only maps 11, 12 and 30 confirm the mode. Any other or missing map leaves
            // _modeConfirmed false, so the next poll re-reads gameflow and builds stay suppressed.
            _modeConfirmed = mapId is 11 or 12 or 30;
        }

        var readout = ChampSelectReadout.Resolve(session);
        Stage = readout.Stage;

        // Either team array may be null. Champion IDs of 0 or less and empty positions are
        // skipped, and a repeated champion ID keeps the last position seen.
        foreach (var c in (session.MyTeam ?? Array.Empty<ChampSelectSession.Cell>()).Concat(session.TheirTeam ?? Array.Empty<ChampSelectSession.Cell>()))
        {
            if (c.ChampionId > 0 && !string.IsNullOrEmpty(c.AssignedPosition))
            {
                _positionByChampionId[c.ChampionId] = c.AssignedPosition.ToLowerInvariant();
            }
        }

        EnemyKnown = readout.EnemyKnown;
        // Unknown IDs are dropped, not kept as blanks. EnemyNames can therefore be shorter than
        // the enemy team, and EnemyKeys stays aligned with EnemyNames, not with the team.
        EnemyNames = readout.EnemyKnown
            ? readout.EnemyChampionIds
                .Where(id => id > 0)
                .Select(id => _idToName.TryGetValue(id, out var n) ? n : null)
                .Where(n => n is not null)
                .Select(n => n!)
                .ToList()
            : Array.Empty<string>();
        EnemyKeys = EnemyNames
            .Select(n => _catalog.ByName.TryGetValue(n, out var info) ? info.Id : "")
            .ToList();

        // The server-assigned role is authoritative once known; Unknown falls back to a
        // tag-inferred role below.
        AssignedRole = MetaRoleExtensions.FromLivePosition(readout.AssignedRole);

        // With no resolvable pick, the build and synergy state are cleared. CounterRows and
        // SpellRecs are left as they were, and the _attemptKey throttle is kept.
        if (readout.MyChampionId <= 0 || !_idToName.TryGetValue(readout.MyChampionId, out var myName))
        {
            MyChampionName = null;
            MyChampionKey = null;
            Advice = null;
            _builtForChampRole = null;
            _adviceKey = null;
            SynergyDuo = null;
            SynergyPartnerName = null;
            return;
        }

        // Spell rows and counters belong to the previous champion. They are cleared the moment the
        // name changes, before any new fetch.
        if (MyChampionName != myName)
        {
            CounterRows = Array.Empty<CounterRow>();
            SpellRecs = Array.Empty<EnemySpellRec>();
            _spellState.Reset();
        }

        MyChampionName = myName;
        MyChampionKey = _catalog.ByName.TryGetValue(myName, out var myInfo) ? myInfo.Id : null;

        var (duo, partnerName) = ResolveSynergy(readout, myName, AssignedRole, _idToName, _catalog, _synergyCatalog);
        SynergyDuo = duo;
        SynergyPartnerName = partnerName;

        // This same fallback is repeated in CurrentBuildKey. Both must derive the role
        // identically, or every fresh result would be discarded as out of scope.
        var queryRole = AssignedRole != MetaRole.Unknown
            ? AssignedRole
            : MetaRoleExtensions.Inferred(_catalog.ByName.TryGetValue(myName, out var roleInfo) ? roleInfo.Tags : Array.Empty<string>());
        // Spell recs run before the build-scope check, so they still refresh when builds are
        // unsupported (they also need a confirmed Summoner's Rift).
        UpdateSpellRecs(myName, queryRole, ct);
        // Build and rune emphasis remain mode-specific, but enemy Summoner Spells and synergy do not.
        if (!BuildScopeSupported())
        {
            Advice = null;
            CounterRows = Array.Empty<CounterRow>();
            _adviceKey = null;
            _builtForChampRole = null;
            _attemptKey = null;
            return;
        }

        var cacheKey = BuildCacheKey(myName, GameMode, queryRole);
        // A completed build for this exact scope is kept. Further polls do nothing until the
        // champion, mode or role changes.
        if (_builtForChampRole == cacheKey) { return; }
        // Champion/mode/role changed while a result is still published — purge the
        // old-scope advice synchronously so no consumer renders the prior scope's build
        // until the new fetch lands. The row list gets the same treatment.
        if (_adviceKey is not null && _adviceKey != cacheKey)
        {
            Advice = null;
            CounterRows = Array.Empty<CounterRow>();
            _adviceKey = null;
        }

        // Throttle: don't hammer the source on rapid session updates for the same
        // (champ, role, mode) scope.
        var now = _now();
        // Example: an attempt at 0s for the same key blocks retries until 15s, whatever the poll
        // rate.
        if (_attemptKey == cacheKey && now - _attemptAt < BuildRetryThrottle) { return; }
        _attemptKey = cacheKey;
        _attemptAt = now;

        var query = GameMode == MetaModeRoute.Aram
            ? MetaQuery.Aram
            : MetaQuery.SummonersRift(queryRole, AssignedRole == MetaRole.Unknown);

        // Superseded-generation guard: capture the generation that gated this attempt
        // and discard a superseded result before touching any published state.
        var buildGeneration = _selectGeneration;
        MetaBuildAdvice result;
        try
        {
            result = await _metaBuildProvider.FetchAsync(myName, query, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only release the latch for our exact key — a newer selection's attempt
            // must keep its own throttle state.
            if (_attemptKey == cacheKey) { _attemptKey = null; }
            throw;
        }
        // Either cancellation or a newer entry/reset arrived during the fetch. Release only our
        // own throttle latch so the next poll can retry immediately. Rethrow when cancelled; a
        // generation change returns quietly.
        if (ct.IsCancellationRequested || buildGeneration != _selectGeneration)
        {
            if (_attemptKey == cacheKey) { _attemptKey = null; }
            ct.ThrowIfCancellationRequested();
            return;
        }

        // A result whose scope no longer matches the current selection is discarded.
        if (Phase != ChampSelect.Phase.InSelect || MyChampionName != myName
            || !BuildScopeSupported() || CurrentBuildKey() != cacheKey)
        {
            return;
        }

        // A refresh can degrade only its own section. Preserve the last complete
        // build's counter rows through a counters failure.
        var preservedBuild = _adviceKey == cacheKey ? Advice : null;
        if (result.Result is MetaBuildResult.BuildCase { Build: var build })
        {
            Advice = result;
            _adviceKey = cacheKey;
            // A failed counters section keeps whatever rows are published. Rows are cleared only
            // when no earlier complete build for this key exists to back them.
            if (result.CountersStatus != SectionStatus.Failed)
            {
                CounterRows = build.WeakCounters
                    .Select(c => MapCounterRow(c, _idToName, _catalog))
                    .ToList();
            }
            else if (preservedBuild?.Result is not MetaBuildResult.BuildCase)
            {
                CounterRows = Array.Empty<CounterRow>();
            }

            // The latch is set only on a complete result. An incomplete one leaves the scope open,
            // so a later poll refetches once BuildRetryThrottle has passed.
            if (result.AdviceComplete) { _builtForChampRole = cacheKey; }
        }
        else if (preservedBuild?.Result is not MetaBuildResult.BuildCase)
        {
            Advice = result;
            _adviceKey = cacheKey;
            CounterRows = Array.Empty<CounterRow>();
        }
    }

    /// <summary>Builds are shown only once the mode is confirmed and is Summoner's Rift or ARAM.</summary>
    private bool BuildScopeSupported() =>
        ModeConfirmed
        && (GameMode == MetaModeRoute.SummonersRift || GameMode == MetaModeRoute.Aram);

    /// <summary>The current (champ, mode, role) scope key — the same shape the success
    /// path stores into <see cref="_builtForChampRole"/>, so a build result is checked
    /// against the selection as it stands when the fetch returns.</summary>
    private string? CurrentBuildKey()
    {
        var name = MyChampionName;
        if (name is null) { return null; }
        var role = AssignedRole != MetaRole.Unknown ? AssignedRole : MetaRoleExtensions.Inferred(
            _catalog.ByName.TryGetValue(name, out var c) ? c.Tags : Array.Empty<string>());
        return BuildCacheKey(name, GameMode, role);
    }

    /// <summary>Gameflow snapshot outside champ select: a loading or in-game session
    /// starts the pre-game scouting review, an unreachable client goes offline, anything
    /// else goes idle. Every network fan-out runs as a deferred background task.</summary>
    public async Task HandleNotInSelectAsync(
        Func<CancellationToken, Task<GameflowFetch>> fetchGameflow,
        Func<CancellationToken, Task<string?>> currentSummonerPuuid,
        Func<CancellationToken, Task<string?>> regionCode,
        Func<long, CancellationToken, Task<(string GameName, string TagLine)?>> summonerRiotIdBySummonerId,
        CancellationToken ct = default)
    {
        var fetch = await fetchGameflow(ct).ConfigureAwait(false);
        if (fetch is GameflowFetch.SessionFetch { Session: var s } && s.IsLoadingOrInGame)
        {
            EnterLoadingScreen(s, currentSummonerPuuid, regionCode, summonerRiotIdBySummonerId, ct);
            return;
        }

        if (fetch is GameflowFetch.UnreachableFetch)
        {
            ClearLoadingReview();
            Reset(ChampSelect.Phase.ClientOffline);
        }
        else
        {
            ClearLoadingReview();
            Reset(ChampSelect.Phase.Idle);
        }
    }

    /// <summary>The local client could not be reached. Clears any loading-screen
    /// review state too and goes offline.</summary>
    public void HandleClientUnreachable()
    {
        ClearLoadingReview();
        Reset(ChampSelect.Phase.ClientOffline);
    }

    /// <summary>Toggles one pre-game loading-screen row's expanded flag and, on
    /// first expand, kicks the lazy champion-pool fetch — kept thereafter. Stale tag
    /// results from a superseded review are discarded via <see cref="_tagGeneration"/>
    /// on return.</summary>
    public void ToggleExpanded(int id)
    {
        foreach (var players in new[] { _loadingAllies, _loadingEnemies })
        {
            var idx = players.FindIndex(p => p.Id == id);
            if (idx < 0) { continue; }

            var player = players[idx];
            player.IsExpanded = !player.IsExpanded;
            // Collapsing never cancels an in-flight fetch. Its result still lands on the row.
            if (!player.IsExpanded) { return; }
            UsageTelemetryHooks.Feature(TelemetryFeature.ScoutExpand);

            if (player.Tag is TagState.LoadedState) { return; }
            // A fetch is already pending for this row, so a second expand won't start another.
            if (_tagTasks.ContainsKey(id)) { return; }
            if (player.GameName is null || player.TagLine is null || _loadingRegion is null)
            {
                player.Tag = TagState.Loaded(PlayerTagResult.Unavailable);
                return;
            }

            player.Tag = TagState.Loading;
            var generation = _tagGeneration;
            _tagTasks[id] = RunTagFetchAsync(id, player.GameName, player.TagLine, _loadingRegion, generation);
            return;
        }
    }

    /// <summary>View stopping entirely: invalidate all in-flight background work.</summary>
    public void Stop()
    {
        _loadingGeneration++;
        _tagGeneration++;
        _tagTasks.Clear();
        _spellFanOutStopToken++;
        _selectGeneration++;
        _spellScopeCts?.Cancel();
    }

    internal Task? PendingLoadingFanOut => _loadingFanOutTask;

    internal Task? PendingSpellFanOut => _spellFanOutTask;

    internal Task? PendingTagFetch(int id) => _tagTasks.TryGetValue(id, out var handle) ? handle : null;

    private void EnterLoadingScreen(
        GameflowSession s,
        Func<CancellationToken, Task<string?>> fetchPuuid,
        Func<CancellationToken, Task<string?>> fetchRegion,
        Func<long, CancellationToken, Task<(string GameName, string TagLine)?>> fetchRiotId,
        CancellationToken ct)
    {
        Phase = ChampSelect.Phase.LoadingScreen;

        // Built once per review (cleared only by ClearLoadingReview()) rather than
        // re-derived on every poll, so expanded/tag state stays attached to its player.
        if (_loadingAllies.Count > 0 || _loadingEnemies.Count > 0) { return; }

        var one = s.Data?.TeamOne ?? Array.Empty<GameflowSession.Player>();
        var two = s.Data?.TeamTwo ?? Array.Empty<GameflowSession.Player>();
        // Both teams are empty, so no review starts. The phase has still moved to LoadingScreen.
        if (one.Count == 0 && two.Count == 0) { return; }

        // The generation is bumped before the fan-out starts. A later ClearLoadingReview or Stop
        // increments it and makes this run's Stale() true.
        var generation = ++_loadingGeneration;
        _loadingFanOutTask = RunLoadingFanOutAsync(one, two, s.ResolvedMapId, generation, fetchPuuid, fetchRegion, fetchRiotId, ct);
    }

    private async Task RunLoadingFanOutAsync(
        IReadOnlyList<GameflowSession.Player> one,
        IReadOnlyList<GameflowSession.Player> two,
        int? mapNumber,
        int generation,
        Func<CancellationToken, Task<string?>> fetchPuuid,
        Func<CancellationToken, Task<string?>> fetchRegion,
        Func<long, CancellationToken, Task<(string GameName, string TagLine)?>> fetchRiotId,
        CancellationToken ct)
    {
        try
        {
            await RunLoadingFanOutCoreAsync(one, two, mapNumber, generation, fetchPuuid, fetchRegion, fetchRiotId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    private async Task RunLoadingFanOutCoreAsync(
        IReadOnlyList<GameflowSession.Player> one,
        IReadOnlyList<GameflowSession.Player> two,
        int? mapNumber,
        int generation,
        Func<CancellationToken, Task<string?>> fetchPuuid,
        Func<CancellationToken, Task<string?>> fetchRegion,
        Func<long, CancellationToken, Task<(string GameName, string TagLine)?>> fetchRiotId,
        CancellationToken ct)
    {
        bool Stale() => generation != _loadingGeneration || Phase != ChampSelect.Phase.LoadingScreen;

        // Arena detection (mapId 30): skip the puuid match entirely and show TeamOne
        // directly, with no team identification. Elsewhere an unknown puuid degrades to
        // the TeamOne-first fallback, flagged as unidentified.
        var isArena = mapNumber == 30;
        IsArenaLobby = isArena;

        IReadOnlyList<GameflowSession.Player> myTeam, enemyTeam;
        if (isArena)
        {
            myTeam = one;
            enemyTeam = Array.Empty<GameflowSession.Player>();
            LoadingTeamsIdentified = false;
        }
        else
        {
            var myPuuid = await fetchPuuid(ct).ConfigureAwait(false);
            // A null puuid means unidentified, which is different from "not on TeamOne". In both
            // unidentified cases TeamOne is shown as the allies.
            bool? isCaller = myPuuid is not null ? one.Any(kv => kv.Puuid == myPuuid) : null;
            if (Stale()) { return; }

            LoadingTeamsIdentified = isCaller is not null;

            (myTeam, enemyTeam) = (isCaller ?? true) ? (one, two) : (two, one);
        }

        _loadingAllies = SortedByRole(myTeam, _positionByChampionId).Select((p, i) => Row(i, p)).ToList();
        // Enemy row IDs start at 100, keeping them apart from ally IDs in ToggleExpanded's lookup
        // (this assumes fewer than 100 allies).
        _loadingEnemies = SortedByRole(enemyTeam, _positionByChampionId).Select((p, i) => Row(100 + i, p)).ToList();

        // Stored before the stale check, so ToggleExpanded can use the region even if this run
        // then stops.
        _loadingRegion = await fetchRegion(ct).ConfigureAwait(false);
        if (Stale()) { return; }

        // Riot-ID name pass: rows that arrived without an inline Riot ID are looked up
        // by summoner id before any rank lookup, which needs the Riot ID.
        foreach (var players in new[] { _loadingAllies, _loadingEnemies })
        {
            for (var idx = 0; idx < players.Count; idx++)
            {
                if (Stale()) { return; }

                var player = players[idx];
                if (player.GameName is null
                    && player.SummonerId is { } summonerId)
                {
                    var riot = await fetchRiotId(summonerId, ct).ConfigureAwait(false);
                    if (Stale()) { return; }

                    if (riot is { } v)
                    {
                        player.DisplayName = v.GameName;
                        player.GameName = v.GameName;
                        player.TagLine = v.TagLine;
                    }
                    else
                    {
                        player.Rank = RankState.Unavailable;
                    }
                }
            }
        }

        // Without a region no rank lookup can run. Every row, including any already resolved, is
        // marked unavailable.
        if (_loadingRegion is null)
        {
            MarkAllRanks(RankState.Unavailable);
            return;
        }

        foreach (var players in new[] { _loadingAllies, _loadingEnemies })
        {
            for (var idx = 0; idx < players.Count; idx++)
            {
                if (Stale()) { return; }

                var player = players[idx];
                if (player.GameName is null || player.TagLine is null)
                {
                    player.Rank = RankState.Unavailable;
                    continue;
                }

                var result = await _fetchSoloRank(player.GameName, player.TagLine, _loadingRegion).ConfigureAwait(false);
                if (Stale()) { return; }

                player.Rank = result switch
                {
                    RankFetchResult.RankedResult ranked => RankState.Ranked(ranked.Snapshot),
                    RankFetchResult.UnrankedResult => RankState.Unranked,
                    _ => RankState.Unavailable,
                };

                // Rank requests are spaced 300 ms apart. A cancelled delay throws out and is
                // swallowed by the wrapper.
                await _delay(300, ct).ConfigureAwait(false);
            }
        }
    }

    public static IReadOnlyList<GameflowSession.Player> SortedByRole(
        IReadOnlyList<GameflowSession.Player> players,
        IReadOnlyDictionary<int, string> positionByChampionId) =>
        players
            .Select((p, i) => (Player: p, Index: i))
            .OrderBy(t => t.Player.ChampionId is { } id && positionByChampionId.TryGetValue(id, out var pos) && RoleRank.TryGetValue(pos, out var rank) ? rank : 99)
            .ThenBy(t => t.Index)
            .Select(t => t.Player)
            .ToList();

    private LoadingPlayer Row(int id, GameflowSession.Player player)
    {
        var championName = player.ChampionId is { } cid && _idToName.TryGetValue(cid, out var n) ? n : null;
        return new LoadingPlayer(
            id: id,
            championName: championName,
            championKey: championName is not null && _catalog.ByName.TryGetValue(championName, out var info) ? info.Id : null,
            puuid: player.Puuid,
            summonerId: player.SummonerId,
            displayName: player.DisplayName,
            gameName: player.RiotId?.GameName,
            tagLine: player.RiotId?.TagLine,
            rank: player.SummonerId is not null ? RankState.Loading : RankState.Unavailable);
    }

    private void MarkAllRanks(RankState state)
    {
        foreach (var p in _loadingAllies) { p.Rank = state; }
        foreach (var p in _loadingEnemies) { p.Rank = state; }
    }

    private async Task RunTagFetchAsync(int id, string gameName, string tagLine, string region, int generation)
    {
        var result = await _fetchChampPool(gameName, tagLine, region).ConfigureAwait(false);

        // The handle is removed before the stale check, so a superseded fetch doesn't block a
        // future expand. This can also drop a newer entry with the same ID.
        _tagTasks.Remove(id);
        if (generation != _tagGeneration || Phase != ChampSelect.Phase.LoadingScreen) { return; }

        foreach (var players in new[] { _loadingAllies, _loadingEnemies })
        {
            var idx = players.FindIndex(p => p.Id == id);
            if (idx >= 0) { players[idx].Tag = TagState.Loaded(result); return; }
        }
    }

    private void ClearLoadingReview()
    {
        // When no review is shown this is a no-op. The generation counters are not bumped, so any
        // loading fan-out still running is not invalidated.
        if (_loadingAllies.Count == 0 && _loadingEnemies.Count == 0) { return; }

        _loadingGeneration++;
        _tagGeneration++;
        _tagTasks.Clear();
        _loadingRegion = null;
        _loadingAllies = new List<LoadingPlayer>();
        _loadingEnemies = new List<LoadingPlayer>();
        LoadingTeamsIdentified = false;
        IsArenaLobby = false;
    }

    /// <summary>Bot-lane duo synergy — driven by
    /// <c>readout.BotLanePartnerChampionId</c>, which all-null bot picks can't populate.</summary>
    public static (SynergyDuo? Duo, string? PartnerName) ResolveSynergy(
        ChampSelectReadout r,
        string myName,
        MetaRole assignedRole,
        IReadOnlyDictionary<int, string> idToName,
        ChampionCatalog catalog,
        SynergyCatalog synergyCatalog)
    {
        // A partner ID of 0 or less means no bot-lane partner was readable, so there is no
        // synergy.
        if (r.BotLanePartnerChampionId <= 0) { return (null, null); }
        if (!idToName.TryGetValue(r.BotLanePartnerChampionId, out var partnerName)) { return (null, null); }
        if (!catalog.ByName.TryGetValue(myName, out var my)) { return (null, null); }
        if (!catalog.ByName.TryGetValue(partnerName, out var partner)) { return (null, null); }

        // Duo takes the ADC first and the support second, so the argument order flips with the
        // local role. Any other role yields no synergy.
        var duo = assignedRole switch
        {
            MetaRole.Adc => synergyCatalog.Duo(my.Id, partner.Id),
            MetaRole.Support => synergyCatalog.Duo(partner.Id, my.Id),
            _ => null,
        };

        return duo is null ? (null, null) : (duo, partnerName);
    }

    private void UpdateSpellRecs(string myName, MetaRole role, CancellationToken ct)
    {
        if (!(_modeConfirmed && GameMode == MetaModeRoute.SummonersRift))
        {
            CancelSpellScope();
            SpellRecs = Array.Empty<EnemySpellRec>();
            return;
        }
        if (!EnemyKnown || role == MetaRole.Unknown || EnemyNames.Count == 0)
        {
            CancelSpellScope();
            SpellRecs = Array.Empty<EnemySpellRec>();
            return;
        }

        // A new scope publishes empty spell rows and invalidates the old
        // scope's callbacks even when the enemy team happens to be unchanged.
        var scope = $"{myName}|{role.RawValue()}|sr|{_selectGeneration}";
        if (_spellScopeKey != scope)
        {
            CancelSpellScope();
            _spellState.Reset();
            _spellScopeKey = scope;
        }
        // CancelSpellScope only cancels the source. A fresh linked source is created here once the
        // old one has been cancelled, tied to the caller's token.
        if (_spellScopeCts is null || _spellScopeCts.IsCancellationRequested)
        {
            _spellScopeCts?.Dispose();
            _spellScopeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }
        RebuildSpellRows(myName, role);

        var now = _now();
        // Begin filters out enemies already cached or still in flight (or within their retry
        // window). Only these are fetched.
        var pending = EnemyNames
            .Where(e => _spellState.Begin(SpellRecState.Key(myName, role, e), now))
            .ToList();
        if (pending.Count == 0) { return; }

        var generation = _spellState.Generation;
        var stopToken = _spellFanOutStopToken;
        _spellFanOutTask = RunSpellFanOutAsync(myName, role, pending, generation, stopToken, scope, _spellScopeCts.Token);
    }

    private void CancelSpellScope()
    {
        _spellScopeCts?.Cancel();
        _spellScopeKey = null;
    }

    private async Task RunSpellFanOutAsync(
        string myName, MetaRole role, IReadOnlyList<string> pending, int generation, int stopToken, string scope, CancellationToken ct)
    {
        bool Stale()
        {
            // Each check covers a different invalidation: caller cancellation, Stop, a scope
            // change, and a state reset.
            return ct.IsCancellationRequested
                || stopToken != _spellFanOutStopToken
                || _spellScopeKey != scope
                || generation != _spellState.Generation;
        }
        void ReleasePending(int index)
        {
            // After a state reset the keys belong to a newer generation. Releasing them would
            // clobber the new fan-out's bookkeeping.
            if (generation != _spellState.Generation) { return; }
            foreach (var enemy in pending.Skip(index))
            {
                _spellState.Release(SpellRecState.Key(myName, role, enemy));
            }
        }
        for (var i = 0; i < pending.Count; i++)
        {
            if (Stale())
            {
                ReleasePending(i);
                return;
            }
            var enemy = pending[i];
            var key = SpellRecState.Key(myName, role, enemy);

            SpellRecOutcome outcome;
            try
            {
                outcome = await _spellProvider.FetchSummonerSpellOutcomeAsync(myName, enemy, role, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                ReleasePending(i);
                break;
            }

            if (Stale())
            {
                ReleasePending(i);
                return;
            }

            var completed = outcome switch
            {
                SpellRecOutcome.SpellsCase { Spells: var spells } => _spellState.Complete(key, generation, spells),
                SpellRecOutcome.FailedCase => _spellState.Fail(key, generation, _now() + BuildRetryThrottle),
                _ => _spellState.Complete(key, generation, null),
            };
            if (completed
                && Phase == ChampSelect.Phase.InSelect
                && MyChampionName == myName
                && _spellScopeKey == scope)
            {
                RebuildSpellRows(myName, role);
            }

            try
            {
                await _delay(300, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                ReleasePending(i + 1);
                break;
            }
        }
    }

    private void RebuildSpellRows(string myName, MetaRole role)
    {
        SpellRecs = EnemyNames.Select(enemy =>
        {
            var key = SpellRecState.Key(myName, role, enemy);
            var state = _spellState.TryGetCached(key, out var cached)
                ? cached is { Count: > 0 } ? EnemySpellRec.SpellState.FromSpells(cached) : EnemySpellRec.SpellState.Unavailable
                : _spellState.IsRetrying(key) ? EnemySpellRec.SpellState.Retrying : EnemySpellRec.SpellState.Loading;
            return new EnemySpellRec(enemy, enemy, _catalog.ByName.TryGetValue(enemy, out var info) ? info.Id : null, state);
        }).ToList();
    }

    /// <summary><paramref name="gameMode"/> and <paramref name="role"/> are part of the
    /// cache key; ARAM keys ignore the role.</summary>
    public static string BuildCacheKey(string championName, MetaModeRoute gameMode, MetaRole role) =>
        gameMode == MetaModeRoute.Aram
            ? $"{championName}|aram"
            : $"{championName}|{role.RawValue()}";

    public static CounterRow MapCounterRow(CounterEntry entry, IReadOnlyDictionary<int, string> idToName,
        ChampionCatalog catalog)
    {
        // An unknown ID falls back to the provider's own name. The key is null if the catalog
        // doesn't know that name either.
        var name = idToName.TryGetValue(entry.ChampionId, out var n) ? n : entry.ChampionName;
        var key = catalog.ByName.TryGetValue(name, out var info) ? info.Id : null;
        return new CounterRow(entry.ChampionId, name, key, entry.WinRate);
    }

    private void Reset(Phase phase)
    {
        // Always bumps the generation and cancels spell work, whatever the target phase.
        if (Phase != phase) { Phase = phase; }
        GameMode = MetaModeRoute.SummonersRift;
        _modeConfirmed = false;
        // Invalidates any pending build/spell result.
        _selectGeneration++;
        CancelSpellScope();
        Stage = phase == ChampSelect.Phase.ClientOffline ? ChampSelectStage.ClientOffline : ChampSelectStage.ChampSelect;
        // Idle keeps the champion, enemies and advice published. Only going offline wipes them and
        // the loading review.
        if (phase != ChampSelect.Phase.ClientOffline)
        {
            return;
        }

        MyChampionName = null;
        MyChampionKey = null;
        AssignedRole = MetaRole.Unknown;
        EnemyNames = Array.Empty<string>();
        EnemyKeys = Array.Empty<string>();
        EnemyKnown = false;
        Advice = null;
        _builtForChampRole = null;
        _adviceKey = null;
        _attemptKey = null;
        CounterRows = Array.Empty<CounterRow>();
        SpellRecs = Array.Empty<EnemySpellRec>();
        _spellState.Reset();
        SynergyDuo = null;
        SynergyPartnerName = null;
        ClearLoadingReview();
    }
}
