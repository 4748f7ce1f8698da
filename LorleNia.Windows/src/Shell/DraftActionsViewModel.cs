using System.Collections.ObjectModel;
using LorleNia.Windows.ChampSelect;
using LorleNia.Windows.Integration;
using LorleNia.Windows.Localization;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Localization;
using SelroTro.Domain.PublicActions;
using SelroTro.Domain.Workspace;

namespace LorleNia.Windows.Shell;

/// <summary>
/// Shell side of the public draft actions (item/rune export). Everything it
/// receives is derived from the last polled state — it never polls itself.
///
/// The display this view shows and the apply/export captures share one
/// <see cref="DraftDisplay"/>: a token is taken next to the snapshot by the same
/// VM call, so a late matchup reconciliation invalidates an in-flight apply or
/// export instead of only refreshing the next one.
/// </summary>
public sealed class DraftActionsViewModel : ObservableObject, IDisposable
{
    private readonly ObservableCollection<string> _opponentChoices = new();
    private readonly ChampSelectEngine _engine;
    private readonly PublicWorkspaceViewModel _workspace;
    private readonly IMatchupBuildProvider? _matchups;
    private readonly PublicDraftActionController? _controller;
    private readonly Func<DraftObservation?> _observation;
    private readonly KeyedAdviceCoordinator<StudyMatchupKey, MatchupAdvice>? _coordinator;

    private long _choiceToken;
    private string? _opponent;
    private MatchupLoadState _matchupState = MatchupLoadState.None;
    private MatchupAdvice? _matchupAdvice;
    private StudyMatchupKey? _matchupKey;
    private (int Generation, string? Name, MetaRole Role)? _lastContext;
    private (MetaBuild?, SelroTro.Domain.Builds.ItemCatalog?, RuneCatalog?, string?)? _presentedBuild;

    public DraftActionsViewModel(
        ChampSelectEngine engine,
        PublicWorkspaceViewModel workspace,
        PublicDraftActionController? controller,
        Func<DraftObservation?> observation,
        IMatchupBuildProvider? matchups = null)
    {
        _engine = engine;
        _workspace = workspace;
        _controller = controller;
        _observation = observation;
        _matchups = matchups;

        if (_matchups != null)
        {
            // Only complete build-case advice is counted as a usable result by the coordinator.
            // Every other answer stays eligible for a later fetch.
            _coordinator = new KeyedAdviceCoordinator<StudyMatchupKey, MatchupAdvice>(
                (key, ct) => _matchups.FetchMatchupAsync(key.Champion, key.Opponent, key.Role, ct),
                a => a.Result is MatchupResult.BuildCase && a.AdviceComplete);
        }

        if (_controller != null) _controller.BusyChanged += OnBusyChanged;

        ChooseOpponentCommand = new RelayCommand<string?>(Choose, null);
        ClearOpponentCommand = new RelayCommand(() => Choose(null), null);
        RetryMatchupCommand = new RelayCommand(() =>
        {
            // A retry needs an opponent. The token is bumped so any earlier load's result is
            // discarded, and force asks the coordinator to fetch again.
            if (_opponent == null) return;
            BumpToken();
            _ = LoadAsync(force: true);
        }, null);
        ApplyRunesCommand = new RelayCommand(() => _ = RunApplyAsync(), null);
        ExportCommand = new RelayCommand(() => _ = RunExportAsync(), null);
    }

    public ObservableCollection<string> OpponentChoices => _opponentChoices;

    public RelayCommand<string?> ChooseOpponentCommand { get; }
    public RelayCommand ClearOpponentCommand { get; }
    public RelayCommand RetryMatchupCommand { get; }
    public RelayCommand ApplyRunesCommand { get; }
    public RelayCommand ExportCommand { get; }

