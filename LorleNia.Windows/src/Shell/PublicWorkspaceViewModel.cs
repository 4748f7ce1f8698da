/*
 * Drives the champion library and the study panel for one selected champion. RefreshAsync runs a
 * champion refresh and an icon refresh side by side; each first applies a cached copy and then a
 * network result. ApplyCatalog rebuilds the browser list, filter and tiles, then starts lane
 * loading. Search text and the lane filter feed Refilter, which flags every tile and rebuilds the
 * visible Tiles list. Selection changes go into StudySelectionState, reset the study surfaces,
 * raise the selection properties and start LoadStudyAsync. That method, like LoadMatchupAsync,
 * throws away results that no longer match the current selection. A single lifetime token ties the
 * background work to Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorleNia.Windows.Integration;
using LorleNia.Windows.Localization;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Localization;
using SelroTro.Domain.PublicActions;
using SelroTro.Domain.Telemetry;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// The public workspace: champion library (search, summoner lane filter) and the
/// current champion's build and matchup. Study state lives
/// outside the UI layer in <see cref="StudySelectionState"/>.
/// </summary>
public sealed class PublicWorkspaceViewModel : ObservableObject, IDisposable
{
    private readonly WorkspaceServices _services;
    /// <summary>
    /// Holds champion, mode, role, opponent, query and lane filter; the build and matchup keys are
    /// derived from it, so it is the reference for deciding whether a response is stale.
    /// </summary>
    private readonly StudySelectionState _selection = new();
    /// <summary>
    /// The second delegate accepts only advice that is a build case with AdviceComplete set.
    /// </summary>
    private readonly KeyedAdviceCoordinator<StudyBuildKey, MetaBuildAdvice> _builds;
    private readonly KeyedAdviceCoordinator<StudyMatchupKey, MatchupAdvice> _matchups;
    /// <summary>
    /// When null, CanExportStudy is false and the export command only posts a "not connected"
    /// message.
    /// </summary>
    private readonly PublicDraftActionController? _exporter;
    /// <summary>
    /// Passed to the refreshes and lane loads, and cancelled in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _started;
    /// <summary>
    /// The in-flight refresh tasks. RefreshAsync reuses a task that is still running instead of
    /// starting a second one.
    /// </summary>
    private Task? _championRefresh;
    private Task? _iconRefresh;
    /// <summary>
    /// The champion part of the notice; UpdateCatalogNotice combines it with the icon-failure
    /// warning.
    /// </summary>
    private string? _championNotice;
    private bool _iconRefreshFailed;
    /// <summary>
    /// Generation counter bumped by ResetMatchup. A matchup load captures it and drops its result
    /// if the counter has moved on.
    /// </summary>
    private int _matchupRequest;
    /// <summary>
    /// ApplyCatalog replaces _all, _filter and _tilesByChampion together. The dictionary has a tile
    /// for every entry of _all, so looking up filter results built over the same list cannot miss.
    /// </summary>
    private IReadOnlyList<BrowserChampion> _all = Array.Empty<BrowserChampion>();
    private ChampionBrowserFilter _filter = new(Array.Empty<BrowserChampion>());
    private Dictionary<BrowserChampion, ChampionTile> _tilesByChampion = new();

    public PublicWorkspaceViewModel(
        WorkspaceServices? services = null,
        PublicDraftActionController? exporter = null)
    {
        _exporter = exporter;
        _services = services ?? WorkspaceServices.CreateDefault();
        _builds = new KeyedAdviceCoordinator<StudyBuildKey, MetaBuildAdvice>(
            (key, ct) => _services.Builds.FetchAsync(key.Champion, key.Query, ct),
            advice => advice.Result is MetaBuildResult.BuildCase && advice.AdviceComplete);
        _matchups = new KeyedAdviceCoordinator<StudyMatchupKey, MatchupAdvice>(
            (key, ct) => _services.Matchups.FetchMatchupAsync(key.Champion, key.Opponent, key.Role, ct),
            advice => advice.Result is MatchupResult.BuildCase && advice.AdviceComplete);

        ClearChampionCommand = new RelayCommand(() =>
        {
            _selection.ClearChampion();
            ResetStudy();
            RaiseSelection();
        });
        RetryCatalogCommand = new RelayCommand(() => RefreshAsync());
        RetryLanesCommand = new RelayCommand(() => LoadLanesAsync(retry: true));
        RetryStudyCommand = new RelayCommand(() => LoadStudyAsync(force: true));
        SetLaneFilterCommand = new RelayCommand<object?>(p =>
        {
            // Pressing the active lane again clears the filter. For example, with Mid active, Mid
            // gives null and Top gives Top; a parameter that is not a lane also clears it.
            LanePosition? next = p is LanePosition l && l != LaneFilter ? l : null;
            LaneFilter = next;
        });
        OpenChampionCommand = new RelayCommand<ChampionTile?>(t =>
        {
            if (t is not null) OpenChampion(t.Champion);
        });
        ChooseRoleCommand = new RelayCommand<object?>(p =>
        {
            // Ignored when the role is unchanged. Otherwise the matchup output is cleared and the
            // build reloads for the new role.
            if (p is LanePosition lane && lane.ToRole() != StudyRole)
            {
                _selection.ChooseRole(lane.ToRole());
                ResetMatchup();
                RaiseSelection();
                _ = LoadStudyAsync(force: false);
            }
        });
        ChooseModeCommand = new RelayCommand<object?>(p =>
        {
            // Same flow as a role change: the matchup output is cleared and the build reloads
            // under the new mode.
            if (p is StudyMode mode && mode != Mode)
            {
                _selection.ChooseMode(mode);
                ResetMatchup();
                RaiseSelection();
                _ = LoadStudyAsync(force: false);
            }
        });
        ExportStudyCommand = new RelayCommand(() => _ = ExportStudyAsync());
    }

    // MARK: - Catalog

    /// <summary>The data patch from the champion catalog, for icon URLs.</summary>
    public string? Patch => !string.IsNullOrEmpty(Catalog.Patch) ? Catalog.Patch : null;

    /// <summary>Raised once the champion catalog lands (patch, icons).</summary>
    public event Action? CatalogsChanged;

    public ChampionCatalog Catalog { get; private set; } = ChampionCatalog.Empty;
    public ItemCatalog Items { get; private set; } = ItemCatalog.Empty;
    public RuneCatalog Runes { get; private set; } = RuneCatalog.Empty;
    public IReadOnlyList<ChampionTile> AllTiles { get; private set; } = Array.Empty<ChampionTile>();
    public IReadOnlyList<ChampionTile> Tiles { get; private set; } = Array.Empty<ChampionTile>();

    public bool IsCatalogLoading
    {
        get => _catalogLoading;
        private set
        {
            // ShowCatalogEmpty reads both HasCatalog and this flag, so it is raised together with
            // it.
            if (SetProperty(ref _catalogLoading, value)) OnPropertyChanged(nameof(ShowCatalogEmpty));
        }
    }
    private bool _catalogLoading;

    public string? CatalogNotice
    {
        get => _catalogNotice;
        private set => SetProperty(ref _catalogNotice, value);
    }
    private string? _catalogNotice;

    public bool HasCatalog => _all.Count > 0;
    public bool ShowCatalogEmpty => !HasCatalog && !IsCatalogLoading;

    // MARK: - Library (search + summoner lane)

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string. The query is copied into the selection before
            // refiltering.
            if (SetProperty(ref _searchText, value ?? ""))
            {
                _selection.Query = _searchText;
                Refilter();
            }
        }
    }

    /// <summary>Null = all roles.</summary>
    public LanePosition? LaneFilter
    {
        get => _laneFilter;
        private set
        {
            // Set only through SetLaneFilterCommand, or cleared by SetLaneState when lanes are not
            // available.
            if (!SetProperty(ref _laneFilter, value)) return;
            _selection.LaneFilter = value;
            Refilter();
            OnPropertyChanged(nameof(LaneFilterText));
        }
    }
    private LanePosition? _laneFilter;

    public string LaneFilterText =>
        LaneFilter is { } l ? TExtension.Translate("Showing {0}", DomainText.Role(l.ToRole())) : TExtension.Translate("All roles");
    public IReadOnlyList<LanePosition> Lanes { get; } = LanePositionExtensions.All;

    private LaneIndexState _laneState = LaneIndexState.NotLoaded;
    /// <summary>
    /// An Unavailable state with no reason translates an empty reason string.
    /// </summary>
    public string LaneStatusText => _laneState.Status switch
    {
        LaneIndexStatus.Available => TExtension.Translate("Roles from {0}", SourceNameText("OP.GG lane list")),
        LaneIndexStatus.Loading => TExtension.Translate("Loading roles…"),
        LaneIndexStatus.Unavailable => TExtension.Translate("Role filter unavailable: {0}", DomainText.Reason(_laneState.Reason ?? "")),
        _ => TExtension.Translate("Roles not loaded"),
    };
    public bool CanRetryLanes => _laneState.Status == LaneIndexStatus.Unavailable;
    public bool LaneFilterEnabled => _laneState.Status == LaneIndexStatus.Available;

    /// <summary>
    /// Only the built-in lane-list label goes through translation; any other source name is
    /// returned as it is.
    /// </summary>
    private static string SourceNameText(string source)
        => source == "OP.GG lane list" ? TExtension.Translate("OP.GG lane list") : source;

    private string _resultCountText = "";
    public string ResultCountText
    {
        get => _resultCountText;
        private set => SetProperty(ref _resultCountText, value);
    }

    public RelayCommand<object?> SetLaneFilterCommand { get; }
    public RelayCommand<ChampionTile?> OpenChampionCommand { get; }
    public RelayCommand RetryCatalogCommand { get; }
    public RelayCommand RetryLanesCommand { get; }

    // MARK: - Study (current selection)

    public BrowserChampion? SelectedChampion => _selection.Champion;
    /// <summary>
    /// Depends on Patch, so ApplyCatalog raises it when the catalog changes.
    /// </summary>
    public string? SelectedPortrait => DDragonAssets.ChampionPortrait(Patch, _selection.Champion?.Alias);
    public bool HasSelection => _selection.Champion is not null;
    public bool IsAram => _selection.Mode == StudyMode.Aram;
    public bool IsSummonersRift => !IsAram;
    public StudyMode Mode => _selection.Mode;
    public IReadOnlyList<StudyMode> Modes { get; } = new[] { StudyMode.SummonersRift, StudyMode.Aram };
    public MetaRole StudyRole => _selection.Role;
    public string StudyRoleLabel => _selection.Role == MetaRole.Unknown
        ? TExtension.Translate("Pick a role")
        : DomainText.Role(_selection.Role);
    public string SelectedChampionName
    {
        get
        {
            var c = _selection.Champion;
            return c is null ? "" : GameText.Champion(c.NumericId, c.Name);
        }
    }

    public RelayCommand ClearChampionCommand { get; }
    public RelayCommand<object?> ChooseRoleCommand { get; }
    public RelayCommand<object?> ChooseModeCommand { get; }
    public RelayCommand RetryStudyCommand { get; }

    public BrowserChampion? Opponent
    {
        get => _selection.Opponent;
        set
        {
            // Null is always accepted and clears the opponent. A champion is ignored when opponent
            // choices are unavailable (no selection, ARAM, or unknown role) or when it is the
            // selected champion itself.
            if (Equals(value, _selection.Opponent)) return;
            if (value is not null && (!HasOpponentChoices || value.Id == SelectedChampion?.Id)) return;
            _selection.ChooseOpponent(value);
            RaiseOpponent();
            _ = LoadMatchupAsync();
        }
    }
    public bool HasOpponent => Opponent is not null;
    public string OpponentLabel => Opponent is { } c ? GameText.Champion(c.NumericId, c.Name) : TExtension.Translate("Choose an opponent");
    public string? OpponentPortrait => DDragonAssets.ChampionPortrait(Patch, Opponent?.Alias);

    private string _opponentSearchText = "";
    public string OpponentSearchText
    {
        get => _opponentSearchText;
        set
        {
            if (SetProperty(ref _opponentSearchText, value ?? ""))
            {
                RefilterOpponents();
            }
        }
    }

    private IReadOnlyList<ChampionTile> _opponentChoices = Array.Empty<ChampionTile>();
    public IReadOnlyList<ChampionTile> OpponentChoices
    {
        get => _opponentChoices;
        private set
        {
            if (SetProperty(ref _opponentChoices, value))
            {
                OnPropertyChanged(nameof(HasOpponentResults));
            }
        }
    }

    public bool HasOpponentResults => OpponentChoices.Count > 0;

    // MARK: - Surfaces

    private StudyPhase _phase;
    public StudyPhase Phase
    {
        get => _phase;
        private set
        {
            // PhaseText and CanExportStudy both read Phase, so they are raised with it.
            if (SetProperty(ref _phase, value))
            {
                OnPropertyChanged(nameof(PhaseText));
                OnPropertyChanged(nameof(CanExportStudy));
            }
        }
    }

    private string? _studyMessage;
    public string? StudyMessage
    {
        get => _studyMessage;
        private set => SetProperty(ref _studyMessage, value);
    }

    public string? PhaseText => Phase switch
    {
        StudyPhase.NeedsRole => TExtension.Translate("Choose a role to load the build."),
        StudyPhase.Loading => TExtension.Translate("Loading build from OP.GG…"),
        _ => null,
    };

    private IReadOnlyList<ItemGroup> _itemGroups = Array.Empty<ItemGroup>();
    public IReadOnlyList<ItemGroup> ItemGroups
    {
        get => _itemGroups;
        private set => SetProperty(ref _itemGroups, value);
    }

    private RuneSection? _runeSection;
    public RuneSection? RuneSection
    {
        get => _runeSection;
        private set => SetProperty(ref _runeSection, value);
    }

    private string? _sourceLine;
    public string? SourceLine
    {
        get => _sourceLine;
        private set => SetProperty(ref _sourceLine, value);
    }

    private string? _skillOrder;
    public string? SkillOrder
    {
        get => _skillOrder;
        private set { if (SetProperty(ref _skillOrder, value)) OnPropertyChanged(nameof(SkillOrderStatus)); }
    }

    private string? _matchupSpells;
    public string? MatchupSpells
    {
        get => _matchupSpells;
        private set => SetProperty(ref _matchupSpells, value);
    }

    private string? _matchupMessage;
    public string? MatchupMessage
    {
        get => _matchupMessage;
        private set { if (SetProperty(ref _matchupMessage, value)) OnPropertyChanged(nameof(SkillOrderStatus)); }
    }

    /// <summary>
    /// Null skill order and null message read as "loading". LoadMatchupAsync sets a message for a
    /// cohort that has no order, so that state does not persist.
    /// </summary>
    public string SkillOrderStatus => SkillOrder ?? MatchupMessage ?? TExtension.Translate("Loading matchup…");
    /// <summary>
    /// For example, ARAM or a role that is still Unknown gives false, which empties OpponentChoices
    /// and makes the Opponent setter refuse a champion.
    /// </summary>
    public bool HasOpponentChoices => HasSelection && IsSummonersRift && StudyRole != MetaRole.Unknown;

    /// <summary>
    /// CurrentAdvice and CurrentKey are set together only when a load ends Ready, and ResetStudy
    /// clears both.
    /// </summary>
    public MetaBuildAdvice? CurrentAdvice { get; private set; }
    public StudyBuildKey? CurrentKey { get; private set; }

    /// <summary>The app-lifetime matchup provider.</summary>
    public IMatchupBuildProvider MatchupProvider => _services.Matchups;

    /// <summary>Item-data snapshot of the app-lifetime catalog.</summary>
    public ItemCatalogSnapshot LiveItemSnapshot() => _services.Items.LiveSnapshot();

    public RelayCommand ExportStudyCommand { get; }
    public bool CanExportStudy => _exporter is not null && StudyExportContext() is not null;

    private ActionMessage? _exportMessage;
    public ActionMessage? ExportMessage
    {
        get => _exportMessage;
        private set { if (SetProperty(ref _exportMessage, value)) OnPropertyChanged(nameof(HasExportMessage)); }
    }
    public bool HasExportMessage => ExportMessage is not null;

    /// <summary>The export context of the build currently shown, or null when none is ready.</summary>
    public DraftActionContext? StudyExportContext()
    {
        // Returns a context only when the study is Ready, its advice is a build case, and the key
        // it was loaded under still equals the selection's current key. The id is "study:"
        // followed by champion, mode and role, each joined with ':'.
        if (Phase != StudyPhase.Ready || CurrentAdvice is not { } advice || CurrentKey is not { } key ||
            advice.Result is not MetaBuildResult.BuildCase cohort)
            return null;
        if (!Equals(key, _selection.BuildKey("opgg.analysis.v1")))
            return null;
        if (_selection.Champion is not { NumericId: { } champion })
            return null;
        var kind = key.Mode == StudyMode.Aram ? MetaModeRoute.Aram : MetaModeRoute.SummonersRift;
        return new DraftActionContext(
            "study:" + key.Champion + ":" + key.Mode + ":" + key.Role,
            champion, _selection.Champion!.Name, key.Role.ToString(), kind,
            DraftContextBuilder.PayloadOf(cohort.Build), RecommendationBasis.Popular,
            null, DraftContextBuilder.ProviderOf(advice.Source), false);
    }

    private async Task ExportStudyAsync()
    {
        // With no exporter, or nothing ready to export, only an explanatory message is set.
        if (_exporter is null) { ExportMessage = new ActionMessage(TExtension.Translate("Not exported"), TExtension.Translate("Item export is not connected in this build."), false); return; }
        var shown = StudyExportContext();
        if (shown is null) { ExportMessage = new ActionMessage(TExtension.Translate("Not exported"), TExtension.Translate("Load a build first."), false); return; }
        ExportMessage = null;
        // The exporter receives the context provider and a predicate that reports whether the
        // current context still equals the one shown when the export began. A null result leaves
        // the message cleared.
        var message = await _exporter.ExportAsync(
            StudyExportContext,
            () => Equals(StudyExportContext(), shown));
        if (message is not null) ExportMessage = message;
    }

    // MARK: - Loading

    public void Start()
    {
        // Runs once; later retries go through RefreshAsync directly.
        if (_started) return;
        _started = true;
        _ = RefreshAsync();
    }

    /// <summary>
    /// Cached champions, icons, and lanes may appear independently.
    /// </summary>
    public Task RefreshAsync()
    {
        var ct = _lifetime.Token;
        // A finished or missing task is restarted, a running one is reused. For example, a retry
        // during a champion refresh only restarts the icon refresh if that one has completed.
        if (_championRefresh is null || _championRefresh.IsCompleted) _championRefresh = RefreshChampionsAsync(ct);
        if (_iconRefresh is null || _iconRefresh.IsCompleted) _iconRefresh = RefreshIconsAsync(ct);
        return Task.WhenAll(_championRefresh, _iconRefresh);
    }

    private async Task RefreshChampionsAsync(CancellationToken ct)
    {
        // The loading state shows only when no list is on screen yet; refreshing over an existing
        // list keeps it visible.
        IsCatalogLoading = !HasCatalog;
        try
        {
            if (!HasCatalog)
            {
                // The cached copy is read on the thread pool and shown with a notice before the
                // network refresh.
                var cached = await Task.Run(_services.Champions.Available, ct);
                if (ct.IsCancellationRequested) return;
                if (cached is not null)
                {
                    _championNotice = TExtension.Translate("Saved copy — refreshing…");
                    UpdateCatalogNotice();
                    ApplyCatalog(cached.Catalog);
                }
            }
            var refresh = await _services.Champions.RefreshAsync(ct);
            if (ct.IsCancellationRequested) return;
            if (refresh.Snapshot is { } fresh)
            {
                _championNotice = refresh.RefreshFailed
                    ? TExtension.Translate("Offline — showing the saved champion list. Retry to refresh.")
                    : null;
                // A refresh that returns the catalog instance already applied skips the rebuild.
                if (!ReferenceEquals(Catalog, fresh.Catalog)) ApplyCatalog(fresh.Catalog);
            }
            else
            {
                _championNotice = TExtension.Translate("Couldn't load the champion list (offline?). Retry when connected.");
            }
            UpdateCatalogNotice();
            IsCatalogLoading = false;
            // Tell the live header the catalog event settled even when no
            // champions had to be applied (avoids its forever-loading state).
            if (refresh.Snapshot is null) CatalogsChanged?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private async Task RefreshIconsAsync(CancellationToken ct)
    {
        try
        {
            // Cached item and rune data are loaded together off the UI thread and applied before
            // the network refresh.
            var (cachedItems, cachedRunes) = await Task.Run(() =>
                (_services.Items.Available(), _services.Runes.Available()), ct);
            if (ct.IsCancellationRequested) return;
            ApplyIcons(cachedItems, cachedRunes);

            var itemRefresh = _services.Items.RefreshAsync(ct);
            var runeRefresh = _services.Runes.RefreshAsync(ct);
            // Both refreshes run at once. The awaits after WhenAll only unwrap results that are
            // already complete.
            await Task.WhenAll(itemRefresh, runeRefresh);
            if (ct.IsCancellationRequested) return;
            var (items, itemFailed) = await itemRefresh;
            var (runes, runeFailed) = await runeRefresh;
            ApplyIcons(items, runes);
            _iconRefreshFailed = itemFailed || runeFailed;
            UpdateCatalogNotice();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private void ApplyIcons(ItemCatalog items, RuneCatalog runes)
    {
        // The reference check avoids rebuilding study cards and raising CatalogsChanged when
        // neither catalog changed.
        if (ReferenceEquals(Items, items) && ReferenceEquals(Runes, runes)) return;
        Items = items;
        Runes = runes;
        RefreshStudyCards();
        CatalogsChanged?.Invoke();
    }

    private void RefreshStudyCards()
    {
        // Re-renders only a Ready study, using the current Items, Runes and Patch.
        if (Phase != StudyPhase.Ready) return;
        if (CurrentAdvice?.Result is MetaBuildResult.BuildCase cohort) PresentStudyCards(cohort.Build);
    }

    private void UpdateCatalogNotice()
    {
        var iconsWarning = TExtension.Translate("Item or rune icons may be missing until the next successful refresh.");
        // For example, no champion notice and a failed icon refresh give just the warning; both
        // present are joined with a space.
        CatalogNotice = !_iconRefreshFailed
            ? _championNotice
            : _championNotice is null ? iconsWarning : _championNotice + " " + iconsWarning;
    }

    private void ApplyCatalog(ChampionCatalog catalog)
    {
        var startup = StartupTrace.Start();
        try
        {
        // Compared before Catalog is replaced, so the patch on screen is known afterwards.
        var patchChanged = Catalog.Patch != catalog.Patch;
        Catalog = catalog;
        _all = BrowserChampion.List(catalog);
        _filter = new ChampionBrowserFilter(_all);
        // Built after Catalog is assigned, so each portrait uses the new patch.
        AllTiles = _all.Select(c => new ChampionTile(c, DDragonAssets.ChampionPortrait(Patch, c.Alias))).ToArray();
        // ToDictionary requires that BrowserChampion.List yields no two equal champions; a
        // duplicate would throw here.
        _tilesByChampion = AllTiles.ToDictionary(tile => tile.Champion);
        UpdateLaneLabels();
        OnPropertyChanged(nameof(AllTiles));
        // Opponent choices are rebuilt right after the new dictionary, because the old
        // dictionary's tiles no longer belong to this catalog.
        RefilterOpponents();
        OnPropertyChanged(nameof(SelectedPortrait));
        OnPropertyChanged(nameof(OpponentPortrait));
        OnPropertyChanged(nameof(HasCatalog));
        OnPropertyChanged(nameof(ShowCatalogEmpty));
        OnPropertyChanged(nameof(Patch));
        Refilter();
        IsCatalogLoading = false;
        if (patchChanged) RefreshStudyCards();
        CatalogsChanged?.Invoke();   // icons/source stats may refresh regardless of card flow
        // Not awaited. The lane load drops its own result if a newer catalog has replaced this
        // one.
        LoadLanesAsync(retry: false);
        }
        finally { StartupTrace.EndCount("Workspace.ApplyCatalog", startup, 2, Tiles.Count); }
    }

    private async Task LoadLanesAsync(bool retry)
    {
        if (!HasCatalog) return;
        var catalog = Catalog;
        var ct = _lifetime.Token;
        // A reload keeps an Available state on screen; any other state switches to Loading.
        if (_laneState.Status != LaneIndexStatus.Available) SetLaneState(LaneIndexState.Loading);
        try
        {
            var state = retry
                ? await _services.Lanes.RetryAsync(catalog, ct)
                : await _services.Lanes.StateAsync(catalog, ct);
            // The lane index belongs to the catalog it was requested for, so it is discarded if
            // the catalog changed meanwhile.
            if (ct.IsCancellationRequested || !ReferenceEquals(Catalog, catalog)) return;
            SetLaneState(state);
        }
        catch (OperationCanceledException) { }
    }

    private void SetLaneState(LaneIndexState state)
    {
        _laneState = state;
        UpdateLaneLabels();
        if (state.Status != LaneIndexStatus.Available && LaneFilter is not null)
        {
            // Never keep a stale role filter (or enabled state) over a failure.
            LaneFilter = null;
        }
        OnPropertyChanged(nameof(LaneStatusText));
        OnPropertyChanged(nameof(CanRetryLanes));
        OnPropertyChanged(nameof(LaneFilterEnabled));
        Refilter();
    }

    private void UpdateLaneLabels()
    {
        var index = _laneState.Index;
        foreach (var tile in AllTiles)
        {
            // Each tile lists its champion's lanes as role names joined with " · "; with no index
            // every label is empty.
            tile.LaneText = index is null
                ? ""
                : string.Join(" · ", index.Lanes(tile.Champion.Id).Select(l => DomainText.Role(l.ToRole())));
        }
    }

    private void Refilter()
    {
        var startup = StartupTrace.Start();
        try
        {
        // The lane index is used for filtering only while the state is Available.
        var index = _laneState.Status == LaneIndexStatus.Available ? _laneState.Index : null;
        var results = SearchResults(_searchText, LaneFilter, index);
        var visible = results.ToHashSet();
        // Every tile gets its match flag, while Tiles holds only the matches, in result order.
        foreach (var tile in AllTiles) tile.MatchesLibrary = visible.Contains(tile.Champion);
        Tiles = results.Select(c => _tilesByChampion[c]).ToArray();
        OnPropertyChanged(nameof(Tiles));
        // With no catalog the text is empty. For example, 5 matches out of 160 gives "5 of 160
        // champions".
        ResultCountText = !HasCatalog
            ? ""
            : results.Count == 0 ? TExtension.Translate("No champions match.") : TExtension.Translate("{0:N0} of {1:N0} champions", results.Count, _all.Count);
        }
        finally { StartupTrace.EndCount("Workspace.Refilter", startup, StartupTrace.Detail, Tiles.Count); }
    }

    /// <summary>
    /// Returns the filter's own matches first, then appends champions whose localized display name
    /// contains the query, ignoring case and diacritics. A blank query returns the filter's results
    /// directly.
    /// </summary>
    private IReadOnlyList<BrowserChampion> SearchResults(string query, LanePosition? lane, LaneIndex? index)
    {
        var roleMatches = _filter.Results(query, lane, index);
        var search = query.Trim();
        if (search.Length == 0) return roleMatches;

        var compare = DomainText.Culture.CompareInfo;
        var matched = roleMatches.ToHashSet();
        List<BrowserChampion>? localized = null;
        // Scans the filter's results for an empty query under the same lane and index, skipping
        // champions the real query already matched.
        foreach (var champion in _filter.Results("", lane, index))
        {
            if (matched.Contains(champion)) continue;
            var displayed = GameText.Champion(champion.NumericId, champion.Name);
            // Champions whose display name equals the internal name are skipped, since the filter
            // has already judged that name.
            if (!string.Equals(displayed, champion.Name, StringComparison.Ordinal) &&
                compare.IndexOf(displayed, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0)
            {
                (localized ??= new List<BrowserChampion>()).Add(champion);
            }
        }
        return localized is null ? roleMatches : roleMatches.Concat(localized).ToList();
    }
    private void RefilterOpponents()
    {
        // Opponents ignore the lane filter and exclude the selected champion; the list is empty
        // whenever HasOpponentChoices is false.
        OpponentChoices = HasOpponentChoices
            ? SearchResults(OpponentSearchText, null, null)
                .Where(champion => champion.Id != SelectedChampion?.Id)
                .Select(champion => _tilesByChampion[champion])
                .ToArray()
            : Array.Empty<ChampionTile>();
    }

    /// <summary>Open a champion: switch into Study, ready for a role.</summary>
    public void OpenChampion(BrowserChampion champion)
    {
        // The lane index is passed only while it is Available.
        var index = _laneState.Status == LaneIndexStatus.Available ? _laneState.Index : null;
        _selection.Choose(champion, index);
        UsageTelemetryHooks.Feature(TelemetryFeature.ChampionStudy);
        ResetStudy();
        RaiseSelection();
        _ = LoadStudyAsync(force: false);
        // An opponent kept from the previous champion has its matchup reloaded, because ResetStudy
        // has just cleared that output.
        if (HasOpponent) _ = LoadMatchupAsync();
    }

    /// <summary>Switch Study to a live pick — the single champion-selection path.</summary>
    public void OpenFromLive(string championName, StudyMode mode, MetaRole role)
    {
        // Matches the internal name ignoring case. An unknown name leaves the current selection as
        // it is.
        var champion = _all.FirstOrDefault(c => c.Name.Equals(championName, StringComparison.OrdinalIgnoreCase));
        if (champion is null) return;
        _selection.Choose(champion, mode, role);
        UsageTelemetryHooks.Feature(TelemetryFeature.ChampionStudy);
        ResetStudy();
        RaiseSelection();
        _ = LoadStudyAsync(force: false);
    }

    private void RaiseSelection()
    {
        foreach (var name in new[] { nameof(SelectedChampion), nameof(SelectedChampionName), nameof(SelectedPortrait), nameof(HasSelection), nameof(IsAram),
            nameof(IsSummonersRift), nameof(Mode), nameof(StudyRole), nameof(StudyRoleLabel), nameof(HasOpponentChoices) })
            OnPropertyChanged(name);
        RaiseOpponent();
        // Opponent choices depend on the selected champion and on HasOpponentChoices, so they are
        // rebuilt after each selection change.
        RefilterOpponents();
    }

    private void RaiseOpponent()
    {
        OnPropertyChanged(nameof(Opponent));
        OnPropertyChanged(nameof(HasOpponent));
        OnPropertyChanged(nameof(OpponentLabel));
        OnPropertyChanged(nameof(OpponentPortrait));
    }

    private void ResetStudy()
    {
        // The in-flight build load is cancelled before the surfaces are cleared, so it cannot
        // repopulate them.
        _builds.Cancel();
        ItemGroups = Array.Empty<ItemGroup>();
        RuneSection = null;
        SourceLine = null;
        ResetMatchup();
        StudyMessage = null;
        CurrentAdvice = null;
        CurrentKey = null;
        Phase = StudyPhase.Idle;
    }

    private async Task LoadStudyAsync(bool force = false)
    {
        var key = _selection.BuildKey("opgg.analysis.v1");
        // No build key means no champion or no usable role: the study resets, then shows NeedsRole
        // if a champion is selected and stays Idle otherwise.
        if (key is null)
        {
            ResetStudy();
            if (HasSelection) Phase = StudyPhase.NeedsRole;
            return;
        }
        if (force)
        {
            // Retry must clear stale sections before showing Loading.
            ItemGroups = Array.Empty<ItemGroup>();
            RuneSection = null;
        }
        Phase = StudyPhase.Loading;
        StudyMessage = null;

        MetaBuildAdvice advice;
        try
        {
            // The coordinator reports a superseded load as cancelled, which leaves the surfaces to
            // the newer load.
            var (value, cancelled) = await _builds.LoadAsync(key, force);
            if (cancelled) return;
            advice = value!;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            Phase = StudyPhase.Unavailable;
            StudyMessage = TExtension.Translate("Couldn't load the build: {0}", ex.Message);
            return;
        }
        // Stale responses must not overwrite the current champion/lines/role.
        if (!Equals(key, _selection.BuildKey("opgg.analysis.v1"))) return;

        // A null advice falls to the else branch and shows "No build data came back."
        if (advice?.Result is MetaBuildResult.BuildCase cohort)
        {
            CurrentAdvice = advice;
            CurrentKey = key;
            PresentStudyCards(cohort.Build);
            SourceLine = BuildSourceLine(advice);
            // Partial OP.GG data remains visible and exportable.
            Phase = StudyPhase.Ready;
        }
        else
        {
            Phase = StudyPhase.Unavailable;
            StudyMessage = advice?.Result is MetaBuildResult.UnavailableCase u
                ? DomainText.Reason(u.Reason)
                : TExtension.Translate("No build data came back.");
        }
    }

    private void PresentStudyCards(MetaBuild build)
    {
        // Empty seen-set: the Study tab shows the full build.
        ItemGroups = BuildPresentation.Groups(build, new HashSet<int>(), Items, Patch);
        RuneSection = BuildPresentation.Runes(
            build.RunePage, Runes, BuildSourceLabels.RuneCaption(build.RunePage));
    }

    private static string BuildSourceLine(MetaBuildAdvice a)
    {
        // Provenance, optional scope, freshness and an "incomplete" marker are joined with " · ".
        var parts = new List<string> { DomainText.Provenance(a.Provenance) };
        if (!string.IsNullOrWhiteSpace(a.ScopeLabel)) parts.Add(DomainText.Scope(a.ScopeLabel));
        parts.Add(BuildPresentation.FreshnessText(a.Freshness));
        if (!a.AdviceComplete) parts.Add(TExtension.Translate("incomplete"));
        return string.Join(" · ", parts);
    }

    private void ResetMatchup()
    {
        // Bumped before the cancel, so an awaiting load sees the mismatch even if its result
        // arrives anyway.
        _matchupRequest++;
        _matchups.Cancel();
        SkillOrder = null;
        MatchupSpells = null;
        MatchupMessage = null;
    }

    private async Task LoadMatchupAsync()
    {
        // The reset bumps the counter first, so this load holds the newest value and any earlier
        // load becomes stale.
        ResetMatchup();
        int request = _matchupRequest;
        var key = _selection.MatchupKey("opgg.matchup.v1");
        if (key is null) return;
        try
        {
            var (advice, cancelled) = await _matchups.LoadAsync(key, false);
            if (cancelled || request != _matchupRequest) return;
            if (advice?.Result is MatchupResult.BuildCase cohort)
            {
                SkillOrder = BuildPresentation.SkillOrderText(cohort.Extras.SkillOrder);
                var spells = cohort.Extras.SummonerSpells;
                // Spells are shown only for a non-empty list; the names are joined with " · ".
                if (spells is not null && spells.Count > 0)
                    MatchupSpells = string.Join(" · ", spells.Select(s => GameText.Spell(s)));
                // A build without an order is a legitimate cohort — say so
                // rather than showing "Loading…" for it forever.
                if (SkillOrder is null) MatchupMessage = TExtension.Translate("No skill order is listed for this matchup.");
            }
            else
            {
                MatchupMessage = advice?.Result is MatchupResult.UnavailableCase u
                    ? DomainText.Reason(u.Reason)
                    : TExtension.Translate("Matchup unavailable.");
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the newest request may report its error.
            if (request == _matchupRequest) MatchupMessage = TExtension.Translate("Couldn't load the matchup: {0}", ex.Message);
        }
    }

    public void Dispose()
    {
        // Cancelling first lets in-flight loads stop before their services are disposed; the token
        // source is disposed last.
        _lifetime.Cancel();
        _builds.Cancel();
        _matchups.Cancel();
        _services.Dispose();
        _lifetime.Dispose();
    }
}
