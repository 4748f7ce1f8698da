using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Economy;
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Live;

/// <summary>Feeds BuildWidget's counter advisory and the lane matchup for every snapshot tick</summary>
public sealed class MatchupOverlayEngine
{
    private readonly IMatchupBuildProvider _matchupProvider;
    private readonly CounterBuildEngine _engine = new();
    private readonly CounterRules _rules;
    private readonly Func<DateTimeOffset> _now;
    private readonly GoldSpentTracker _tracker = new(null);
    private ChampionCatalog _catalog = ChampionCatalog.Empty;
    /// <summary>
    /// Set only by a complete build case; once it matches the current key no more fetches run for
    /// that combo.
    /// </summary>
    private string? _matchupKey;
    /// <summary>
    /// Key the shown Matchup belongs to, so stale advice can be dropped when the combo changes.
    /// </summary>
    private string? _matchupAdviceKey;
    /// <summary>
    /// Latest combo seen on a tick; compared after the await to discard a result for an older
    /// combo.
    /// </summary>
    private string? _currentKey;
    /// <summary>
    /// Bumped at every game end so a fetch started in a previous game cannot write into the next.
    /// </summary>
    private int _gameGeneration;
    private string? _lastMatchupAttemptKey;
    private DateTimeOffset? _lastMatchupAttempt;