    public string? Opponent => _opponent;
    public bool HasOpponent => _opponent != null;
    /// <summary>Enemy choices are offered only for a known Summoner's Rift draft:
    /// other modes have no matchup build to reconcile with.</summary>
    public bool CanChooseOpponent =>
        _opponentChoices.Count > 0 && _engine.GameMode is MetaModeRoute.SummonersRiftRoute &&
        _engine.AssignedRole != MetaRole.Unknown;

    private string? _sourceNotice;
    public string? SourceNotice { get => _sourceNotice; private set => SetProperty(ref _sourceNotice, value); }

    private string? _laneOpponentRow;
    /// <summary>The "Lane opponent" ally row's current entry, or null when
    /// there is none.</summary>
    public string? LaneOpponentRow { get => _laneOpponentRow; private set => SetProperty(ref _laneOpponentRow, value); }

    public bool ShowRetryMatchup => _matchupState == MatchupLoadState.Transient;

    private IReadOnlyList<ItemGroup> _groups = Array.Empty<ItemGroup>();
    public IReadOnlyList<ItemGroup> Groups
    {
        get => _groups;
        private set { if (SetProperty(ref _groups, value)) OnPropertyChanged(nameof(HasPayload)); }
    }
    public bool HasPayload => _groups.Count > 0;

    private RuneSection? _runes;
    public RuneSection? Runes { get => _runes; private set => SetProperty(ref _runes, value); }

    private string? _applyHint;
    public string? ApplyHint { get => _applyHint; private set { if (SetProperty(ref _applyHint, value)) OnPropertyChanged(nameof(CanApply)); } }
    /// <summary>
    /// Both actions also stay disabled while the controller is busy. OnBusyChanged re-raises these
    /// flags whenever that changes.
    /// </summary>
    public bool CanApply => _controller != null && _applyHint == null && !IsBusy;

    private string? _exportHint;
    public string? ExportHint { get => _exportHint; private set { if (SetProperty(ref _exportHint, value)) OnPropertyChanged(nameof(CanExport)); } }
    public bool CanExport => _controller != null && _exportHint == null && !IsBusy;

    public bool IsBusy => _controller?.IsBusy ?? false;

    private ActionMessage? _message;
    public ActionMessage? Message { get => _message; private set { if (SetProperty(ref _message, value)) OnPropertyChanged(nameof(HasMessage)); } }
    public bool HasMessage => Message is not null;

