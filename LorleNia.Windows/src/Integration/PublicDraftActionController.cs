/*
 * Runs two opt-in draft actions behind one busy flag: writing a recommended rune page through an
 * LcuRuneWriter, and saving an item-set JSON file. Both first pass Gate, then set busy and raise
 * BusyChanged, and clear it again in a finally block. The rune path runs a writer preview, then a
 * modal confirmation window that closes itself once the build is no longer current, then repeated
 * freshness checks. The write itself re-validates live state through a callback that alternates
 * between the UI dispatcher and a fresh draft read. Export hands PublicExport callbacks for the
 * current context, legality against the live item catalog, a save dialog and the file write.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using LorleNia.Windows.ChampSelect;
using LorleNia.Windows.Localization;
using LorleNia.Windows.Shell;
using SelroTro.Domain.Availability;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.League;
using SelroTro.Domain.Localization;
using SelroTro.Domain.PublicActions;
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Telemetry;

namespace LorleNia.Windows.Integration;

/// <summary>
/// Opt-in draft writes. One at a time; a second invocation while one is in flight is refused,
/// never queued. Apply-runes re-reads live state before it writes; export writes one local
/// JSON file the user chose and never asks League to load it.
/// </summary>
public sealed class PublicDraftActionController : IDisposable
{
    /// <summary>
    /// Token passed to the preview, the apply and every fresh read; Dispose cancels it, and
    /// ValidateContextAsync treats cancellation as "no longer valid".
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly LcuRuneWriter _writer;
    /// <summary>
    /// The next three predicates are evaluated on every Gate call and again inside UiStillValid, so
    /// their answers can change between click and write.
    /// </summary>
    private readonly Func<bool> _availabilityPermitted;
    private readonly Func<bool> _windowVisible;
    private readonly Func<bool> _exclusiveInstance;
    /// <summary>
    /// Live re-read of champ select and gameflow, used only by ValidateContextAsync to compare
    /// against what the user saw.
    /// </summary>
    private readonly Func<CancellationToken, Task<FreshDraftRead>> _freshRead;
    /// <summary>
    /// Current draft generation; a mismatch with DraftDisplay.Generation means the draft moved on
    /// since the display was captured.
    /// </summary>
    private readonly Func<int> _engineGeneration;
    /// <summary>
    /// Read at legality-check time during export, not at construction, so the check uses whatever
    /// catalog is live then.
    /// </summary>
    private readonly Func<ItemCatalogSnapshot?> _liveItems;
    /// <summary>
    /// Dispatcher on which ValidateContextAsync runs the UI-side checks.
    /// </summary>
    private readonly Dispatcher _ui;
    // Only the production constructor creates one, and Dispose is the only place that
    // tears it down. The internal test constructor leaves it null.
    private readonly PublicRuneTransport? _ownedTransport;
    /// <summary>
    /// Defaults to "never unconfirmed" when no predicate is supplied; reads go through
    /// PhoneRuneChangeUnconfirmed, which turns a throw into true.
    /// </summary>
    private readonly Func<bool> _phoneRuneChangeUnconfirmed;
    /// <summary>
    /// Left null when not supplied; PhoneRuneReviewShown then reports true, which selects the
    /// "review it first" wording.
    /// </summary>
    private readonly Func<bool>? _phoneRuneReviewShown;
    /// <summary>
    /// In-flight guard for both actions, changed only through SetBusy; a call that arrives while it
    /// is true gets null back, so the UI shows no message.
    /// </summary>
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// The open confirmation window, kept so Dispose can close it; cleared once ShowDialog returns.
    /// </summary>
    private Window? _confirmation;

    /// <summary>
    /// Production wiring: builds and owns the transport and the writer, and binds the draft
    /// callbacks to the poll loop.
    /// </summary>
    public PublicDraftActionController(
        IKeyValueStore keyValueStore,
        string appVersion,
        Func<bool> availabilityPermitted,
        Func<bool> windowVisible,
        ChampSelectPollLoop pollLoop,
        Func<ItemCatalogSnapshot?> liveItems,
        Action<string>? logError = null,
        Func<bool>? phoneRuneChangeUnconfirmed = null,
        // Whether the user has reviewed at least one phone-runes change since unlock. Only
        // ever affects which REFUSAL text is shown — adding this can never cause, question,
        // or alter a rune write.
        Func<bool>? phoneRuneReviewShown = null)
    {
        // Captures the dispatcher of the constructing thread; ValidateContextAsync later marshals
        // its UI checks onto it.
        _ui = Dispatcher.CurrentDispatcher;
        _phoneRuneChangeUnconfirmed = phoneRuneChangeUnconfirmed ?? (() => false);
        _phoneRuneReviewShown = phoneRuneReviewShown;
        // The transport receives the same phone-unconfirmed predicate that gates writes here, so
        // both layers see one signal.
        var transport = new PublicRuneTransport(logError, _phoneRuneChangeUnconfirmed);
        _ownedTransport = transport;
        // Rune-page ownership is persisted per user under local application data, in a file
        // separate from the key-value store.
        var ownershipPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorleNia.Windows.PublicBeta", "rune-ownership.json");
        // The availability callback ignores its token and runs the strict check on each
        // invocation, with this build's availability scope.
        _writer = new LcuRuneWriter(
            async ct => await AppAvailability.CheckStrictAsync(
                null, appVersion, keyValueStore, scope: BuildIdentity.AvailabilityScope),
            transport,
            new FileRunePageOwnershipStore(ownershipPath));
        _availabilityPermitted = availabilityPermitted;
        _windowVisible = windowVisible;
        // Read on every call, so the gate follows the current single-instance state rather than
        // the state at startup.
        _exclusiveInstance = () => BuildIdentity.HasExclusiveInstance;
        // Both delegates are bound to this poll loop instance; the generation is read from its
        // engine at each check.
        _freshRead = pollLoop.ReadFreshAsync;
        _engineGeneration = () => pollLoop.Engine.DraftGeneration;
        _liveItems = liveItems;
    }

    /// <summary>
    /// Test wiring: every dependency is injected and no transport is owned, so Dispose has none to
    /// dispose. With no review-shown predicate, the refusal text is always the "review it first"
    /// variant.
    /// </summary>
    internal PublicDraftActionController(
        LcuRuneWriter writer,
        Func<bool> availabilityPermitted,
        Func<bool> windowVisible,
        Func<bool> exclusiveInstance,
        Func<CancellationToken, Task<FreshDraftRead>> freshRead,
        Func<int> engineGeneration,
        Func<ItemCatalogSnapshot?> liveItems,
        Dispatcher ui,
        Func<bool>? phoneRuneChangeUnconfirmed = null)
    {
        _phoneRuneChangeUnconfirmed = phoneRuneChangeUnconfirmed ?? (() => false);
        _writer = writer;
        _availabilityPermitted = availabilityPermitted;
        _windowVisible = windowVisible;
        _exclusiveInstance = exclusiveInstance;
        _freshRead = freshRead;
        _engineGeneration = engineGeneration;
        _liveItems = liveItems;
        _ui = ui;
    }

    /// <summary>
    /// Exposed so the UI can disable both action buttons while either action runs; BusyChanged
    /// signals each flip.
    /// </summary>
    public bool IsBusy => _busy;

    /// <summary>True while a newer iPhone rune change is awaiting review. Fails closed: if
    /// the read itself throws, the safe answer is unconfirmed, not clear.</summary>
    public bool PhoneRuneChangeUnconfirmed
    {
        get
        {
            try { return _phoneRuneChangeUnconfirmed(); }
            catch (Exception) { return true; }
        }
    }

    /// <summary>
    /// Raised on each SetBusy, both when a run starts and when it ends, on the thread that is
    /// running the action.
    /// </summary>
    public event Action? BusyChanged;

    public static string PhoneRuneHint =>
        TExtension.Translate("Check League and review the iPhone rune change first");

    public static string PhoneRuneRefusal =>
        TExtension.Translate("An iPhone rune change isn't confirmed yet. Check League and review it first; nothing was changed.");

    /// <summary>Shown instead when <see cref="PhoneRuneRefusal"/>'s basis — at least one reviewed
    /// phone-runes change this session — doesn't exist yet. Never "review the iPhone change
    /// first": there's nothing to review.</summary>
    public static string PhoneNotReadyHint =>
        TExtension.Translate("Waiting for the iPhone companion — see the iPhone page");

    /// <summary>
    /// Paired with PhoneNotReadyHint; PhoneRuneRefusalText picks it under the same condition that
    /// PhoneRuneApplyHint uses to pick the hint.
    /// </summary>
    public static string PhoneNotReadyRefusal =>
        TExtension.Translate("The iPhone companion hasn't confirmed there's no pending iPhone rune change on this PC yet, so runes weren't changed. Open the iPhone page to see why.");

    /// <summary>The hint shown while the apply button is disabled. Distinguishes the two
    /// unconfirmed reasons so the button never claims the user should review a change when no
    /// reviewed change exists to review yet; shares the exact condition that picks
    /// <see cref="PhoneRuneRefusal"/> vs <see cref="PhoneNotReadyRefusal"/> at write time.</summary>
    public string PhoneRuneApplyHint => PhoneRuneReviewShown ? PhoneRuneHint : PhoneNotReadyHint;

    /// <summary>The refusal shown when a write attempt is refused — see
    /// <see cref="PhoneRuneApplyHint"/> for why the distinction exists.</summary>
    private string PhoneRuneRefusalText => PhoneRuneReviewShown ? PhoneRuneRefusal : PhoneNotReadyRefusal;

    /// <summary>
    /// Null predicate gives true; a throwing predicate gives false. For example, a predicate that
    /// throws makes both the hint and the refusal use the "waiting for the iPhone companion"
    /// wording.
    /// </summary>
    private bool PhoneRuneReviewShown
    {
        get
        {
            if (_phoneRuneReviewShown is null) return true;
            try { return _phoneRuneReviewShown(); }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: with a second instance open and the
    /// window hidden, the user sees the other-window message. After disposal it returns false with
    /// a null refusal, so callers return null silently.
    /// </summary>
    private bool Gate(out ActionMessage? refusal)
    {
        refusal = null;
        if (_disposed) return false;
        if (!_exclusiveInstance())
        {
            refusal = new ActionMessage(TExtension.Translate("Not available"),
                TExtension.Translate("Another LorleNia window already controls this account. Close it to use this action."), false);
            return false;
        }
        if (!_availabilityPermitted())
        {
            refusal = new ActionMessage(TExtension.Translate("Not available"), TExtension.Translate("LorleNia is currently unavailable."), false);
            return false;
        }
        if (!_windowVisible())
        {
            refusal = new ActionMessage(TExtension.Translate("Not available"), TExtension.Translate("Open the LorleNia window to use this action."), false);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Both actions set busy before their try block and clear it in finally, so every exit path,
    /// including exceptions, fires BusyChanged twice.
    /// </summary>
    private void SetBusy(bool value)
    {
        _busy = value;
        BusyChanged?.Invoke();
    }

    /// <summary>
    /// `current` is re-invoked at every checkpoint and compared against the first value, `shown`,
    /// so each await or modal step can end in Changed(). Returns null when already busy, after
    /// disposal, or when the user cancels the dialog.
    /// </summary>
    public async Task<ActionMessage?> ApplyRunesAsync(Func<DraftDisplay?> current)
    {
        if (_busy) return null;
        if (!Gate(out var refusal)) return refusal;
        SetBusy(true);
        try
        {
            var ct = _lifetime.Token;
            // Captured once; every later check compares against this exact display, so the user
            // consents to this build and no later one.
            var shown = current();
            if (shown is null)
                return new ActionMessage(TExtension.Translate("Not applied"), TExtension.Translate("No draft is on screen."), false);
            // The same block logic the screen uses, applied to the captured snapshot, so a stale
            // button press still gets the reason text.
            var staticBlock = PublicDraftActions.RuneApplyBlockFor(shown.Snapshot);
            if (staticBlock is not null)
                return new ActionMessage(TExtension.Translate("Not applied"), BlockCopy(staticBlock), false);
            var context = shown.Snapshot.Context!;
            var page = PublicDraftActions.ApplicableRunePage(context);
            if (page is null)
                return new ActionMessage(TExtension.Translate("Not applied"), TExtension.Translate("This build has no rune page."), false);

            // Blocks the WRITE, not just the screen's suggestion — a stale button click or a
            // direct controller caller must not be able to bypass what the UI already shows.
            if (PhoneRuneChangeUnconfirmed)
                return new ActionMessage(TExtension.Translate("Not applied"), PhoneRuneRefusalText, false);

            // After this await the draft may have moved, so the display is re-compared before the
            // preview result is trusted.
            var preview = await _writer.PreviewAsync(shown.Snapshot.ModeConfirmed, ct);
            if (!SameDisplay(current(), shown))
                return Changed();
            RuneApplyTicket ticket;
            RuneApplyIntent intent;
            // Only Create and Update carry a ticket forward; an unrecognised preview is reported
            // as a changed draft rather than attempted.
            switch (preview)
            {
                case RuneApplyPreview.Create c:
                    ticket = c.Ticket;
                    intent = RuneApplyIntent.Create;
                    break;
                case RuneApplyPreview.Update u:
                    ticket = u.Ticket;
                    intent = RuneApplyIntent.Update;
                    break;
                case RuneApplyPreview.Refused r:
                    return new ActionMessage(TExtension.Translate("Not applied"), RefusalCopy(r.Reason), false);
                case RuneApplyPreview.Failed f:
                    return new ActionMessage(TExtension.Translate("Not applied"), FailureCopy(f.Failure), false);
                default:
                    return Changed();
            }
            // Blocks on a modal dialog. The freshness predicate includes the phone check, so a
            // phone rune change arriving while the dialog is open closes it. The return value then
            // separates that refusal from a plain cancel.
            if (!ConfirmOwned(intent, context, shown.Source,
                    () => SameDisplay(current(), shown) && !PhoneRuneChangeUnconfirmed))
            {
                return PhoneRuneChangeUnconfirmed
                    ? new ActionMessage(TExtension.Translate("Not applied"), PhoneRuneRefusalText, false)
                    : null; // user cancelled; not an error
            }
            // ShowDialog pumps messages, so state can change while it is open; both the phone
            // check and the display are checked again before writing.
            if (PhoneRuneChangeUnconfirmed)
                return new ActionMessage(TExtension.Translate("Not applied"), PhoneRuneRefusalText, false);
            if (!SameDisplay(current(), shown))
                return Changed();

            // The writer is given ValidateContextAsync as a ContextValidity callback and the
            // lifetime token; any validation past this point depends on when the writer calls it.
            var outcome = await _writer.ApplyAsync(page, shown.Snapshot.ModeConfirmed, ticket,
                new LcuRuneWriter.ContextValidity(() => ValidateContextAsync(shown, current, ct)), ct);
            // Telemetry records only Created and Updated outcomes; refusals and failures are not
            // counted.
            if (outcome is RuneApplyOutcome.Created or RuneApplyOutcome.Updated)
                UsageTelemetryHooks.Feature(TelemetryFeature.RuneApply);
            return outcome switch
            {
                RuneApplyOutcome.Created => new ActionMessage(TExtension.Translate("Runes applied"),
                    TExtension.Translate("Created the “{0}” rune page for {1} and selected it.", "LorleNia", DisplayChampion(context)), true),
                RuneApplyOutcome.Updated => new ActionMessage(TExtension.Translate("Runes applied"),
                    TExtension.Translate("Updated the “{0}” rune page for {1} and selected it.", "LorleNia", DisplayChampion(context)), true),
                RuneApplyOutcome.Refused r => new ActionMessage(TExtension.Translate("Not applied"), RefusalCopy(r.Reason), false),
                RuneApplyOutcome.Failed f => new ActionMessage(TExtension.Translate("Not applied"), FailureCopy(f.Failure), false),
                _ => Changed()
            };
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Shared message for every path where the display, preview or outcome no longer matches the
    /// captured build.
    /// </summary>
    private static ActionMessage Changed() => new(
        TExtension.Translate("Not applied"), TExtension.Translate("The draft or selected build changed. Nothing was written; try again with the current build."), false);

    /// <summary>
    /// Used for the success messages, so the champion name comes from GameText rather than the raw
    /// context value.
    /// </summary>
    internal static string DisplayChampion(DraftActionContext c)
        => GameText.Champion(c.ChampionId, c.ChampionName);

    /// <summary>
    /// Live-only: everything that was fresh at click is still unchanged when the write
    /// actually fires — the session and the gameflow bracket re-read, the UI display still
    /// current, and nothing invalidated mid grace-window.
    /// </summary>
    private async Task<bool> ValidateContextAsync(DraftDisplay shown, Func<DraftDisplay?> current, CancellationToken ct)
    {
        try
        {
            // Checked first so a disposed controller or cancelled token never touches the
            // dispatcher or the client.
            if (_disposed || ct.IsCancellationRequested) return false;
            if (!await _ui.InvokeAsync(() => UiStillValid(shown, current)).Task.ConfigureAwait(false)) return false;
            var read = await _freshRead(ct).ConfigureAwait(false);
            // A null read or any mismatch fails here without a second dispatcher round trip.
            if (read is null || !LiveMatches(read, shown)) return false;
            return await _ui.InvokeAsync(() => UiStillValid(shown, current) && LiveMatches(read, shown)).Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// The `current()!` in the last clause cannot be null: SameDisplay earlier in the &amp;&amp;
    /// chain already returned false for a null display. It re-runs Gate's predicates plus the
    /// generation, availability and static-block checks.
    /// </summary>
    private bool UiStillValid(DraftDisplay shown, Func<DraftDisplay?> current) =>
        !_disposed && _exclusiveInstance() && _availabilityPermitted() && _windowVisible()
        && SameDisplay(current(), shown)
        && _engineGeneration() == shown.Generation
        && shown.Snapshot.AppAvailable
        && PublicDraftActions.RuneApplyBlockFor(current()!.Snapshot) is null;

    /// <summary>Every field <see cref="PublicDraftActions.RuneApplyBlockFor"/> keys on, so a
    /// button click and a direct controller caller can't read the same display and reach
    /// different outcomes.</summary>
    internal static bool SameDisplay(DraftDisplay? now, DraftDisplay shown) =>
        now is not null && now.Generation == shown.Generation && now.ChoiceToken == shown.ChoiceToken
        && now.OpponentChampionId == shown.OpponentChampionId && now.Source == shown.Source
        && now.Snapshot == shown.Snapshot;

    /// <summary>The live re-read must still correspond to the build the user saw: still ChampSelect,
    /// still the same meta route and champion and position, the exact same opponent visibly
    /// locked (or still genuinely unknown) — and, deliberately, the same SELECTED matchup too: a
    /// different visible opponent is a different build to consent to, never because a page
    /// happened to exist for it.</summary>
    internal bool LiveMatches(FreshDraftRead read, DraftDisplay shown)
    {
        // The controller cannot judge a display without a context, so a missing one fails instead
        // of being treated as a match.
        var context = shown.Snapshot.Context;
        if (context is null) return false;
        if (read.Select is not ChampSelectFetch.SessionFetch selectFetch) return false;
        if (read.Gameflow is not GameflowFetch.SessionFetch flowFetch) return false;
        // Only the exact phase string "ChampSelect" passes; any other gameflow phase fails.
        if (flowFetch.Session.Phase != "ChampSelect") return false;
        if (flowFetch.Session.ResolvedMapId is not { } mapId) return false;
        var liveRoute = MetaModeRouteResolver.ResolveMetaMode(mapId);
        // An unsupported route fails even when it equals the context's mode, so no build is
        // applied for a route without a source.
        if (liveRoute is MetaModeRoute.UnsupportedRoute || liveRoute != context.Mode) return false;

        var session = selectFetch.Session;
        if (session.MyTeam is null) return false;
        // The local player is located by the session's local cell id; a team without that cell
        // fails.
        var local = session.MyTeam.FirstOrDefault(c => c.CellId == session.LocalPlayerCellId);
        if (local is null) return false;
        var readout = ChampSelectReadout.Resolve(session);
        // A champion id of zero or below means no pick yet, so it fails before being compared with
        // the context's champion.
        if (readout.MyChampionId <= 0 || readout.MyChampionId != context.ChampionId) return false;
        // The live assigned position is mapped to a role and compared by name, ignoring case, with
        // the role stored in the context.
        if (!string.Equals(MetaRoleExtensions.FromLivePosition(local.AssignedPosition).ToString(),
                context.Role, StringComparison.OrdinalIgnoreCase)) return false;
        var timer = session.Timer;
        if (timer is null) return false;
        // Timing is aged from the read time to now, so a read that took a while can still fail.
        // Any decision other than Allowed refuses.
        if (DraftContextBuilder.AgedTiming(timer.Phase, timer.AdjustedTimeLeftInPhase, timer.IsInfinite,
                timer.InternalNowInEpochMs, read.At, DateTimeOffset.UtcNow) != RuneApplyTiming.Decision.Allowed)
            return false;

        if (!DraftContextBuilder.OpponentStillVisible(context, shown.OpponentChampionId,
                readout.EnemyChampionIds, readout.EnemyKnown)) return false;

        // Checked last, so a draft that advanced while the live read was in flight still fails.
        return _engineGeneration() == shown.Generation;
    }

    /// <summary>
    /// Builds and shows a modal WPF confirmation. Returns true only if Confirm was clicked, the
    /// controller is not disposed, and the build is still fresh at the moment the dialog returns.
    /// </summary>
    private bool ConfirmOwned(RuneApplyIntent intent, DraftActionContext context,
        BuildDataSource? source, Func<bool> stillFresh)
    {
        var question = DraftContextBuilder.ConfirmationQuestion(context, intent == RuneApplyIntent.Create, "LorleNia");
        var basis = DraftContextBuilder.ConfirmationBasisLine(context, DraftContextBuilder.SourceName(source));
        var suffix = DraftContextBuilder.ConfirmationTitleSuffix(context);
        // Centres on the main window when there is one, otherwise on the screen.
        var owner = Application.Current?.MainWindow;
        var win = new Window
        {
            Title = suffix.Length > 0
                ? TExtension.Translate(intent == RuneApplyIntent.Create ? "Create rune page {0}" : "Update rune page {0}", suffix)
                : TExtension.Translate(intent == RuneApplyIntent.Create ? "Create rune page" : "Update rune page"),
            FlowDirection = AppLanguage.MainFlowDirection, Language = AppLanguage.MainXmlLanguage,
            Owner = owner, WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight, MaxWidth = 460,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Background = ThemeBrush("HudWindowBackgroundBrush", System.Windows.Media.Color.FromRgb(20, 23, 31)),
            Foreground = ThemeBrush("HudTextPrimaryBrush", System.Windows.Media.Color.FromRgb(245, 245, 245))
        };
        var confirm = new System.Windows.Controls.Button
            { Content = intent == RuneApplyIntent.Create ? TExtension.Translate("Create “{0}”", "LorleNia") : TExtension.Translate("Update “{0}”", "LorleNia"), MinWidth = 130 };
        // Cancel is both the default and the cancel button, so Enter and Escape both decline; only
        // an explicit Confirm click sets the result.
        var cancel = new System.Windows.Controls.Button
            { Content = TExtension.Translate("Cancel"), IsDefault = true, IsCancel = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var result = false;
        confirm.Click += (_, _) => { result = true; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        var buttons = new System.Windows.Controls.StackPanel
            { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
        if (basis is not null)
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = basis, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(new System.Windows.Controls.TextBlock
            { Text = TExtension.Translate("LorleNia only writes this one page. Your other rune pages are not changed."), TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(buttons);
        win.Content = panel;
        // Focus starts on Cancel, so a stray key press does not confirm the write.
        win.Loaded += (_, _) => cancel.Focus();
        // Re-check every quarter second and close the confirmation as soon as the build it
        // describes is no longer current.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Ticks run on the dispatcher inside ShowDialog's nested loop; a stale build forces the
        // result to false before closing, even after Confirm was clicked.
        timer.Tick += (_, _) => { if (_disposed || !stillFresh()) { result = false; win.Close(); } };
        // Set before the dialog opens so Dispose can close it while ShowDialog is blocking.
        _confirmation = win;
        timer.Start();
        try { win.ShowDialog(); }
        finally { timer.Stop(); _confirmation = null; }
        // Repeats the freshness check after closing to cover a click that lands between two 250 ms
        // ticks.
        return result && !_disposed && stillFresh();
    }

    /// <summary>
    /// Uses the same busy and Gate rules as rune apply. `contextAllowsExport` is checked up front
    /// and again inside CurrentContext during the run.
    /// </summary>
    public async Task<ActionMessage?> ExportAsync(Func<DraftActionContext?> current, Func<bool> contextAllowsExport)
    {
        if (_busy) return null;
        if (!Gate(out var refusal)) return refusal;
        SetBusy(true);
        try
        {
            var context = current();
            // A missing context and a context that disallows export share one message.
            if (context is null || !contextAllowsExport())
                return new ActionMessage(TExtension.Translate("Not exported"), TExtension.Translate("This build has no exportable item blocks."), false);
            var request = PublicDraftActions.ExportRequest(context, context.ChampionId);
            if (request is null)
                return new ActionMessage(TExtension.Translate("Not exported"), TExtension.Translate("Item export is available for popular builds only."), false);
            // CurrentContext yields null once export is disallowed or the controller is disposed.
            // Legality uses the catalog live at that moment. The synchronous save dialog is
            // wrapped in a completed task.
            var effects = new ExportEffects
            {
                CurrentContext = () => !contextAllowsExport() || _disposed ? null : current(),
                RequestFor = c => PublicDraftActions.ExportRequest(c, c.ChampionId),
                Legality = r => Task.FromResult(r.IsLegal(_liveItems())),
                ChooseDestination = r => Task.FromResult(ChooseDestination(r)),
                Write = (bytes, path) => File.WriteAllBytes(path, bytes)
            };
            var result = await PublicExport.RunExportAsync(request, context, effects);
            // Only a Saved result is counted; cancels and refusals are not.
            if (result is ExportResult.Saved)
                UsageTelemetryHooks.Feature(TelemetryFeature.ItemExport);
            return ExportMessage(result);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Cancelled maps to null, so the UI shows nothing. Any result not listed falls through to the
    /// could-not-save message.
    /// </summary>
    internal static ActionMessage? ExportMessage(ExportResult result) => result switch
    {
        ExportResult.Saved s => new ActionMessage(TExtension.Translate("File saved"),
            TExtension.Translate("Saved “{0}”. In League, open your item sets, choose Import item set, and select this file. LorleNia did not change your League client.", Path.GetFileName(s.Path)), true),
        ExportResult.Cancelled => null,
        ExportResult.NotLegal => new ActionMessage(TExtension.Translate("Not exported"), TExtension.Translate("An item in this build could not be verified for the current patch. No file was saved."), false),
        ExportResult.ContextChanged => new ActionMessage(TExtension.Translate("Not exported"), TExtension.Translate("The draft or selected build changed while exporting. No file was saved; export the current build again."), false),
        _ => new ActionMessage(TExtension.Translate("Not exported"), TExtension.Translate("The file could not be saved there. Choose another folder and try again."), false)
    };

    /// <summary>
    /// Falls back to a solid colour when there is no application, the key is missing, or the
    /// resource is not a Brush.
    /// </summary>
    private static System.Windows.Media.Brush ThemeBrush(string key, System.Windows.Media.Color fallback) =>
        Application.Current?.TryFindResource(key) as System.Windows.Media.Brush
        ?? new System.Windows.Media.SolidColorBrush(fallback);

    /// <summary>
    /// Parents the dialog to the main window when one exists; returns a path only when ShowDialog
    /// returns true, otherwise null.
    /// </summary>
    private string? ChooseDestination(ItemSetImportRequest request)
    {
        var dialog = new SaveFileDialog
        {
            Title = TExtension.Translate("Save item set"), FileName = request.ExportFileName,
            DefaultExt = ".json", Filter = TExtension.Translate("Item set (*.json)|*.json"),
            AddExtension = true, OverwritePrompt = true
        };
        var owner = Application.Current?.MainWindow;
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Maps a static block to user text. Timing decisions other than the two named ones get the
    /// unknown-stage text, and unlisted block types get a generic line.
    /// </summary>
    internal static string BlockCopy(RuneApplyBlock block) => block switch
    {
        RuneApplyBlock.AppUnavailable => TExtension.Translate("LorleNia is currently unavailable."),
        RuneApplyBlock.NotInSelect => TExtension.Translate("Runes can only be applied during champion select."),
        RuneApplyBlock.ModeUnconfirmed => TExtension.Translate("Waiting for League to confirm the game mode."),
        RuneApplyBlock.UnsupportedRoute => TExtension.Translate("No build source for this mode. Runes can't be applied here."),
        RuneApplyBlock.WaitingForMatchup m => TExtension.Translate("Waiting for the {0} matchup…", GameText.Champion(m.Opponent)),
        RuneApplyBlock.RetryingMatchup => TExtension.Translate("Checking the matchup again…"),
        RuneApplyBlock.NoRunePage np => np.MatchupOpponent is { } opponent
            ? TExtension.Translate("The {0} matchup has no rune page. Pick another opponent or use the popular build.", GameText.Champion(opponent))
            : TExtension.Translate("This build has no rune page."),
        RuneApplyBlock.Timing t => t.Decision switch
        {
            RuneApplyTiming.Decision.FinalizationTooShort => TExtension.Translate("Too little time left in champion select to apply runes."),
            RuneApplyTiming.Decision.GameStarting => TExtension.Translate("The game is starting."),
            _ => TExtension.Translate("The champion-select stage is unknown right now.")
        },
        _ => TExtension.Translate("Not available right now.")
    };

    /// <summary>
    /// Each refusal reason from the writer's preview or apply gets its own text; an unlisted reason
    /// only says nothing was written.
    /// </summary>
    internal static string RefusalCopy(RuneRefusalReason reason) => reason switch
    {
        RuneRefusalReason.AppDisabled => TExtension.Translate("LorleNia is currently unavailable."),
        RuneRefusalReason.AvailabilityUnknown => TExtension.Translate("Couldn't confirm LorleNia is available. Nothing was written."),
        RuneRefusalReason.ClientUnreachable => TExtension.Translate("Couldn't reach the League client."),
        RuneRefusalReason.CapFullNoOwnedPage => TExtension.Translate("Your rune pages are full. Delete one in League, then try again."),
        RuneRefusalReason.CustomPagesLocked => TExtension.Translate("Custom rune pages aren't unlocked on this account."),
        RuneRefusalReason.AmbiguousOwnedPage => TExtension.Translate("More than one page is named “LorleNia”. Rename or delete extras in League."),
        RuneRefusalReason.PageNotEditable => TExtension.Translate("The “LorleNia” page can't be edited right now."),
        RuneRefusalReason.MalformedRecommendation => TExtension.Translate("This rune recommendation is incomplete. Nothing was written."),
        RuneRefusalReason.StyleIdUnresolved => TExtension.Translate("The rune trees couldn't be matched to this League version."),
        RuneRefusalReason.DisabledPerkInRecommendation => TExtension.Translate("A recommended rune is currently disabled."),
        RuneRefusalReason.AccountChanged => TExtension.Translate("The signed-in account changed. Nothing was written."),
        RuneRefusalReason.ConfirmationStale => TExtension.Translate("The confirmation expired. Nothing was written; try again."),
        RuneRefusalReason.DraftChanged => TExtension.Translate("The draft changed. Nothing was written; try again."),
        RuneRefusalReason.ModeUnconfirmed => TExtension.Translate("Waiting for League to confirm the game mode."),
        RuneRefusalReason.PhoneRuneChangeUnconfirmed =>
            TExtension.Translate("This change wasn't sent: the iPhone companion can't yet confirm there's no pending iPhone rune change. Open the iPhone page to check."),
        _ => TExtension.Translate("Nothing was written.")
    };

    /// <summary>
    /// The named kinds point the user at their rune pages. Any other kind appends the failure
    /// message when it is not blank, e.g. "League rejected the change." followed by a space and
    /// that message.
    /// </summary>
    internal static string FailureCopy(RuneApplyFailure failure) => failure.Kind switch
    {
        RuneFailureKind.CreationOutcomeUnknown => TExtension.Translate("League didn't confirm the new page. Check your rune pages before trying again."),
        RuneFailureKind.PageNameFinalizationFailed => TExtension.Translate("The page was created but couldn't be named “LorleNia”. Check your rune pages."),
        RuneFailureKind.PageReadBackMismatch => TExtension.Translate("League's page doesn't match the recommendation. Check your rune pages."),
        RuneFailureKind.CurrentSelectionMismatch => TExtension.Translate("The page was saved but League didn't select it. Pick it in the rune screen."),
        _ => TExtension.Translate("League rejected the change.") + (string.IsNullOrWhiteSpace(failure.Message) ? "" : " " + failure.Message)
    };

    /// <summary>
    /// Repeat calls return early. The flag is set first so timer ticks, UiStillValid and
    /// ConfirmOwned's final check all see disposal. Closing the confirmation ends ShowDialog, and
    /// ConfirmOwned then returns false.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        // A close that WPF refuses with InvalidOperationException is ignored, so disposal still
        // reaches the token source and transport.
        try { _confirmation?.Close(); } catch (InvalidOperationException) { }
        _lifetime.Dispose();
        // Null under the test constructor, so only a transport this controller created is
        // disposed.
        _ownedTransport?.Dispose();
    }
}
