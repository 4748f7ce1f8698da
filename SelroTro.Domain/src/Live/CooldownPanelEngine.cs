/*
 * Tracks enemy summoner-spell and ultimate cooldowns during a live game and exposes them as
 * EnemyRow records for the panel. Handle applies each snapshot under _sync, refreshing the enemy
 * list, the ARAM and ability-haste mode, and the tracker's clock. MarkCell and MarkUlt toggle
 * timers keyed by enemy index and slot, where 0 and 1 are the summoner spells and 2 is the
 * ultimate, then rebuild Rows. Ult data loads asynchronously once per champion, using the catalog
 * id and patch. A failed load removes its request mark so a later snapshot can retry.
 */
using System.Text.Json;
using SelroTro.Domain.Builds;
using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.LiveClient;
using SelroTro.Domain.Telemetry;

namespace SelroTro.Domain.Live;

/// <summary>Summoner cooldowns, ultimate cooldowns, and enemy pill rows.</summary>
public sealed partial class CooldownPanelEngine : IDisposable
{
    private readonly SummonerCooldowns _cooldowns;
    private bool _isAram;
    private EnemyAbilityHaste.Mode _ahMode;
    private readonly UltCooldownsLoader _ultLoader = new();
    private readonly CooldownTracker _tracker = new();
    private readonly object _sync = new();
    /// <summary>
    /// Takedown count per enemy index from the previous snapshot; WatchResetUlts compares against
    /// it to spot a new takedown.
    /// </summary>
    private readonly Dictionary<int, int> _lastTakedowns = [];
    private readonly Dictionary<string, UltInfo> _ults = [];
    /// <summary>
    /// Champions whose ult load is in flight or has finished; only a thrown load removes its name.
    /// </summary>
    private readonly HashSet<string> _requestedChamps = [];
    private ChampionCatalog _catalog = ChampionCatalog.Empty;
    private IReadOnlyList<LivePlayer> _enemies = Array.Empty<LivePlayer>();
    /// <summary>
    /// Kept across snapshots, so a snapshot where self can't be resolved still filters by the last
    /// known team; while empty, no enemies are listed.
    /// </summary>
    private string _youTeam = "";

    /// <summary>Enemy pill rows for the panel.</summary>
    public IReadOnlyList<EnemyRow> Rows { get; private set; } = Array.Empty<EnemyRow>();

    /// <summary>Current data dragon version.</summary>
    public string Version { get; private set; } = "";

    /// <summary>Create panel engine.</summary>
    public CooldownPanelEngine(SummonerCooldowns? cooldowns = null)
    {
        _cooldowns = cooldowns ?? new SummonerCooldownsLoader().Load();
    }

    /// <summary>True while wired to a live game.</summary>
    public bool InGame { get; private set; }

    /// <summary>Latest snapshot game time in seconds.</summary>
    public double LastGameTime { get; private set; }

    /// <summary>True when panel has rows to show.</summary>
    public bool CooldownsReady => InGame && Rows.Count > 0;

    /// <summary>Champion catalog for ult loads.</summary>
    public void SetChampionCatalog(ChampionCatalog catalog)
    {
        lock (_sync)
        {
            _catalog = catalog;
            Version = catalog.Patch;
        }
    }

    /// <summary>Apply one snapshot on background thread.</summary>
    public void Handle(AllGameData? snap)
    {
        lock (_sync)
        {
            HandleCore(snap);
        }
    }