    public MatchupOverlayEngine(IMatchupBuildProvider? matchupProvider = null, CounterRules? rules = null,
        Func<DateTimeOffset>? now = null)
    {
        _matchupProvider = matchupProvider ?? new OpggMatchupProvider();
        _rules = rules ?? new CounterRulesLoader().Load();
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The latest LoL-patch stamp</summary>
    public string Version { get; private set; } = "";

    /// <summary>Item IDs the resolved self currently owns</summary>
    public IReadOnlySet<int> Owned { get; private set; } = new HashSet<int>();

    public CounterBuildAdvice? Advice { get; private set; }

    /// <summary>The interactive matchup row (loaded build cases + recommended item build + ID-slot paste-set)</summary>
    public MatchupAdvice? Matchup { get; private set; }

    /// <summary>The counter rules the engine consults</summary>
    public CounterRules Rules => _rules;

    /// <summary>Rules-driven threat flags for the user's allies</summary>
    public ThreatProfile? AllyThreat { get; private set; }

    /// <summary>Rules-driven threat flags for the enemies</summary>
    public ThreatProfile? EnemyThreat { get; private set; }

    /// <summary>Why no matchup fetch ran for the current lane (null when a fetch could run or no role is known)</summary>
    public string? LanerNote { get; private set; }

    /// <summary>Interactive matchup row loaded-build payload — non-null only when the matchup result is a build case</summary>
    public (MetaBuild Build, MatchupExtras Extras)? MatchupBuild
        => Matchup?.Result is MatchupResult.BuildCase c ? (c.Build, c.Extras) : null;

    /// <summary>The unavailable reason when the matchup result is unavailable; otherwise falls back to LanerNote</summary>
    public string? MatchupNote => Matchup?.Result is MatchupResult.UnavailableCase u ? u.Reason : LanerNote;

    /// <summary>Feed the engine a champion-catalog snapshot</summary>
    public void SetChampionCatalog(ChampionCatalog catalog)
    {
        _catalog = catalog;
        Version = catalog.Patch;
    }

    public ItemCatalog ItemCatalog { get; private set; } = ItemCatalog.Empty;

    /// <summary>Feed the engine an item-catalog snapshot (parity with SetChampionCatalog)</summary>
    public void SetItemCatalog(ItemCatalog catalog) => ItemCatalog = catalog;

    public Task HandleAsync(AllGameData? snap) => HandleAsync(snap, CancellationToken.None);

    /// <summary>Recompute the counter advisory and lane matchup for the latest snapshot tick; clears state at game-end</summary>
    public async Task HandleAsync(AllGameData? snap, CancellationToken ct)
    {
        if (snap is null)
        {
            // Clearing the keys and the attempt stamp lets the first combo of the next game fetch
            // at once.
            Advice = null; Matchup = null; _matchupKey = null; _matchupAdviceKey = null; _currentKey = null; _gameGeneration++;
            _lastMatchupAttemptKey = null;
            _lastMatchupAttempt = null;
            Owned = new HashSet<int>();
            AllyThreat = null; EnemyThreat = null; LanerNote = null;
            return;
        }

        // Advice is recomputed on every tick, even when no self resolves.
        Advice = _engine.Recommend(snap.AllPlayers, ResolvedSelf.Resolve(snap), _catalog, _rules, snap.GameData.GameMode);
        ResolvedSelf? you = ResolvedSelf.Resolve(snap);
        // Without a self the previous Owned and threat profiles are kept rather than cleared.
        if (you is null) return;
        Owned = you.OwnedItemIDs;
        AllyThreat = _engine.ComputeThreatProfile(snap.AllPlayers.Where(p => p.Team == you.Team).ToList(), _catalog, _rules);
        EnemyThreat = _engine.ComputeThreatProfile(snap.AllPlayers.Where(p => p.Team != you.Team).ToList(), _catalog, _rules);

        // non-SR routes get NO counter matchup fetch (it's a Summoner's-Rift lane fetch) — checked after
        // advice/threats so the always-on advice paths above still run
        if (MetaModeRouteResolver.ResolveMetaMode(snap.GameData.GameMode, snap.GameData.MapNumber) is not MetaModeRoute.SummonersRiftRoute) return;

        MetaRole role = you.Position.FromLivePosition();
        GoldSpentTracker.LaneMatchupResult matchup = _tracker.LaneMatchup(you, snap.AllPlayers);
        // The laner is null when no lane opponent is found; only a known role gets the explanatory
        // note.
        if (role == MetaRole.Unknown || matchup.LanerChampion is not { } activeLaner)
        {
            // an unknown role or a missing lane opponent skips the fetch and only updates the note
            LanerNote = role == MetaRole.Unknown ? null : "no lane opponent identified";
            return;
        }
        LanerNote = null;

        // (self, laner, lane) key — a new combination forces the matchup re-fetch below
        string key = $"{you.ChampionName}|{activeLaner}|{role.RawValue()}";
        _currentKey = key;
        if (_matchupKey == key) return; // already done for this lane-opponent combo
        // Retries of the same combo are held back for 15 seconds after the last attempt, whatever
        // its outcome.
        if (_lastMatchupAttemptKey == key && _lastMatchupAttempt is { } attempt
            && _now() - attempt < TimeSpan.FromSeconds(15)) return;

        // Advice for another combo is cleared before the fetch so it is never shown against the
        // new opponent.
        if (_matchupAdviceKey is not null && _matchupAdviceKey != key)
        {
            Matchup = null;
            _matchupAdviceKey = null;
        }

        _lastMatchupAttemptKey = key;
        _lastMatchupAttempt = _now();
        // Captured before the await and compared afterwards to detect a game end during the fetch.
        int generation = _gameGeneration;
        MatchupAdvice result;
        try
        {
            result = await _matchupProvider.FetchMatchupAsync(you.ChampionName, activeLaner, role, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled attempt does not count toward the 15-second cooldown, so the next tick
            // may retry immediately.
            _lastMatchupAttemptKey = null;
            throw;
        }
        if (ct.IsCancellationRequested)
        {
            // Only cleared if no newer attempt has taken over the key in the meantime.
            if (_lastMatchupAttemptKey == key) _lastMatchupAttemptKey = null;
            ct.ThrowIfCancellationRequested();
        }
        // The game ended or the lane combo changed during the fetch, so this result is dropped.
        if (generation != _gameGeneration || _currentKey != key)
        {
            return;
        }
        // A failed or unavailable result never replaces a build case already shown for the same
        // combo.
        if (result.Result is not MatchupResult.BuildCase
            && Matchup?.Result is MatchupResult.BuildCase
            && _matchupAdviceKey == key)
        {
            return;
        }
        Matchup = result;
        _matchupAdviceKey = key;
        // only a COMPLETE case freezes the pair — a case whose build fetch failed stays re-fetchable
        if (result.Result is MatchupResult.BuildCase && result.AdviceComplete) _matchupKey = key;
    }
}
