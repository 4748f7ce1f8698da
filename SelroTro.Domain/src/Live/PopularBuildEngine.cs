using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Live;

/// <summary>Feeds BuildWidget's "Popular" line - the fetched meta build for the in-game champion - once per self</summary>
public sealed class PopularBuildEngine
{
    private readonly IMetaBuildProvider _provider;
    private readonly Func<DateTimeOffset> _now;
    private ChampionCatalog _catalog = ChampionCatalog.Empty;
    /// <summary>
    /// Set by a complete build case or a fixed unavailable advice; while it matches the self no
    /// more fetches run.
    /// </summary>
    private string? _builtForChampion;
    /// <summary>
    /// Champion the current Advice belongs to, used to protect a build case from a later non-build
    /// result.
    /// </summary>
    private string? _adviceFor;
    /// <summary>
    /// Bumped on every game end so an in-flight fetch from an earlier game is discarded.
    /// </summary>
    private int _gameGeneration;
    private string? _selfChampion;
    private DateTimeOffset? _lastAttempt;

    public PopularBuildEngine(IMetaBuildProvider? provider = null, Func<DateTimeOffset>? now = null)
    {
        _provider = provider ?? new OpggMetaBuildProvider();
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public MetaBuildAdvice? Advice { get; private set; }

    /// <summary>The latest LoL-patch stamp</summary>
    public string Version { get; private set; } = "";

    /// <summary>The in-game champion the Advice was rolled for (null when not in a game)</summary>
    public string? CurrentChampion => _selfChampion;

    /// <summary>True while live game snapshots are being fed</summary>
    public bool InGame { get; private set; }

    public IReadOnlySet<int> Owned { get; private set; } = new HashSet<int>();

    public ItemCatalog ItemCatalog { get; private set; } = ItemCatalog.Empty;

    /// <summary>Feed the engine a champion-catalog snapshot</summary>
    public void SetChampionCatalog(ChampionCatalog catalog)
    {
        _catalog = catalog;
        Version = catalog.Patch;
    }

    /// <summary>Feed the engine an item-catalog snapshot (parity with SetChampionCatalog)</summary>
    public void SetItemCatalog(ItemCatalog catalog) => ItemCatalog = catalog;

    public Task HandleAsync(AllGameData? snap) => HandleAsync(snap, CancellationToken.None);

    public async Task HandleAsync(AllGameData? snap, CancellationToken ct)
    {
        if (snap is null)
        {
            // The attempt stamp is cleared too, so the next game's first fetch is not blocked by
            // the cooldown.
            InGame = false; Advice = null; _adviceFor = null; _builtForChampion = null; _lastAttempt = null; _gameGeneration++; _selfChampion = null;
            Owned = new HashSet<int>();
            return;
        }

        // InGame turns true for any snapshot, even one where no self resolves.
        InGame = true;
        ResolvedSelf? me = ResolvedSelf.Resolve(snap);
        if (me is null) return;
        _selfChampion = me.ChampionName;
        Owned = me.OwnedItemIDs;

        if (_builtForChampion == me.ChampionName) return;
        // route the meta query by mode; Arena and unsupported modes get a fixed unavailable advice
        MetaQuery query;
        switch (MetaModeRouteResolver.ResolveMetaMode(snap.GameData.GameMode, snap.GameData.MapNumber))
        {
            case MetaModeRoute.AramRoute:
                query = MetaQuery.Aram;
                break;
            case MetaModeRoute.SummonersRiftRoute:
                // An unknown champion yields no tags and so an Unknown role, which the query marks
                // as not role-specific.
                _catalog.ByName.TryGetValue(me.ChampionName, out ChampionInfo? info);
                IReadOnlyList<string> tags = info?.Tags ?? Array.Empty<string>();
                MetaRole role = tags.Inferred();
                query = MetaQuery.SummonersRift(role, role != MetaRole.Unknown);
                break;
            case MetaModeRoute.ArenaRoute:
                // Arena exposes no direct-champion meta query — no fetch
                Advice = MetaBuildAdvice.Unavailable("popular build: Arena not supported");
                _builtForChampion = me.ChampionName;
                return;
            case MetaModeRoute.UnsupportedRoute unsupported:
                Advice = MetaBuildAdvice.Unavailable("popular build: " + unsupported.Label + " not supported");
                _builtForChampion = me.ChampionName;
                return;
            // Any other route leaves Advice untouched and fetches nothing.
            default:
                return;
        }
        // A single cooldown across champions: any attempt in the last 15 seconds holds back the
        // fetch, even for a new champion.
        if (_lastAttempt is { } attempt && _now() - attempt < TimeSpan.FromSeconds(15)) return;
        // Kept so a cancelled fetch can restore the previous stamp and not consume the cooldown.
        var previousAttempt = _lastAttempt;
        _lastAttempt = _now();
        string fetchedFor = me.ChampionName;
        int generation = _gameGeneration;
        MetaBuildAdvice result;
        try
        {
            result = await _provider.FetchAsync(fetchedFor, query, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _lastAttempt = previousAttempt;
            throw;
        }
        if (ct.IsCancellationRequested)
        {
            _lastAttempt = previousAttempt;
            ct.ThrowIfCancellationRequested();
        }
        // Dropped if the game ended, a new game began, or the self changed champion during the
        // fetch.
        if (!InGame || generation != _gameGeneration || _selfChampion != fetchedFor) return;
        // a non-build result never clobbers a build-case advice of the SAME champion
        if (result.Result is not MetaBuildResult.BuildCase
            && Advice?.Result is MetaBuildResult.BuildCase
            && _adviceFor == fetchedFor) return;
        Advice = result;
        _adviceFor = fetchedFor;
        // only a COMPLETE case freezes the per-champion build — a partial case stays replaceable by a later fetch
        if (result.Result is MetaBuildResult.BuildCase && result.AdviceComplete) _builtForChampion = fetchedFor;
    }
}
