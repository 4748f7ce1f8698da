/*
 * Keeps the combo list for the local player's champion in step with the live-game snapshots passed
 * to HandleAsync. A null snapshot clears all state. Otherwise the player is resolved. Modes
 * outside Summoner's Rift mark the champion as handled with no combos. On the Rift, a role comes
 * from the live position or, failing that, from catalog tags, and then the provider is asked.
 * _fetchedChampion stops refetching once a champion's combos arrive, and _lastAttempt spaces
 * attempts at least 15 seconds apart.
 */
using SelroTro.Domain.Builds;
using SelroTro.Domain.Combos;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.LiveClient;

namespace SelroTro.Domain.Live;

/// <summary>Live combo fetch/cache engine for one champion and role.</summary>
public sealed class ComboOverlayEngine
{
    private readonly IComboProvider _provider;
    private readonly Func<DateTimeOffset> _now;
    private string? _fetchedChampion;
    private DateTimeOffset? _lastAttempt;
    private ChampionCatalog _catalog = ChampionCatalog.Empty;

    /// <summary>Create a combo engine.</summary>
    public ComboOverlayEngine(IComboProvider? provider = null, Func<DateTimeOffset>? now = null)
    {
        _provider = provider ?? new OpggComboProvider();
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Current combo set, or null when unavailable.</summary>
    public IReadOnlyList<ChampionCombo>? Combos { get; private set; }

    /// <summary>Current champion, or null outside live games.</summary>
    public string? Champion { get; private set; }

    /// <summary>True while live snapshot drives the panel.</summary>
    public bool InGame { get; private set; }

    /// <summary>Champion catalog for role inference.</summary>
    public void SetChampionCatalog(ChampionCatalog catalog) => _catalog = catalog;

    /// <summary>Apply one foreground snapshot.</summary>
    public async Task HandleAsync(AllGameData? snap)
    {
        if (snap is null)
        {
            InGame = false;
            Combos = null;
            Champion = null;
            // Clearing both lets the next game fetch at once, even for the same champion, with no
            // throttle wait.
            _fetchedChampion = null;
            _lastAttempt = null;
            return;
        }

        InGame = true;
        var self = ResolvedSelf.Resolve(snap);
        if (self is null || _fetchedChampion == self.ChampionName)
        {
            return;
        }

        // Off the Rift route, _fetchedChampion is still set, so later snapshots for this champion
        // return before reaching the mode check again.
        if (MetaModeRouteResolver.ResolveMetaMode(snap.GameData.GameMode, snap.GameData.MapNumber)
            is not MetaModeRoute.SummonersRiftRoute)
        {
            Combos = null;
            Champion = self.ChampionName;
            _fetchedChampion = self.ChampionName;
            return;
        }

        var inferredFromPosition = MetaRoleExtensions.FromLivePosition(self.Position);
        var effectiveRole = inferredFromPosition;
        if (effectiveRole == MetaRole.Unknown)
        {
            var tags = _catalog.ByName.TryGetValue(self.ChampionName, out var catalogEntry)
                ? catalogEntry.Tags
                : Array.Empty<string>();
            effectiveRole = MetaRoleExtensions.Inferred(tags);
        }

        if (effectiveRole == MetaRole.Unknown)
        {
            return;
        }

        // For example, an attempt at 10:00:00 that returned null blocks retries until 10:00:15.
        if (_lastAttempt is { } last
            && _now() - last < TimeSpan.FromSeconds(15))
        {
            return;
        }

        _lastAttempt = _now();
        var fetchedFor = self.ChampionName;
        // roleInferred is true exactly when the position gave Unknown and catalog tags supplied
        // the role.
        var combos = await _provider.FetchCombosAsync(
                fetchedFor,
                MetaQuery.SummonersRift(effectiveRole, roleInferred: effectiveRole != inferredFromPosition))
            .ConfigureAwait(false);

        // A null snapshot handled during the await clears InGame, so the late result is dropped
        // rather than repopulating a finished game.
        if (!InGame)
        {
            return;
        }

        // A null result leaves _fetchedChampion unset, so a later snapshot retries once the
        // throttle window passes.
        if (combos is not null)
        {
            Combos = combos;
            Champion = fetchedFor;
            _fetchedChampion = fetchedFor;
        }
    }
}
