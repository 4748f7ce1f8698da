/*
 * Polls a ChampSelectEngine and several optional live sources and turns what they report into
 * bindable labels, lists and flags for the live tab. A background-priority dispatcher timer calls
 * Refresh every 400 ms while the window is shown. Each pass copies the engine's scalar state, then
 * runs the section refreshers in a fixed order, because the draft slots read the team rows and
 * draft actions built earlier in the same pass. Several sections keep a cache key (a catalog
 * counter, the patch, a source object or a joined string) and skip rebuilding when it is
 * unchanged, so repeated polls of the same state raise no change notifications. The workspace's
 * CatalogsChanged event bumps the shared counter those keys include, and Dispose stops the timer
 * and removes that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleNia.Windows.ChampSelect;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Live;
using SelroTro.Domain.League;
using SelroTro.Domain.Localization;
using SelroTro.Domain.PlayerTags;
using SelroTro.Domain.Ranked;
using SelroTro.Domain.Synergy;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

public sealed class LiveTabViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared by every instance and passed by reference to StartupTrace.EndTick on each refresh;
    /// what it records is decided there.
    /// </summary>
    private static int s_traceFirstRefresh;
    private readonly ChampSelectEngine _engine;
    /// <summary>
    /// Asked on every refresh whether a game is running; the answer feeds LiveTabLadder.Resolve
    /// together with the engine's phase.
    /// </summary>
    private readonly Func<bool> _inGameProvider;
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

    /// <summary>
    /// Rebuilt only when the engine's stage changes (see _orderedStage), so the card list is not
    /// replaced on every tick.
    /// </summary>
    private IReadOnlyList<LiveCard> _cardOrder = Array.Empty<LiveCard>();
    private IReadOnlyList<ItemGroup> _buildGroups = Array.Empty<ItemGroup>();

    public RelayCommand<int?> ToggleExpandedCommand { get; }
    public RelayCommand<TeamEntry> OpenTeamMemberCommand { get; }
    public RelayCommand CloseStudyCommand { get; }

    private readonly PublicWorkspaceViewModel? _workspace;
    /// <summary>
    /// Optional delegates for the in-game guide, overlay switch, team and roster; each is invoked
    /// per refresh, and an absent InGame, Team or Roster delegate makes its section show a
    /// not-connected or empty state.
    /// </summary>
    private readonly LiveSources? _sources;

    /// <summary>The in-app study workspace the team rows open into.</summary>
    public PublicWorkspaceViewModel? Workspace => _workspace;

    /// <summary>The draft actions (lane opponent choice), when wired.</summary>
    public DraftActionsViewModel? Actions { get; }
    /// <summary>
    /// Supplies the latest draft observation; both the slot rows and the draft clock ignore it
    /// unless its Generation equals the engine's DraftGeneration.
    /// </summary>
    private readonly Func<DraftObservation?>? _observation;

    private bool _studyOpen;

    /// <summary>The dashboard/study toggle: one surface, two modes.</summary>
    public bool StudyOpen
    {
        get => _studyOpen;
        private set
        {
            // Both Show* flags are derived from this value, so they are re-raised only when it
            // actually changes.
            if (SetProperty(ref _studyOpen, value))
            {
                OnPropertyChanged(nameof(ShowDashboardBody));
                OnPropertyChanged(nameof(ShowStudyBody));
            }
        }
    }

    public bool ShowDashboardBody => !StudyOpen;
    public bool ShowStudyBody => StudyOpen;

    /// <summary>
    /// Only the engine and the in-game probe are required; without a workspace the team rows cannot
    /// open and champion lookups find nothing, and without sources the in-game, team and roster
    /// sections show their not-connected or empty states.
    /// </summary>
    public LiveTabViewModel(
        ChampSelectEngine engine,
        Func<bool> inGameProvider,
        PublicWorkspaceViewModel? workspace = null,
        LiveSources? sources = null,
        DraftActionsViewModel? actions = null,
        Func<DraftObservation?>? observation = null)
    {
        _engine = engine;
        _observation = observation;
        Actions = actions;
        _inGameProvider = inGameProvider;
        _workspace = workspace;
        _sources = sources;
        // The handler bumps _catalogVersion; Dispose removes it again so the workspace does not
        // keep this view model reachable through the event.
        if (_workspace != null) _workspace.CatalogsChanged += OnCatalogsChanged;
        OpenTeamMemberCommand = new RelayCommand<TeamEntry>(e =>
        {
            // Rows whose champion was not resolved (CanOpen false, no name) are ignored, as is
            // every click when no workspace was given.
            if (e is { CanOpen: true, ChampionName: { } name } && _workspace != null)
            {
                // The click opens the in-app study surface.
                _workspace.OpenFromLive(name, e.Mode, e.Role);
                StudyOpen = true;
            }
        });
        CloseStudyCommand = new RelayCommand(() => StudyOpen = false);
        // Background priority puts the poll behind input and rendering on the dispatcher, and the
        // ticks run on the UI thread, the same thread as the bindings.
        _refreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        _refreshTimer.Tick += (_, _) => Refresh();

        // One synchronous pass gives the bindings real values before the view appears; polling
        // itself starts only in OnWindowShown.
        Refresh();
        ToggleExpandedCommand = new RelayCommand<int?>(id =>
        {
            // A null id from the view is ignored; otherwise the engine toggles that row and the
            // refresh runs at once instead of waiting up to 400 ms for the next tick.
            if (id is { } cellId)
            {
                _engine.ToggleExpanded(cellId);
                Refresh();
            }
        });
    }

    public void OnWindowShown()
    {
        // Refreshing before Start shows the current state immediately rather than after the first
        // 400 ms interval.
        Refresh();
        _refreshTimer.Start();
    }

    public void OnWindowHidden()
    {
        // While hidden nothing polls; the next OnWindowShown catches up with one immediate
        // refresh.
        _refreshTimer.Stop();
    }

    public IReadOnlyList<LiveCard> CardOrder
    {
        get => _cardOrder;
        private set => SetProperty(ref _cardOrder, value);
    }

    public IReadOnlyList<ItemGroup> BuildGroups
    {
        get => _buildGroups;
        // HasBuildGroups follows the list's count, so it is re-raised only when a different list
        // is stored.
        private set { if (SetProperty(ref _buildGroups, value)) OnPropertyChanged(nameof(HasBuildGroups)); }
    }

    public bool HasBuildGroups => BuildGroups.Count > 0;

    private string _runeEmptyText = RiftLocalization.T("Loading popular runes…");
    public string RuneEmptyText
    {
        get => _runeEmptyText;
        private set => SetProperty(ref _runeEmptyText, value);
    }

    private RuneSection? _runeDisplay;
    public RuneSection? RuneDisplay
    {
        get => _runeDisplay;
        private set { if (SetProperty(ref _runeDisplay, value)) OnPropertyChanged(nameof(HasRuneDisplay)); }
    }
    public bool HasRuneDisplay => RuneDisplay is not null;

    private int _catalogVersion;
    /// <summary>
    /// Starts at -1 while _catalogVersion starts at 0, so the first RefreshPresentation always
    /// builds, even when the advice is still null and the reference check alone would match.
    /// </summary>
    private int _presentedCatalogVersion = -1;
    private object? _presentedAdvice;

    private void OnCatalogsChanged()
    {
        // The counter is only a cache key, so a spurious bump just costs one recompute.
        _catalogVersion++;
    }

    /// <summary>The user's own presented build + runes. Recomputed only when the
    /// engine's evidence OBJECT or the catalogs change, not on every 400 ms refresh.</summary>
    private void RefreshPresentation()
    {
        var advice = _engine.Advice;
        // Both keys must match to skip: a new advice object or any catalog bump forces a rebuild,
        // while the same object seen again on later ticks returns here.
        if (_presentedCatalogVersion == _catalogVersion && ReferenceEquals(advice, _presentedAdvice))
            return;
        _presentedCatalogVersion = _catalogVersion;
        _presentedAdvice = advice;

        // Without a workspace, items and patch are null and runes fall back to RuneCatalog.Empty;
        // every other result clears both sections so an earlier champion's build does not stay on
        // screen.
        if (advice?.Result is MetaBuildResult.BuildCase built)
        {
            var items = _workspace?.Items;
            var runes = _workspace?.Runes ?? RuneCatalog.Empty;
            BuildGroups = BuildPresentation.Groups(built.Build, new HashSet<int>(), items, _workspace?.Patch);
            RuneDisplay = BuildPresentation.Runes(built.Build.RunePage, runes, DomainText.RuneCaption(built.Build.RunePage));
        }
        else
        {
            BuildGroups = Array.Empty<ItemGroup>();
            RuneDisplay = null;
        }

        // The empty-state text follows the result: an unavailable result shows its reason, a build
        // without a rune page says so, and null advice or any other result reads as still loading.
        RuneEmptyText = (advice?.Result) switch
        {
            MetaBuildResult.UnavailableCase u => DomainText.Reason(u.Reason),
            MetaBuildResult.BuildCase => RiftLocalization.T("This source gave no rune page."),
            _ => RiftLocalization.T("Loading popular runes…"),
        };
    }

    private bool _inGameConnected;
    public bool InGameConnected
    {
        get => _inGameConnected;
        private set => SetProperty(ref _inGameConnected, value);
    }

    private string _inGameHint = "";
    public string InGameHint
    {
        get => _inGameHint;
        private set => SetProperty(ref _inGameHint, value);
    }

    private string _inGameTitle = RiftLocalization.T("In game");
    public string InGameTitle
    {
        get => _inGameTitle;
        private set => SetProperty(ref _inGameTitle, value);
    }

    private string? _inGameMessage;
    public string? InGameMessage
    {
        get => _inGameMessage;
        private set { if (SetProperty(ref _inGameMessage, value)) OnPropertyChanged(nameof(HasInGameMessage)); }
    }

    public bool HasInGameMessage => InGameMessage != null;

    private string? _inGameSubtitle;
    public string? InGameSubtitle
    {
        get => _inGameSubtitle;
        private set => SetProperty(ref _inGameSubtitle, value);
    }

    private string? _inGameSource;
    public string? InGameSource
    {
        get => _inGameSource;
        private set => SetProperty(ref _inGameSource, value);
    }

    private string? _inGameNote;
    public string? InGameNote
    {
        get => _inGameNote;
        private set => SetProperty(ref _inGameNote, value);
    }

    private IReadOnlyList<ItemGroup> _inGameGroups = Array.Empty<ItemGroup>();
    public IReadOnlyList<ItemGroup> InGameGroups
    {
        get => _inGameGroups;
        private set => SetProperty(ref _inGameGroups, value);
    }

    private RuneSection? _inGameRunes;
    public RuneSection? InGameRunes
    {
        get => _inGameRunes;
        private set { if (SetProperty(ref _inGameRunes, value)) OnPropertyChanged(nameof(HasInGameRunes)); }
    }
    public bool HasInGameRunes => InGameRunes is not null;

    /// <summary>Gates <see cref="RefreshInGame"/>: a converged frame (equal snapshot, same
    /// catalogs and patch) is skipped. NOT a reference gate: the provider rebuilds the
    /// snapshot each call, so the same state still arrives as a new instance.</summary>
    private (InGameSnapshot? Snap, int Catalog, ItemCatalog? Items, RuneCatalog? Runes, string? Patch)? _lastInGame;

    private void RefreshInGame()
    {
        // The overlay counts as enabled unless its delegate exists and returns false; a missing
        // delegate yields null, which is not false.
        var showInGame = _sources?.OverlayEnabled?.Invoke() != false;
        InGameHint = showInGame
            ? RiftLocalization.T("Hold Tab in game to see your panels.")
            : RiftLocalization.T("The in-game panels are turned off.");

        var ig = _sources?.InGame?.Invoke();
        // Connected means the InGame delegate was supplied, not that it returned a snapshot; a
        // connected source returning null lands in the Waiting message below.
        InGameConnected = _sources?.InGame != null;
        if (!InGameConnected)
        {
            InGameTitle = RiftLocalization.T("In game");
            InGameMessage = RiftLocalization.T("The in-game guide is not connected yet. Study any champion's build from the library.");
            InGameNote = InGameSource = InGameSubtitle = null;
            InGamePortraitUrl = null;
            InGameGroups = Array.Empty<ItemGroup>();
            InGameRunes = null;
            // Dropping the gate here makes the first snapshot after a reconnect rebuild
            // everything, even if it equals the last one seen.
            _lastInGame = null;
            return;
        }

        var items = _workspace?.Items;
        var runes = _workspace?.Runes;
        var patch = _workspace?.Patch;
        // The skip needs a non-null snapshot equal to the previous one plus the same catalog
        // counter, the same item and rune catalog objects and the same patch text; a null snapshot
        // is never skipped.
        if (ig is not null
            && _lastInGame is { } prev
            && Equals(prev.Snap, ig) && prev.Catalog == _catalogVersion
            && ReferenceEquals(prev.Items, items) && ReferenceEquals(prev.Runes, runes)
            && string.Equals(prev.Patch, patch, StringComparison.Ordinal))
            return;
        _lastInGame = (ig, _catalogVersion, items, runes, patch);

        // Clearing first means every early return in the switch below leaves no build, runes or
        // captions from an earlier frame.
        InGameGroups = Array.Empty<ItemGroup>();
        InGameRunes = null;
        InGameSubtitle = InGameNote = InGameSource = null;
        InGameTitle = ig?.Champion is { } champion ? GameText.Champion(champion) : RiftLocalization.T("In game");
        // The snapshot's own patch is preferred over the workspace's; there is no portrait when
        // there is no champion or the catalog has no alias for it.
        InGamePortraitUrl = ig?.Champion is { } p && AliasOf(p) is { } alias
            ? DDragonAssets.ChampionPortrait(ig.Patch ?? patch, alias)
            : null;

        // Each listed state sets its message and returns; any other state falls through to the
        // build check.
        switch (ig?.State)
        {
            case null:
            case InGameGuideState.Waiting:
                InGameMessage = RiftLocalization.T("Waiting for your champion…");
                return;
            case InGameGuideState.Loading:
                InGameMessage = RiftLocalization.T("Loading the popular build…");
                return;
            case InGameGuideState.UnsupportedMode:
                InGameMessage = RiftLocalization.T("No build guide for this game mode.");
                return;
            case InGameGuideState.Unavailable:
                // ig cannot be null here: a null snapshot gives a null State, which the first case
                // takes.
                InGameMessage = ig!.Advice?.Result is MetaBuildResult.UnavailableCase unavailable
                    ? DomainText.Reason(unavailable.Reason)
                    : RiftLocalization.T("Popular build unavailable.");
                return;
            case InGameGuideState.UnavailableRetrying:
                InGameMessage = RiftLocalization.T("Popular build unavailable · retrying");
                return;
        }

        // A state that reaches this point still needs a BuildCase result; anything else shows the
        // generic unavailable message.
        if (ig!.Advice?.Result is not MetaBuildResult.BuildCase built)
        {
            InGameMessage = RiftLocalization.T("Popular build unavailable.");
            return;
        }
        InGameMessage = null;
        var runeCatalog = _workspace?.Runes ?? RuneCatalog.Empty;
        // Items and patch come from the snapshot when it carries them, else from the workspace;
        // runes come from the workspace catalog or the empty one.
        InGameGroups = BuildPresentation.Groups(built.Build, new HashSet<int>(),
            ig.Items ?? _workspace?.Items, ig.Patch ?? _workspace?.Patch);
        InGameRunes = BuildPresentation.Runes(built.Build.RunePage, runeCatalog, DomainText.RuneCaption(built.Build.RunePage));
        var pill = DomainText.ChampSelectBuildPill(ig.Advice);
        // With a pill the source reads as the pill and the freshness joined by " · "; without one,
        // freshness alone.
        InGameSource = pill is null
            ? BuildPresentation.FreshnessText(ig.Advice!.Freshness)
            : $"{pill} · {BuildPresentation.FreshnessText(ig.Advice!.Freshness)}";
        // No lane line is shown when the role is unknown.
        InGameSubtitle = ig.Role == MetaRole.Unknown ? null : RiftLocalization.T("Typical lane: {0}", DomainText.Role(ig.Role));
        InGameNote = RiftLocalization.T("Popular build. Item order is not adapted to your game.");
    }

    private string? _myChampionPortraitUrl;
    public string? MyChampionPortraitUrl
    {
        get => _myChampionPortraitUrl;
        private set => SetProperty(ref _myChampionPortraitUrl, value);
    }

    private string? _inGamePortraitUrl;
    public string? InGamePortraitUrl
    {
        get => _inGamePortraitUrl;
        private set => SetProperty(ref _inGamePortraitUrl, value);
    }

    private IReadOnlyList<DraftSlot> _allySlots = Array.Empty<DraftSlot>();
    public IReadOnlyList<DraftSlot> AllySlots
    {
        get => _allySlots;
        private set { if (SetProperty(ref _allySlots, value)) OnPropertyChanged(nameof(HasAllySlots)); }
    }

    public bool HasAllySlots => AllySlots.Count > 0;

    private IReadOnlyList<DraftSlot> _enemySlots = Array.Empty<DraftSlot>();
    public IReadOnlyList<DraftSlot> EnemySlots
    {
        get => _enemySlots;
        private set { if (SetProperty(ref _enemySlots, value)) OnPropertyChanged(nameof(HasEnemySlots)); }
    }

    public bool HasEnemySlots => EnemySlots.Count > 0;

    /// <summary>The ally picks as openable team rows, in the team's order.</summary>
    public IReadOnlyList<TeamEntry> TeamEntries
    {
        get => _teamEntries;
        private set { if (SetProperty(ref _teamEntries, value)) OnPropertyChanged(nameof(HasTeamEntries)); }
    }

    public bool HasTeamEntries => TeamEntries.Count > 0;

    private IReadOnlyList<TeamEntry> _teamEntries = Array.Empty<TeamEntry>();

    /// <summary>The rows of the last built team, keyed by cell id.</summary>
    private Dictionary<int, TeamEntry> _teamByCell = new();

    private void RefreshTeam()
    {
        // Team rows exist only in live champ select, so State must already be resolved in this
        // pass; any other state, a missing source or a team with no allies clears them.
        var team = State == LiveTabState.ChampSelect ? _sources?.Team?.Invoke() : null;
        if (team is null || team.Allies.Count == 0)
        {
            // Replacing only a non-empty list avoids a change notification on every idle tick; the
            // cell lookup is emptied either way so SlotFor attaches no stale rows.
            if (TeamEntries.Count > 0) TeamEntries = Array.Empty<TeamEntry>();
            _teamByCell.Clear();
            return;
        }
        var catalog = _workspace?.Catalog;
        var loading = _workspace?.IsCatalogLoading == true;
        var entries = new List<TeamEntry>();
        var lookup = new Dictionary<int, TeamEntry>();
        foreach (var pick in team.Allies)
        {
            // The pick carries the champion's numeric id; the name comes from the catalog.
            string? name = null, alias = null;
            if (catalog != null)
            {
                // Linear scan of the catalog for each pick; the first entry whose numeric id
                // matches wins.
                foreach (var kv in catalog.ByName)
                    if (kv.Value.NumericId is { } nid && nid == pick.ChampionNumericId)
                    {
                        name = kv.Key;
                        alias = kv.Value.Id;
                        break;
                    }
            }
            // Lanes are shown only on Summoner's Rift. In other modes the role text is empty, which lets
            // SlotFor fall back to the cell's assigned lane.
            var role = team.Mode == StudyMode.SummonersRift
                ? pick.Role == MetaRole.Unknown ? RiftLocalization.T("Position unknown") : DomainText.Role(pick.Role)
                : "";
            // An unresolved champion gives a row that cannot open, titled by whether the catalog
            // is still loading; a resolved one carries the localized title, the catalog name and a
            // portrait.
            lookup[pick.CellId] = name is null
                ? new TeamEntry(loading ? RiftLocalization.T("Loading champion…") : RiftLocalization.T("Champion unavailable"), role, false, null, team.Mode, pick.Role, null)
                : new TeamEntry(GameText.Champion(name), role, true, name, team.Mode, pick.Role,
                    DDragonAssets.ChampionPortrait(_workspace?.Patch, alias));
            entries.Add(lookup[pick.CellId]);
        }
        // SlotFor uses this cell-id lookup to attach study entries to ally tiles.
        _teamByCell = lookup;
        // TeamEntry is a record, so an unchanged team compares equal and keeps the existing list
        // instance; RefreshSlots compares TeamEntries by reference and would otherwise rebuild on
        // every tick.
        if (!entries.SequenceEqual(TeamEntries)) TeamEntries = entries;
    }

    (string Name, string Alias)? ChampionById(int id)
    {
        var catalog = _workspace?.Catalog;
        if (catalog == null || id <= 0) return null;
        if (!ReferenceEquals(catalog, _idMapCatalog))
        {
            var map = new Dictionary<int, (string, string)>();
            foreach (var kv in catalog.ByName)
                if (kv.Value.NumericId is { } nid && nid > 0) map[nid] = (kv.Key, kv.Value.Id);
            _idMap = map;
            _idMapCatalog = catalog;
        }
        return _idMap.TryGetValue(id, out var hit) ? hit : null;
    }
    private Dictionary<int, (string Name, string Alias)> _idMap = new();

    /// <summary>The catalog id for a champion name — DDragon asset calls want the
    /// upstream id (MonkeyKing, not WuKong).</summary>
    private string? AliasOf(string championName)
        => _workspace?.Catalog.ByName.TryGetValue(championName, out var info) == true && !string.IsNullOrEmpty(info.Id)
            ? info.Id : null;

    /// <summary>
    /// Turns the cell's assigned position into a localized lane label, or null when it maps to an
    /// unknown role.
    /// </summary>
    private static string? LaneOf(ChampSelectSession.Cell cell)
    {
        var role = MetaRoleExtensions.FromLivePosition(cell.AssignedPosition);
        return role != MetaRole.Unknown ? DomainText.Role(role) : null;
    }

    /// <summary>
    /// Builds one draft tile: allies (allowHover true) show hovers, lanes and study entries, while
    /// enemies (allowHover false) show only locked picks and the lane-opponent choice.
    /// </summary>
    private DraftSlot SlotFor(ChampSelectSession.Cell cell, bool isLocal, bool allowHover)
    {
        var lane = LaneOf(cell);
        var you = RiftLocalization.T("You");
        var subtitle = isLocal ? you : "";
        // A locked pick wins over a hover, and a hover intent counts only for allies and only when
        // positive. Example: ChampionId 0 and intent 42 give championId 42 shown as Hovering for
        // an ally, but 0 for the same cell on the enemy side.
        var locked = cell.ChampionId > 0;
        var championId = locked
            ? cell.ChampionId
            : allowHover && cell.ChampionPickIntentId is int intent && intent > 0 ? intent : 0;
        // Nothing picked: allies read "Picking…" with their lane, enemies read "?" and "Not
        // revealed"; IsUnknown is set in both cases.
        if (championId <= 0)
            return new DraftSlot(
                allowHover ? RiftLocalization.T("Picking…") : RiftLocalization.T("?"),
                allowHover ? subtitle : RiftLocalization.T("Not revealed"),
                null, isLocal, true, null, null, allowHover ? lane : null);

        // Locked allies read "Locked", locked enemies "Revealed" and hovers "Hovering"; the local
        // player's state gets the "You" prefix.
        var state = locked
            ? (allowHover ? RiftLocalization.T("Locked") : RiftLocalization.T("Revealed"))
            : RiftLocalization.T("Hovering");
        subtitle = isLocal ? RiftLocalization.T("You · {0}", state) : state;

        // An id missing from the catalog keeps the state subtitle but shows a loading or
        // unavailable title and no portrait.
        if (ChampionById(championId) is not { } champ)
            return new DraftSlot(
                _workspace?.IsCatalogLoading == true ? RiftLocalization.T("Loading champion…") : RiftLocalization.T("Champion unavailable"),
                subtitle, null, isLocal, false, null, null, allowHover ? lane : null);

        var portrait = DDragonAssets.ChampionPortrait(_workspace?.Patch, champ.Alias);
        var name = GameText.Champion(championId, champ.Name);
        if (allowHover)
        {
            // A study entry is attached only to a locked teammate other than you whose team row is
            // openable and names the same champion, so a row still describing another champion is
            // not offered.
            var entry = locked && !isLocal && _teamByCell.TryGetValue(cell.CellId, out var known)
                        && known.CanOpen && string.Equals(known.ChampionName, champ.Name, StringComparison.Ordinal)
                ? known
                : null;
            // The team row's subtitle is its lane text on Summoner's Rift and empty elsewhere, so
            // the cell's assigned lane is used when it is empty.
            var entryLane = entry?.Subtitle;
            return new DraftSlot(name, subtitle, portrait, isLocal, false, entry, null,
                string.IsNullOrEmpty(entryLane) ? lane : entryLane);
        }

        var actions = Actions;
        // An enemy tile becomes choosable only when it is locked and the actions allow choosing
        // and list this champion; the one already chosen is relabeled "Lane opponent".
        var opponent = locked && actions != null && actions.CanChooseOpponent && actions.OpponentChoices.Contains(champ.Name)
            ? champ.Name
            : null;
        if (opponent != null && string.Equals(actions!.Opponent, champ.Name, StringComparison.Ordinal))
            subtitle = RiftLocalization.T("Lane opponent");
        // Enemy tiles carry no IsYou flag, lane or study entry.
        return new DraftSlot(name, subtitle, portrait, false, false, null, opponent, null);
    }

    /// <summary>The started draft's ally and enemy rows (cell order, "?" blanks up to five):
    /// portrait, champion, lane, local/hover/locked state.</summary>
    private void RefreshSlots()
    {
        var obs = State == LiveTabState.ChampSelect ? _observation?.Invoke() : null;
        // The generation check stops an observation from an earlier draft from drawing rows into
        // the current one; arena lobbies get no draft rows.
        if (obs is null || obs.Generation != _engine.DraftGeneration || _engine.IsArenaLobby)
        {
            _lastSlots = null;
            if (AllySlots.Count > 0) AllySlots = Array.Empty<DraftSlot>();
            if (EnemySlots.Count > 0) EnemySlots = Array.Empty<DraftSlot>();
            return;
        }
        var patch = _workspace?.Patch;
        var actions = Actions;
        // Folds in what SlotFor reads besides the observation: team cell ids and the opponent
        // choice. Example: cells 0,1,2, choosing allowed, opponent Zed and choices Zed and Ahri
        // give "0,1,2|1Zed|Zed,Ahri".
        var extra = string.Join(",", _teamByCell.Keys) + "|"
                    + (actions == null
                        ? ""
                        : (actions.CanChooseOpponent ? "1" : "0") + actions.Opponent + "|" + string.Join(",", actions.OpponentChoices));
        // All must match to skip: the same observation object, catalog counter, patch, extra key
        // and TeamEntries instance.
        if (_lastSlots is { } prev
            && ReferenceEquals(prev.Observation, obs) && prev.Catalog == _catalogVersion
            && string.Equals(prev.Patch, patch, StringComparison.Ordinal)
            && _lastSlotsExtra == extra && ReferenceEquals(_lastSlotsTeam, TeamEntries))
            return;
        _lastSlots = (obs, _catalogVersion, patch);
        _lastSlotsExtra = extra;
        _lastSlotsTeam = TeamEntries;

        var session = obs.Session;
        // Cells are sorted by cell id, the local player is found by LocalPlayerCellId, and a null
        // team counts as empty.
        var allies = (session.MyTeam ?? Array.Empty<ChampSelectSession.Cell>())
            .OrderBy(c => c.CellId)
            .Select(c => SlotFor(c, c.CellId == session.LocalPlayerCellId, true))
            .ToList();
        // Allies are padded to five only when at least one ally cell exists, so an empty draft
        // keeps HasAllySlots false. Example: three ally cells give three tiles plus two "?"
        // blanks.
        if (allies.Count > 0)
            while (allies.Count < 5)
                allies.Add(new DraftSlot(RiftLocalization.T("?"), "", null, false, true, null, null, null));
        AllySlots = allies;

        var enemies = (session.TheirTeam ?? Array.Empty<ChampSelectSession.Cell>())
            .OrderBy(c => c.CellId)
            .Select(c => SlotFor(c, false, false))
            .ToList();
        // Enemies are always padded, so a hidden enemy team still shows five "Not revealed"
        // blanks.
        while (enemies.Count < 5)
            enemies.Add(new DraftSlot(RiftLocalization.T("?"), RiftLocalization.T("Not revealed"), null, false, true, null, null, null));
        EnemySlots = enemies;
    }

    /// <summary>The session clock — recomputed each refresh; the cards bind the settled
    /// reading, notified only when it changes.</summary>
    public string DraftTimerText => _draftTimer.Text;
    public string DraftTimerCaption => _draftTimer.Caption;
    public bool DraftTimerHasValue => _draftTimer.HasValue;

    private void RefreshDraftTimer()
    {
        // The clock is recomputed on every tick, even outside champ select, because the reading
        // depends on the current time; DraftTimerDisplay gets inDraft false when the observation
        // is absent or from another draft.
        var obs = _observation?.Invoke();
        bool inDraft = State == LiveTabState.ChampSelect
                       && obs is not null && obs.Generation == _engine.DraftGeneration;
        var timer = obs?.Session.Timer;
        var reading = DraftTimerDisplay.Compute(
            inDraft,
            timer?.AdjustedTimeLeftInPhase,
            timer?.IsInfinite,
            timer?.InternalNowInEpochMs,
            obs?.At ?? default,
            DateTimeOffset.UtcNow);
        // The three bound properties are raised only when the reading differs from the last one,
        // so an unchanged clock causes no re-render.
        if (reading == _draftTimer) return;
        _draftTimer = reading;
        OnPropertyChanged(nameof(DraftTimerText));
        OnPropertyChanged(nameof(DraftTimerCaption));
        OnPropertyChanged(nameof(DraftTimerHasValue));
    }

    /// <summary>
    /// Holds the previous observation object, catalog counter and patch; null forces the next
    /// RefreshSlots to rebuild.
    /// </summary>
    private (DraftObservation Observation, int Catalog, string? Patch)? _lastSlots;
    /// <summary>
    /// The catalog object _idMap was built from; a different instance makes ChampionById rebuild
    /// the map.
    /// </summary>
    private ChampionCatalog? _idMapCatalog;
    private string _lastSlotsExtra = "";
    private IReadOnlyList<TeamEntry>? _lastSlotsTeam;

    private void RefreshMyPortrait()
    {
        // Alias for asset URLs (Kai'Sa → KaiSa); the engine's key when the catalog has none.
        string? alias = null;
        var name = _engine.MyChampionName;
        if (name != null)
            alias = _workspace?.Catalog.ByName.TryGetValue(name, out var info) == true && !string.IsNullOrEmpty(info.Id)
                ? info.Id
                : _engine.MyChampionKey;
        MyChampionPortraitUrl = DDragonAssets.ChampionPortrait(_workspace?.Patch, alias);
    }

    /// <summary>In-game roster sides (your team first) — lobby-card rows built from the
    /// roster snapshot's players.</summary>
    public IReadOnlyList<DraftSlot> InGameAllies
    {
        get => _inGameAllies;
        private set => SetProperty(ref _inGameAllies, value);
    }

    public IReadOnlyList<DraftSlot> InGameEnemies
    {
        get => _inGameEnemies;
        private set => SetProperty(ref _inGameEnemies, value);
    }

    private IReadOnlyList<DraftSlot> _inGameAllies = Array.Empty<DraftSlot>();
    private IReadOnlyList<DraftSlot> _inGameEnemies = Array.Empty<DraftSlot>();
    private DraftTimerReading _draftTimer = DraftTimerReading.Unknown;

    public string InGameAlliesTitle
    {
        get => _inGameAlliesTitle;
        private set => SetProperty(ref _inGameAlliesTitle, value);
    }

    public string InGameEnemiesTitle
    {
        get => _inGameEnemiesTitle;
        private set => SetProperty(ref _inGameEnemiesTitle, value);
    }

    private string _inGameAlliesTitle = RiftLocalization.T("BLUE SIDE");
    private string _inGameEnemiesTitle = RiftLocalization.T("RED SIDE");

    private bool _hasInGameRoster;
    public bool HasInGameRoster
    {
        get => _hasInGameRoster;
        private set { if (SetProperty(ref _hasInGameRoster, value)) OnPropertyChanged(nameof(HasNoInGameRoster)); }
    }

    public bool HasNoInGameRoster => !HasInGameRoster;

    public string InGameRosterNote
    {
        get => _inGameRosterNote;
        private set => SetProperty(ref _inGameRosterNote, value);
    }

    private string _inGameRosterNote = RiftLocalization.T("The player list is not available yet.");

    /// <summary>The in-game roster rows' cache key (catalog, patch + per-player
    /// champion/team/you) — the same roster arrives again on every poll, and rebuilding
    /// the cards each time re-renders the dashboard.</summary>
    private string? _lastRosterKey;

    private void RefreshInGameRoster()
    {
        var snap = _sources?.Roster?.Invoke();
        var patch = _workspace?.Patch;
        if (snap is null || snap.Players.Count == 0)
        {
            // An absent roster source says it is not connected; a connected one with no
            // players says the list is not available yet.
            if (_lastRosterKey != null || HasInGameRoster)
            {
                _lastRosterKey = null;
                InGameAllies = InGameEnemies = Array.Empty<DraftSlot>();
                HasInGameRoster = false;
            }
            InGameRosterNote = _sources?.Roster == null
                ? RiftLocalization.T("The player list is not connected yet.")
                : RiftLocalization.T("The player list is not available yet.");
            return;
        }
        // Example: Ahri on ORDER as you and Zed on team T, with catalog counter 3, give
        // "Ahri|ORDER|True;Zed|T|False#3#" followed by the patch; any change of champion, team,
        // you flag, catalog or patch alters the key.
        var key = string.Join(";", snap.Players.Select(p => $"{p.Champion}|{p.Team}|{p.IsYou}")) + $"#{_catalogVersion}#{patch}";
        if (key == _lastRosterKey) return; // same roster as the last poll
        _lastRosterKey = key;
        // Your side is the team of the player flagged IsYou; no such player, or one without a
        // team, leaves it null.
        string? mine = snap.Players.FirstOrDefault(p => p.IsYou) is { Team: { } t } ? t : null;
        // Split by your team; without a match, ORDER is shown first as the blue side.
        DraftSlot Row(RosterPlayer p)
        {
            string? portrait = null;
            // A portrait is looked up only when the catalog knows the champion name; otherwise the
            // row has none.
            if (_workspace?.Catalog.ByName.TryGetValue(p.Champion, out var info) == true)
                portrait = DDragonAssets.ChampionPortrait(patch, info.Id);
            return new DraftSlot(
                GameText.Champion(p.Champion),
                p.IsYou ? RiftLocalization.T("You") : "",
                portrait, p.IsYou, false, null, null, null);
        }
        var sideA = mine ?? "ORDER";
        // Every player whose Team differs from the chosen side, including one with a null team,
        // lands in the enemy column.
        InGameAllies = snap.Players.Where(p => p.Team == sideA).Select(Row).ToList();
        InGameEnemies = snap.Players.Where(p => p.Team != sideA).Select(Row).ToList();
        InGameAlliesTitle = mine == null ? RiftLocalization.T("BLUE SIDE") : RiftLocalization.T("YOUR TEAM");
        InGameEnemiesTitle = mine == null ? RiftLocalization.T("RED SIDE") : RiftLocalization.T("ENEMY TEAM");
        HasInGameRoster = true;
        InGameRosterNote = mine == null
            ? RiftLocalization.T("From the latest in-game snapshot. Your champion could not be matched, so sides are shown by color.")
            : RiftLocalization.T("From the latest in-game snapshot.");
    }

    private LiveTabState _state;
    /// <summary>Drives the dashboard/loading/in-game-wait/idle shell — resolved from the
    /// engine's phase and the in-game probe.</summary>
    public LiveTabState State
    {
        get => _state;
        private set
        {
            // Each Show* flag tests one state, so all four are re-raised together whenever the
            // state changes.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(ShowChampSelectDashboard));
                OnPropertyChanged(nameof(ShowLoadingReview));
                OnPropertyChanged(nameof(ShowInGameWaiting));
                OnPropertyChanged(nameof(ShowIdle));
            }
        }
    }

    /// <summary>The dashboard is one live page, so it stays up after champ select too, from the
    /// persisted draft.</summary>
    public bool ShowChampSelectDashboard => State is LiveTabState.ChampSelect or LiveTabState.PersistedChampSelect;
    public bool ShowLoadingReview => State == LiveTabState.LoadingReview;
    public bool ShowInGameWaiting => State == LiveTabState.InGameWaiting;
    public bool ShowIdle => State == LiveTabState.Idle;

    private Phase _phase;
    public Phase Phase
    {
        get => _phase;
        private set
        {
            // Both connection texts are computed from Phase; any phase other than Connecting and
            // ClientOffline reads as connected.
            if (SetProperty(ref _phase, value))
            {
                OnPropertyChanged(nameof(ConnectionTitle));
                OnPropertyChanged(nameof(ConnectionSubtitle));
            }
        }
    }

    public string ConnectionTitle => Phase switch
    {
        Phase.Connecting => RiftLocalization.T("Connecting…"),
        Phase.ClientOffline => RiftLocalization.T("League not running"),
        _ => RiftLocalization.T("Connected — waiting"),
    };

    public string ConnectionSubtitle => Phase switch
    {
        Phase.Connecting => RiftLocalization.T("Looking for the League client…"),
        Phase.ClientOffline => RiftLocalization.T("Open the League client to see live runes and builds here."),
        _ => RiftLocalization.T("Your runes and build will appear here in champ select and in-game."),
    };

    private string? _myChampionName;
    public string? MyChampionName
    {
        get => _myChampionName;
        private set => SetProperty(ref _myChampionName, value);
    }

    private string _assignedRoleLabel = "";
    public string AssignedRoleLabel
    {
        get => _assignedRoleLabel;
        private set => SetProperty(ref _assignedRoleLabel, value);
    }

    private string _buildStatusLine = "";
    public string BuildStatusLine
    {
        get => _buildStatusLine;
        private set => SetProperty(ref _buildStatusLine, value);
    }

    private string? _runePageSummary;
    public string? RunePageSummary
    {
        get => _runePageSummary;
        private set => SetProperty(ref _runePageSummary, value);
    }

    private bool _hasAdvice;
    public bool HasAdvice
    {
        get => _hasAdvice;
        private set => SetProperty(ref _hasAdvice, value);
    }

    /// <summary>The Build row's detail chip (source/fallback/stale state).</summary>
    private string? _buildCaption;
    public string? BuildCaption
    {
        get => _buildCaption;
        private set => SetProperty(ref _buildCaption, value);
    }

    /// <summary>The Runes row's detail chip.</summary>
    private string? _runeCaption;
    public string? RuneCaption
    {
        get => _runeCaption;
        private set => SetProperty(ref _runeCaption, value);
    }

    /// <summary>The counters detail's status line, from the engine's advice.</summary>
    private string? _countersStatusLine;
    public string? CountersStatusLine
    {
        get => _countersStatusLine;
        private set => SetProperty(ref _countersStatusLine, value);
    }

    // Reference-gated, mirroring RefreshPresentation: the engine hands back the same
    // collection across refreshes, so the localized display copies are rebuilt only
    // when it changes, not on every read.
    private IReadOnlyList<CounterRow>? _counterSource;
    private IReadOnlyList<CounterRow> _counterDisplay = Array.Empty<CounterRow>();
    public IReadOnlyList<CounterRow> CounterRows
    {
        get
        {
            // Runs on every notification RefreshCore raises; a different collection from the
            // engine is copied row by row with only Name replaced by the localized champion name,
            // while the same collection returns the cached copy.
            var src = _engine.CounterRows;
            if (!ReferenceEquals(src, _counterSource))
            {
                _counterSource = src;
                _counterDisplay = src
                    .Select(r => r with { Name = GameText.Champion(r.Id, r.Name) })
                    .ToList();
            }
            return _counterDisplay;
        }
    }

    private IReadOnlyList<SpellRecRow> _spellRows = Array.Empty<SpellRecRow>();
    public IReadOnlyList<SpellRecRow> SpellRows
    {
        get => _spellRows;
        private set => SetProperty(ref _spellRows, value);
    }

    private string? _synergySummary;
    public string? SynergySummary
    {
        get => _synergySummary;
        private set => SetProperty(ref _synergySummary, value);
    }

    private string _enemySummary = RiftLocalization.T("hidden (blind pick / not yet revealed)");
    public string EnemySummary
    {
        get => _enemySummary;
        private set => SetProperty(ref _enemySummary, value);
    }

    private bool _isArenaLobby;
    public bool IsArenaLobby
    {
        get => _isArenaLobby;
        private set => SetProperty(ref _isArenaLobby, value);
    }

    private IReadOnlyList<LoadingPlayerRow> _loadingAllies = Array.Empty<LoadingPlayerRow>();
    public IReadOnlyList<LoadingPlayerRow> LoadingAllies
    {
        get => _loadingAllies;
        private set => SetProperty(ref _loadingAllies, value);
    }

    private IReadOnlyList<LoadingPlayerRow> _loadingEnemies = Array.Empty<LoadingPlayerRow>();
    public IReadOnlyList<LoadingPlayerRow> LoadingEnemies
    {
        get => _loadingEnemies;
        private set => SetProperty(ref _loadingEnemies, value);
    }

    private bool _loadingTeamsIdentified;
    public bool LoadingTeamsIdentified
    {
        get => _loadingTeamsIdentified;
        private set => SetProperty(ref _loadingTeamsIdentified, value);
    }

    private void Refresh()
    {
        // The end call sits in finally, so the tick is recorded even when RefreshCore throws; the
        // exception still propagates.
        var t = StartupTrace.Start();
        try { RefreshCore(); } finally { StartupTrace.EndTick("Live.Refresh", t, ref s_traceFirstRefresh); }
    }

    private void RefreshCore()
    {
        // A loading-screen player on either side counts; LiveTabLadder.Resolve also weighs the
        // in-game probe and whether a champion is known.
        var anyLoadingPlayers = _engine.LoadingAllies.Count > 0 || _engine.LoadingEnemies.Count > 0;
        Phase = _engine.Phase;
        // State is resolved before the section refreshers run, since team rows, draft slots and
        // the clock all read it.
        State = LiveTabLadder.Resolve(_engine.Phase, _inGameProvider(), anyLoadingPlayers, _engine.MyChampionName != null);
        MyChampionName = _engine.MyChampionName is {} champ ? GameText.Champion(champ) : null;
        AssignedRoleLabel = DomainText.Role(_engine.AssignedRole).ToUpper(DomainText.Culture);
        IsArenaLobby = _engine.IsArenaLobby;
        LoadingTeamsIdentified = _engine.LoadingTeamsIdentified;
        // Three advice cases: a build fills the status line, rune summary and caption; an
        // unavailable result shows its reason; no advice shows loading text.
        if (_engine.Advice?.Result is MetaBuildResult.BuildCase built)
        {
            HasAdvice = true;
            BuildStatusLine = BuildSummaryLine(built.Build);
            RunePageSummary = built.Build.RunePage is {} rp
                ? $"{GameText.RunePath(rp.PrimaryPageName)} + {GameText.RunePath(rp.SecondaryPageName)}"
                : null;
            RuneCaption = DomainText.RuneCaption(built.Build.RunePage);
        }
        else if (_engine.Advice?.Result is MetaBuildResult.UnavailableCase unavailable)
        {
            HasAdvice = true;
            BuildStatusLine = DomainText.Reason(unavailable.Reason);
            RunePageSummary = null;
            RuneCaption = null;
        }
        else
        {
            // No advice yet: the popular runes are still loading.
            HasAdvice = _engine.MyChampionName != null;
            BuildStatusLine = RiftLocalization.T("loading popular runes…");
            RunePageSummary = null;
            RuneCaption = null;
        }
        BuildCaption = DomainText.ChampSelectBuildPill(_engine.Advice);
        var liveAdvice = _engine.Advice;
        CountersStatusLine = liveAdvice is null ? null : DomainText.CountersStatusLine(liveAdvice);
        var duo = _engine.SynergyDuo;
        // Needs both a duo and a partner name; the text reads ADC + support, the score fixed to
        // one decimal in the domain culture, the partner and the readable channels, joined by " ·
        // ".
        SynergySummary = duo is null || _engine.SynergyPartnerName is not { } partner
            ? null
            : $"{GameText.Champion(duo.Adc)} + {GameText.Champion(duo.Support)} · {duo.Score.ToString("0.0", DomainText.Culture)} · {RiftLocalization.T("with {0}", GameText.Champion(partner))} · {DomainText.Channels(duo.ReadableChannels)}";
        // Enemy names show only when the engine marks them known and the list is non-empty;
        // otherwise the hidden text is used.
        EnemySummary = _engine.EnemyKnown && _engine.EnemyNames.Count > 0
            ? string.Join(" · ", _engine.EnemyNames.Select(n => GameText.Champion(n)))
            : RiftLocalization.T("hidden (blind pick / not yet revealed)");
        LoadingAllies = _engine.LoadingAllies.Select(ToRow).ToList();
        LoadingEnemies = _engine.LoadingEnemies.Select(ToRow).ToList();
        SpellRows = _engine.SpellRecs.Select(ToSpellRow).ToList();
        // _orderedStage starts null, so the first refresh builds the card list and later ones
        // rebuild only on a stage change; the loading-teams card is left out.
        if (_orderedStage != _engine.Stage)
        {
            _orderedStage = _engine.Stage;
            CardOrder = ChampSelectCardOrder.Order(_engine.Stage)
                .Where(c => c != ChampSelectCard.LoadingTeams)
                .Select(c => new LiveCard(c, this))
                .ToList();
        }
        // Order matters: Actions refresh before RefreshSlots reads their opponent choices, and
        // RefreshTeam fills _teamByCell and TeamEntries before RefreshSlots keys its cache on
        // them.
        RefreshPresentation();
        Actions?.Refresh();
        RefreshInGame();
        RefreshTeam();
        RefreshMyPortrait();
        RefreshSlots();
        RefreshDraftTimer();
        RefreshInGameRoster();
        // CounterRows reads the engine live; re-query it each refresh.
        OnPropertyChanged(nameof(CounterRows));
    }

    private ChampSelectStage? _orderedStage;

    private static SpellRecRow ToSpellRow(EnemySpellRec rec)
    {
        // Each known state maps to a short label; any other state falls back to a dash.
        var spellsLabel = rec.State switch
        {
            EnemySpellRec.SpellState.LoadingState => RiftLocalization.T("…"),
            EnemySpellRec.SpellState.UnavailableState => RiftLocalization.T("—"),
            EnemySpellRec.SpellState.RetryingState => RiftLocalization.T("unavailable · retrying"),
            EnemySpellRec.SpellState.SpellsState spells => string.Join(" + ", spells.Spells.Select(sp => GameText.Spell(sp.Id, sp.Name))),
            _ => RiftLocalization.T("—"),
        };
        // Only a state with picked spells has a source label; the others leave it empty.
        var sourceLabel = rec.State is EnemySpellRec.SpellState.SpellsState picked
            ? DomainText.SpellSourceLabel(picked.Spells)
            : "";
        return new SpellRecRow(GameText.Champion(rec.EnemyName), spellsLabel, sourceLabel);
    }

    private static string BuildSummaryLine(MetaBuild build)
    {
        // Slots are grouped by kind into starter, core and boots, and empty groups are left out.
        // Example: starter X and core items Y and Z give "Start: X  ·  Build: Y, Z"; no slots at
        // all give "no build data".
        var slots = build.BuildOrder(new HashSet<int>());
        var starter = slots.Where(s => s.Kind == BuildSlotKind.Starter).Select(s => GameText.Item(s.Item.Id, s.Item.Name));
        var core = slots.Where(s => s.Kind == BuildSlotKind.Core).Select(s => GameText.Item(s.Item.Id, s.Item.Name));
        var boots = slots.Where(s => s.Kind == BuildSlotKind.Boots).Select(s => GameText.Item(s.Item.Id, s.Item.Name));
        var parts = new List<string>();
        if (starter.Any()) parts.Add(RiftLocalization.T("Start: {0}", string.Join(", ", starter)));
        if (core.Any()) parts.Add(RiftLocalization.T("Build: {0}", string.Join(", ", core)));
        if (boots.Any()) parts.Add(RiftLocalization.T("Boots: {0}", string.Join(", ", boots)));
        return parts.Count > 0 ? string.Join("  ·  ", parts) : RiftLocalization.T("no build data");
    }

    private static string RankLabel(SummonerRankSnapshot s)
    {
        // When RankTierShort gives null, GRANDMASTER and CHALLENGER get fixed short forms and any
        // other tier longer than four characters is cut to its first four, so PLATINUM becomes
        // PLAT.
        var tier = DomainText.RankTierShort(s.Tier) ?? (s.Tier switch
        {
            "GRANDMASTER" => "GM",
            "CHALLENGER" => "CHALL",
            _ => s.Tier.Length > 4 ? s.Tier[..4] : s.Tier,
        });
        // Division and LP are each appended only when present; a tier with neither is returned
        // alone.
        var core = s.Division is { } d ? $"{tier} {DomainText.Number(d)}" : tier;
        return s.Lp is { } lp ? $"{core} · {RiftLocalization.T("{0:N0} LP", lp)}" : core;
    }

    private static LoadingPlayerRow ToRow(LoadingPlayer p)
    {
        // The name prefers the player's display name, then the localized champion, then a dash.
        var name = p.DisplayName
                   ?? (p.ChampionName is { } champion ? GameText.Champion(champion) : null)
                   ?? RiftLocalization.T("—");
        var (showPending, showOneTrick, tagText) = ToTag(p.Tag);
        var rank = p.Rank switch
        {
            RankState.LoadingState => RiftLocalization.T("…"),
            RankState.UnavailableState => RiftLocalization.T("—"),
            RankState.UnrankedState => RiftLocalization.T("Unranked"),
            RankState.RankedState ranked => RankLabel(ranked.Snapshot),
            _ => RiftLocalization.T("—"),
        };
        var record = p.Rank is RankState.RankedState { Snapshot: { WinRatePercent: { } wr } snapshot }
            ? RiftLocalization.T("{0:N0}% ({1:N0}W {2:N0}L)", wr, snapshot.Wins, snapshot.Losses)
            : null;
        // The champion label is filled only when a display name took the name slot, so the
        // champion is not shown twice; rows expand only for players with a GameName.
        return new LoadingPlayerRow(
            p.Id,
            name,
            p.DisplayName != null && p.ChampionName is { } championName ? GameText.Champion(championName) : null,
            rank,
            record,
            p.GameName != null,
            p.IsExpanded,
            showPending,
            showOneTrick,
            tagText);
    }

    /// <summary>
    /// Any tag that is not a loaded result shows the checking text with the pending flag set;
    /// one-trick summaries get the one-trick flag and a percentage, other summaries the top
    /// champion's count.
    /// </summary>
    private static (bool Pending, bool OneTrick, string? Text) ToTag(TagState tag) => tag switch
    {
        TagState.LoadedState { Result: PlayerTagResult.UnavailableResult } => (false, false, RiftLocalization.T("Recent games unavailable")),
        TagState.LoadedState { Result: PlayerTagResult.SummaryResult(var p) } when p.IsOneTrick
            => (false, true, RiftLocalization.T("{0} · {1:N0}% ({2:N0}/{3:N0})", GameText.Champion(p.TopChampion), p.Percent, p.TopCount, p.Total)),
        TagState.LoadedState { Result: PlayerTagResult.SummaryResult(var p) }
            => (false, false, RiftLocalization.T("Top champ: {0} · {1:N0}/{2:N0} recent games", GameText.Champion(p.TopChampion), p.TopCount, p.Total)),
        _ => (true, false, RiftLocalization.T("Checking recent games…")),
    };

    /// <summary>
    /// Stops polling and detaches the CatalogsChanged handler the constructor attached.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer.Stop();
        if (_workspace != null) _workspace.CatalogsChanged -= OnCatalogsChanged;
    }
}