    private void HandleCore(AllGameData? snap)
    {
        if (snap is null)
        {
            InGame = false;
            _enemies = Array.Empty<LivePlayer>();
            Rows = Array.Empty<EnemyRow>();
            LastGameTime = 0;
            _lastTakedowns.Clear();
            _tracker.FlushAll();
            return;
        }

        // A non-positive game time hides the rows but keeps enemies, takedown baselines and
        // tracked timers, unlike a null snapshot, which flushes them all.
        if (snap.GameData.GameTime <= 0)
        {
            InGame = false;
            Rows = Array.Empty<EnemyRow>();
            LastGameTime = 0;
            return;
        }

        InGame = true;
        LastGameTime = snap.GameData.GameTime;
        _isAram = snap.GameData.MapNumber == 12;
        _ahMode = EnemyAbilityHaste.ResolveMode(snap.GameData.GameMode, snap.GameData.MapNumber);
        _tracker.Observe(snap.GameData.GameTime);

        var self = ResolvedSelf.Resolve(snap);
        if (self is not null)
        {
            _youTeam = self.Team;
        }

        // Enemies are every player whose team differs from the local player's, in AllPlayers
        // order; that order defines the indices MarkCell and MarkUlt take.
        _enemies = string.IsNullOrEmpty(_youTeam)
            ? Array.Empty<LivePlayer>()
            : snap.AllPlayers.Where(p => p.Team != _youTeam).ToList();

        if (UltCooldownsGate.UltCooldownsEnabled)
        {
            // Resets are checked before rows are rebuilt, so a cleared ult timer disappears in the
            // same snapshot.
            WatchResetUlts(snap.GameData.GameTime);
            FetchMissingUltCooldowns();
        }

        RebuildRows(snap.GameData.GameTime);
    }

    /// <summary>Toggle summoner spell cooldown.</summary>
    public void MarkCell(int enemy, int slot)
    {
        lock (_sync)
        {
            if (enemy < 0 || enemy >= _enemies.Count)
            {
                return;
            }

            var player = _enemies[enemy];
            var spellOneKey = player.SummonerSpells?.SummonerSpellOne?.SpellKey;
            var spellTwoKey = player.SummonerSpells?.SummonerSpellTwo?.SpellKey;
            // Any slot other than 0 picks the second spell, while the tracker key keeps the slot
            // exactly as passed.
            var spellKey = slot != 0
                ? spellTwoKey
                : spellOneKey;
            if (spellKey is null)
            {
                return;
            }

            // A null result means no cooldown is known for this spell, so nothing is toggled and
            // no telemetry is sent.
            var seconds = _cooldowns.EffectiveCd(
                spellKey,
                player.Items,
                LastGameTime,
                player.Level,
                _isAram);
            if (seconds is null)
            {
                return;
            }

            _tracker.Toggle(new CooldownTracker.Key(enemy, slot), LastGameTime, seconds.Value);
            UsageTelemetryHooks.Feature(TelemetryFeature.SpellTracker);
            RebuildRows(LastGameTime);
        }
    }

    /// <summary>Toggle ultimate cooldown.</summary>
    public void MarkUlt(int enemy)
    {
        lock (_sync)
        {
            if (enemy < 0 || enemy >= _enemies.Count)
            {
                return;
            }

            var player = _enemies[enemy];
            var assumedHaste = EnemyAbilityHaste.Assumed(
                player.ChampionName,
                player.Items.Select(item => item.ItemId).ToList(),
                _ahMode);
            // A champion whose ult data hasn't loaded yet, or an enemy with no level, leaves the
            // ult untouched.
            if (!_ults.TryGetValue(player.ChampionName, out var ult) || player.Level is not int level)
            {
                return;
            }

            var seconds = ult.ConservativeCd(level, assumedHaste);
            if (seconds is null)
            {
                return;
            }

            // Slot 2 is reserved for the ultimate, keeping it apart from spell slots 0 and 1 under
            // the same enemy index.
            _tracker.Toggle(new CooldownTracker.Key(enemy, 2), LastGameTime, seconds.Value);
            RebuildRows(LastGameTime);
        }
    }

    private void WatchResetUlts(double now)
    {
        for (var i = 0; i < _enemies.Count; i++)
        {
            var player = _enemies[i];
            var takedowns = player.Scores?.Takedowns ?? 0;
            // The first snapshot for an index only records a baseline. For example, 3 takedowns
            // before and 4 now clears a running ult timer for a reset champion.
            if (UltInfo.ResetsOnTakedown(player.ChampionName)
                && _lastTakedowns.TryGetValue(i, out var previous)
                && takedowns > previous)
            {
                var key = new CooldownTracker.Key(i, 2);
                // Only a running timer is cleared; an idle ult is left as is.
                if (_tracker.Remaining(key, now) is not null)
                {
                    _tracker.Clear(key);
                }
            }

            // Stored for every enemy, including champions without resets, so the baseline exists
            // if the index later maps to one.
            _lastTakedowns[i] = takedowns;
        }
    }