    private void OnBusyChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanExport));
    }

    /// <summary>
    /// Zero stands for an unknown champion. Unlike OpponentChampionId, a stored id is passed
    /// through without any range check.
    /// </summary>
    private int ChampionId() =>
        _engine.MyChampionName is { } name && _workspace?.Catalog?.ByName.TryGetValue(name, out var c) == true
            ? c.NumericId ?? 0 : 0;

    /// <summary>
    /// Zero stands for an unknown opponent. That covers no choice, a name missing from the catalog,
    /// and an id that is missing or not positive.
    /// </summary>
    private int OpponentChampionId() =>
        _opponent != null && _workspace?.Catalog?.ByName.TryGetValue(_opponent, out var c) == true
            && c.NumericId is { } id && id > 0 ? id : 0;

    private DraftInputs Inputs()
    {
        var observation = _observation();
        var timing = RuneApplyTiming.Decision.StageUnknown;
        // Rune timing is taken from the observed timer, aged from the observation time to now.
        // Without a timer it stays StageUnknown.
        if (observation is { Session.Timer: { } timer })
            timing = DraftContextBuilder.AgedTiming(
                timer.Phase, timer.AdjustedTimeLeftInPhase, timer.IsInfinite,
                timer.InternalNowInEpochMs, observation.At, DateTimeOffset.UtcNow);

        return new DraftInputs(
            InSelect: _engine.Phase == Phase.InSelect && observation != null,
            ModeConfirmed: observation?.ModeConfirmed == true && _engine.ModeConfirmed,
            Mode: _engine.GameMode, Generation: _engine.DraftGeneration,
            ChampionId: ChampionId(), ChampionName: _engine.MyChampionName,
            Role: _engine.AssignedRole, Popular: _engine.Advice,
            Opponent: _opponent,
            Matchup: _matchupState, MatchupAdvice: _matchupAdvice,
            Timing: timing);
    }

    /// <summary>Captured with everything a completed click needs — champion id
    /// and generation included, so a selection-resync between capture and
    /// completion cannot change the export label.</summary>
    public DraftDisplay? CurrentDisplay()
    {
        SyncContext();
        var inputs = Inputs();
        if (!inputs.InSelect) return null;
        return new DraftDisplay(
            DraftContextBuilder.Snapshot(inputs), inputs.Generation,
            _choiceToken, OpponentChampionId(),
            DraftContextBuilder.DisplayedSource(inputs));
    }

    public DraftActionContext? CurrentContext()
    {
        SyncContext();
        return DraftContextBuilder.Context(Inputs());
    }

    /// <summary>Recompute the display for the current observation. Idempotent
    /// and cheap enough to call on every poll.</summary>
    public void Refresh()
    {
        SyncContext();

        var opponents = _engine.EnemyKnown ? _engine.EnemyNames : Array.Empty<string>();
        // Rebuild the collection only when its contents differ, so bound lists are not reset on
        // every poll.
        if (!_opponentChoices.SequenceEqual(opponents))
        {
            _opponentChoices.Clear();
            foreach (var name in opponents) _opponentChoices.Add(name);
        }
        // An opponent who has left the enemy list is dropped. Choose(null) bumps the token and
        // calls Refresh again, and that nested pass finds the list already in sync.
        if (_opponent != null && !_opponentChoices.Contains(_opponent)) Choose(null);

        var inputs = Inputs();
        SourceNotice = DraftContextBuilder.SourceNotice(inputs);
        LaneOpponentRow = DraftContextBuilder.LaneOpponentRow(inputs);

        var build = DraftContextBuilder.DisplayedBuild(inputs);
        var items = _workspace?.Items;
        var runes = _workspace?.Runes;
        var patch = _workspace?.Patch;
        // Presentation derives from the displayed build and this exact catalog
        // pair, not from whether the enemy choice changed: a row or neutral
        // moving between catalogs reorders a shared entry, and the shell must
        // catch up.
        if (_presentedBuild is not (var presentedBuild, var presentedItems, var presentedRunes, var presentedPatch)
            || !ReferenceEquals(presentedBuild, build)
            || !ReferenceEquals(presentedItems, items)
            || !ReferenceEquals(presentedRunes, runes)
            || !string.Equals(presentedPatch, patch, StringComparison.Ordinal))
        {
            // The snapshot records the exact build and catalog references and the patch string. A
            // later poll re-runs presentation only when one of them is replaced.
            _presentedBuild = (build, items, runes, patch);
            if (build == null)
            {
                Groups = Array.Empty<ItemGroup>();
                Runes = null;
            }
            else
            {
                // The empty set is a fresh instance on every call, so no item ids are carried
                // between presentations.
                Groups = BuildPresentation.Groups(build, new HashSet<int>(), _workspace?.Items, _workspace?.Patch);
                Runes = BuildPresentation.Runes(build.RunePage, _workspace?.Runes ?? RuneCatalog.Empty,
                    BuildSourceLabels.RuneCaption(build.RunePage));
            }
        }

        // Disabled reasons share the decision with Core; an unconfirmed phone
        // rune change owns the apply hint.
        var snapshot = inputs.InSelect ? DraftContextBuilder.Snapshot(inputs) : null;
        // The order of checks decides which reason wins. A missing controller comes first, then
        // being out of select, then an unconfirmed phone rune change, and only after those the
        // Core block.
        ApplyHint = _controller == null
            ? TExtension.Translate("Rune apply is not connected in this build.")
            : snapshot == null
                ? TExtension.Translate("Not in champ select.")
                : _controller.PhoneRuneChangeUnconfirmed
                    ? _controller.PhoneRuneApplyHint
                    : PublicDraftActions.RuneApplyBlockFor(snapshot) is { } applyBlock
                        ? PublicDraftActionController.BlockCopy(applyBlock)
                        : null;
        ExportHint = _controller == null
            ? TExtension.Translate("Item export is not connected in this build.")
            : snapshot == null
                ? TExtension.Translate("Not in champ select.")
                : PublicDraftActions.ExportBlock(snapshot) is { } block
                    ? ExportHintText(snapshot, block)
                    : null;

        OnPropertyChanged(nameof(Opponent));
        OnPropertyChanged(nameof(HasOpponent));
        OnPropertyChanged(nameof(CanChooseOpponent));
        OnPropertyChanged(nameof(ShowRetryMatchup));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanExport));
    }

    /// <summary>Control copy for disabled controls. The matchup-loading
    /// reasons carry the enemy that is loading, the rest are fixed copy:
    /// clicking cannot change another champion's loading state, so they must
    /// not present as actionable.</summary>
    private static string ExportHintText(DraftSnapshot s, string block)
    {
        // Matched against Core's exact block text. A block that matches none of these cases is
        // shown as is, without translation.
        if (block == "No build source for this mode.")
            // This block means only that the mode has no build source
            // (Mayhem) — a confirmed mode with a selected enemy must not
            // read "Choose an opponent" here and hide the real reason.
            return TExtension.Translate("No build source for this mode.");
        // This is equal only when the block names the same enemy that the snapshot reports as
        // loading.
        if (s.LoadingOpponent is { } loading && block == "Waiting for the " + loading + " matchup…")
            return TExtension.Translate("Waiting for the {0} matchup…", GameText.Champion(loading));
        return block switch
        {
            "Checking the matchup again…" => TExtension.Translate("Checking the matchup again…"),
            "This build has no exportable item blocks" => TExtension.Translate("This build has no exportable item blocks."),
            "Item export is available for popular builds" => TExtension.Translate("Item export is available for popular builds only."),
            _ => block,
        };
    }

    /// <summary>When the live context (champion, generation, role) changes,
    /// stale opponent/matchup state must not survive into the new context.</summary>
    private void SyncContext()
    {
        var context = (_engine.DraftGeneration, _engine.MyChampionName, _engine.AssignedRole);
        // The first call always falls through, because _lastContext starts null. Clearing Message
        // is how the first sync and every later context change begin with no action message.
        if (_lastContext is { } last &&
            last.Generation == context.DraftGeneration &&
            last.Name == context.MyChampionName &&
            last.Role == context.AssignedRole)
            return;

        _lastContext = context;
        // A context change clears the opponent and any in-flight load. Skipping this when nothing
        // is set avoids a token bump that would needlessly cancel a pending apply or export.
        if (_opponent != null || _matchupState != MatchupLoadState.None) ResetOpponent();
        Message = null;
    }

    private void ResetOpponent()
    {
        BumpToken();
        _coordinator?.Cancel();
        _opponent = null;
        _matchupKey = null;
        _matchupAdvice = null;
        _matchupState = MatchupLoadState.None;
    }

    /// <summary>Any change that can make an in-flight export or apply target a
    /// different build or context must retract it.</summary>
    private void BumpToken() => _choiceToken++;

    private void Choose(string? name)
    {
        _coordinator?.Cancel();
        BumpToken();
        Message = null;
        _matchupAdvice = null;
        _matchupKey = null;

        // A name outside the current choices, or a choice made while choosing is not allowed,
        // resets to no opponent instead of starting a load.
        if (name == null || !_opponentChoices.Contains(name) || !CanChooseOpponent)
        {
            _opponent = null;
            _matchupState = MatchupLoadState.None;
        }
        else
        {
            _opponent = name;
            _matchupState = MatchupLoadState.Loading;
            // The fire-and-forget load sets Loading again and calls Refresh itself. The Refresh
            // below this still runs first and shows Loading at once.
            _ = LoadAsync(force: false);
        }
        Refresh();
    }

    private async Task LoadAsync(bool force)
    {
        var opponent = _opponent;
        var subject = _engine.MyChampionName;
        var role = _engine.AssignedRole;
        if (opponent == null || subject == null) return;

        // Without a provider, or with no assigned role (fill or blind), there is no matchup to fetch. The state goes
        // straight to NoData instead of staying at Loading.
        if (_coordinator == null || role == MetaRole.Unknown)
        {
            _matchupState = MatchupLoadState.NoData;
            Refresh();
            return;
        }

        // Capture the token before the first await. It is compared after the fetch, and it must
        // come after any BumpToken done by the caller, such as Choose or retry.
        var token = _choiceToken;
        var key = new StudyMatchupKey("opgg.matchup.v1", subject, opponent, role, "provider-default");
        _matchupKey = key;
        _matchupState = MatchupLoadState.Loading;
        _matchupAdvice = null;
        Refresh();

        MatchupAdvice? advice = null;
        var failed = false;
        try
        {
            // A superseded load returns quietly because a newer request for the same coordinator
            // now owns the result. Cancellation also returns quietly and leaves state to whoever
            // cancelled.
            var (served, superseded) = await _coordinator.LoadAsync(key, force).ConfigureAwait(true);
            if (superseded) return;
            advice = served;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) { failed = true; }

        // Drop the result when anything moved during the await. The token catches a new choice,
        // retry or context reset, the key catches a newer load, and the opponent check catches a
        // re-pick of a different enemy, so a slow response can never overwrite a newer state.
        if (token != _choiceToken || !Equals(key, _matchupKey) || _opponent != opponent) return;

        // A thrown fetch and a null answer both end as Transient, which is the only state where
        // ShowRetryMatchup is true.
        if (failed || advice == null) _matchupState = MatchupLoadState.Transient;
        else if (advice.Result is MatchupResult.BuildCase)
        {
            _matchupState = MatchupLoadState.Served;
            _matchupAdvice = advice;
        }
        else
        {
            // A complete answer with no build case means the matchup has no data, so no retry is
            // offered. An incomplete answer is treated like a failure and shows the retry button.
            _matchupState = advice.AdviceComplete ? MatchupLoadState.NoData : MatchupLoadState.Transient;
        }
        Refresh();
    }

    private async Task RunApplyAsync()
    {
        if (_controller == null) return;
        // One capture does the VM bookkeeping and yields the display; the
        // guarded apply consumes that same display's token and generation, so
        // a poll reconciliation after selection reads as intervening.
        var result = await _controller.ApplyRunesAsync(() => CurrentDisplay()).ConfigureAwait(true);
        if (result != null) Message = result;
        Refresh();
    }

    private async Task RunExportAsync()
    {
        if (_controller == null) return;
        // One display supplies the token and the generation the export guard
        // compares, so a poll reconciliation after click invalidates the write.
        var display = CurrentDisplay();
        // Outside champ select there is no display to guard, so report it here instead of calling
        // the controller.
        if (display is null)
        {
            Message = new ActionMessage(TExtension.Translate("Not exported"),
                TExtension.Translate("Not in champ select."), false);
            return;
        }
        var token = display.ChoiceToken;
        var generation = display.Generation;
        // The second delegate rebuilds the display when the guard is checked, after the click. Any
        // token bump or generation change since the capture makes the guard false, so the export
        // is not written.
        var result = await _controller.ExportAsync(
            () => CurrentContext(),
            () =>
            {
                var current = CurrentDisplay();
                return current is not null && current.ChoiceToken == token && current.Generation == generation;
            }).ConfigureAwait(true);
        if (result != null) Message = result;
        Refresh();
    }

    public void Dispose()
    {
        _coordinator?.Cancel();
        // Unsubscribe so the controller's event no longer keeps this view model reachable.
        if (_controller != null) _controller.BusyChanged -= OnBusyChanged;
    }
}