    private void FetchMissingUltCooldowns()
    {
        foreach (var player in _enemies)
        {
            var name = player.ChampionName;
            if (_ults.ContainsKey(name) || _requestedChamps.Contains(name))
            {
                continue;
            }

            if (!_catalog.ByName.TryGetValue(name, out var info) || string.IsNullOrEmpty(info.Id))
            {
                continue;
            }

            // Version stays empty until SetChampionCatalog supplies a patch, so no load starts
            // before then.
            if (string.IsNullOrEmpty(Version))
            {
                continue;
            }

            // Marked before launching, so snapshots that arrive while the load runs don't start a
            // duplicate.
            _requestedChamps.Add(name);
            // Not awaited; FetchUltAsync catches its own exceptions, so nothing surfaces here.
            _ = FetchUltAsync(name, info.Id, Version);
        }
    }

    private async Task FetchUltAsync(string name, string championId, string version)
    {
        try
        {
            var ult = await _ultLoader.LoadAsync(championId, version).ConfigureAwait(false);
            // A null result keeps the name in _requestedChamps, so this champion is not requested
            // again.
            if (ult is null)
            {
                return;
            }

            // The continuation may resume on another thread, so the lock guards _ults and the
            // rebuild against Handle and the Mark calls.
            lock (_sync)
            {
                _ults[name] = ult;
                RebuildRows(LastGameTime);
            }
        }
        catch
        {
            lock (_sync)
            {
                _requestedChamps.Remove(name);
            }
        }
    }

    private void AddSpellCell(List<SpellCell> cells, int enemy, int slot, LiveSummonerSpell? spell, double now)
    {
        var key = spell?.SpellKey;
        if (key is null)
        {
            return;
        }

        // Spells missing from the cooldown table still get a cell, flagged as untrackable.
        var trackable = _cooldowns.Spells.ContainsKey(key);
        cells.Add(new SpellCell(
            slot,
            key,
            _tracker.Remaining(new CooldownTracker.Key(enemy, slot), now),
            trackable));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _ultLoader.Dispose();
    }

    /// <summary>Spell cell state for UI bind.</summary>
    public sealed record SpellCell(int Id, string SpellKey, double? Remaining, bool Trackable)
    {
        /// <summary>The slot <see cref="MarkCell"/> takes: 0 for the first summoner spell, 1 for the second.</summary>
        public int Slot => Id;

        public CellKind Kind => CellKind.Spell;

        /// <summary>Summoner-spell cells are all "spell"; <see cref="SpellType"/> says which.</summary>
        public string AbilityId => "spell";

        /// <summary>The summoner spell's key, e.g. "SummonerFlash".</summary>
        public string SpellType => SpellKey;

        /// <summary>Seconds left; null while the spell is up (or untracked).</summary>
        public double? CdRemaining => Remaining;

        /// <summary>Full while up, dimmed while on cooldown, faint when it cannot be tracked.</summary>
        public double Opacity => !Trackable ? UntrackableOpacity : Remaining is null ? 1.0 : CoolingOpacity;

        /// <summary>The spell's Data Dragon icon for the catalog patch; null until a patch is known.</summary>
        public string? IconUrl { get; init; }
    }

    /// <summary>
    /// Opacities SpellCell.Opacity uses for a cell on cooldown and for one that can't be tracked.
    /// </summary>
    public const double CoolingOpacity = 0.55;
    public const double UntrackableOpacity = 0.35;

    /// <summary>What a cooldown cell tracks.</summary>
    public enum CellKind
    {
        Spell,
        Ultimate,
    }

    /// <summary>Ult cell state for UI bind.</summary>
    public sealed record UltCell(string SpellId, double? Remaining, bool Trackable, bool Available)
    {
        public CellKind Kind => CellKind.Ultimate;
    }

    /// <summary>One enemy row for pill layout.</summary>
    public sealed record EnemyRow(int Id, string ChampKey, UltCell? Ult, IReadOnlyList<SpellCell> Spells);
}
