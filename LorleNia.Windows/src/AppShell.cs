/*
 * Builds and runs the Windows overlay around the game. The constructor wires one shared JSON
 * key-value store, the live-client and champ-select poll loops, six overlay panel windows with
 * their view models, the drag controller, the phone coordinator, the main view model and the
 * updater, but starts nothing. Start then runs each subsystem as an isolated step and ends by
 * starting two dispatcher timers: a 120 ms tick that decides, positions and scales panel
 * visibility against the foreground game window, and a 20 ms tick that polls the shop key and the
 * drag controller. An availability check can disable the overlay, and that disable waits until the
 * gameflow monitor reports Safe. Quit stops everything, drains the phone shutdown within a bound
 * and then shuts the application down; Dispose covers a process exit without Quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using LorleNia.Windows.Integration;
using LorleNia.Windows.Live;
using LorleNia.Windows.Overlay;
using LorleNia.Windows.Overlay.Panels;
using LorleNia.Windows.ChampSelect;
using LorleNia.Windows.Interop;
using LorleNia.Windows.Shell;
using LorleNia.Windows.Updates;
using LorleNia.Windows.Localization;
using LorleNia.Windows.Phone.Activation;
using LorleNia.Windows.Phone.Runtime;
using LorleNia.Windows.Phone.UI;

using SelroTro.Domain.Availability;
using SelroTro.Domain.Builds;
using SelroTro.Domain.ChampSelect;
using SelroTro.Domain.Cooldowns;
using SelroTro.Domain.Diagnostics;
using SelroTro.Domain.Economy;
using SelroTro.Domain.Live;
using SelroTro.Domain.League;
using SelroTro.Domain.Positioning;
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Survey;
using SelroTro.Domain.Telemetry;
using SelroTro.Domain.Updates;
using SelroTro.Domain.Visibility;
using SelroTro.Domain.Workspace;
using SelroTro.Domain.PublicActions;

namespace LorleNia.Windows;

/// <summary>
/// Composition root for the Windows in-game overlay: detects the game, polls live data,
/// reconciles overlay visibility against the foreground game window on a timer, and owns
/// the tray, shop-key and drag handling.
/// </summary>
public sealed class AppShell : IDisposable
{
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// Captured on the constructing thread, so the shell must be built on the UI thread; callbacks
    /// from the poll loops, gameflow monitor, phone runtime and updater are marshalled back here
    /// with BeginInvoke or Invoke.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// One file-backed store shared by settings, panel positions, build identity, the phone
    /// coordinator, draft actions, the usage ping and the survey manager.
    /// </summary>
    private readonly IKeyValueStore _keyValueStore;
    private readonly OverlaySettingsStore _settings;

    /// <summary>
    /// Fixed at construction with one window per panel id. Tick walks it on every pass, and the
    /// cooldowns entry gets its own show and drag rules after the loop.
    /// </summary>
    private readonly Dictionary<PanelId, OverlayPanelWindow> _panels;
    /// <summary>
    /// Single scale shared by every panel window; Tick writes it only when the computed value
    /// changes, and PositionPanel pushes it to each window it places.
    /// </summary>
    private readonly OverlayScale _overlayScale = new();
    private readonly PanelPositionStore _positionStore;
    /// <summary>
    /// Recomputed from the game route on every tick; it selects which saved position fractions
    /// apply and is compared against the mode a drag started in.
    /// </summary>
    private RepositionMode _currentMode = RepositionMode.SummonersRift;
    private OverlayDragController _dragController;
    private Rect2D? _lastGameFrame; // retained through a drag for anchor/layout continuity
    /// <summary>
    /// Ids of panels shown on the current tick. The drag controller's visible-panel query and
    /// PositionDefaultRightStack read it, and it is cleared whenever the game frame is unknown or
    /// the app is disabled.
    /// </summary>
    private readonly HashSet<PanelId> _visiblePanelIds = new();

    private readonly CooldownsPanelViewModel _cooldownsPanelViewModel;
    private readonly GoldTrackerPanelViewModel _goldTrackerPanelViewModel;
    private readonly FarmBenchmarkPanelViewModel _farmBenchmarkPanelViewModel;
    private readonly PopularBuildPanelViewModel _popularBuildPanelViewModel;
    private readonly MatchupPanelViewModel _matchupPanelViewModel;
    private readonly CombosPanelViewModel _combosPanelViewModel;

    /// <summary>
    /// Its latched flag is the only way the shop key reaches the visibility decision in Tick.
    /// </summary>
    private readonly ShopKeyLatchPoller _shopKeyPoller;
    private readonly GameflowPhaseMonitor _gameflowMonitor;
    private readonly IUpdaterController _updater;
    private readonly UsagePing _usagePing;

    /// <summary>
    /// Dispatcher timers raise Tick on the UI thread, so the tick handlers may touch windows
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _visTimer;
    private readonly DispatcherTimer _shopKeyTimer;
    private readonly ChampSelectPollLoop _champSelectPollLoop;
    private readonly MainViewModel _mainViewModel;
    private readonly PublicDraftActionController _publicActions;
    private readonly PhoneAppCoordinator _phone;
    /// <summary>
    /// Created in the Phone.Lifecycle start step, so it stays null if Start never runs or that step
    /// throws.
    /// </summary>
    private PhoneAppLifecycle? _phoneLifecycle;
    /// <summary>
    /// Set once by Quit; async continuations check it so they do not reopen or update UI after
    /// shutdown has begun.
    /// </summary>
    private bool _quitting;
    private readonly LiveClientPollLoop _liveClientPollLoop;

    private TrayIcon? _tray;
    /// <summary>
    /// Flipped only by the tray's toggle item and not persisted; every visibility decision in Tick
    /// includes it.
    /// </summary>
    private bool _userEnabled = true;
    /// <summary>
    /// Set only by EnforceUnavailable and cleared only when an available status arrives while
    /// disabled.
    /// </summary>
    private bool _availabilityDisabled;
    // Change detection for the tick diagnostics: a changed state logs at most once a second,
    // an unchanged one as a 60 s heartbeat, so the log stays small.
    private (bool InGame, string Frame, bool WantShow, bool CooldownShow, bool Tab, bool Shop, bool Enabled, bool Disabled)? _lastTickState;
    /// <summary>
    /// MinValue makes the very first tick older than any interval, so it always logs.
    /// </summary>
    private DateTime _lastTickDiagAt = DateTime.MinValue;
    private AppAvailability.Notice? _pendingUnavailableNotice; // deferred until the game flow is safe
    /// <summary>
    /// Guards the SafetyChanged subscription so the handler is attached at most once per pending
    /// disable.
    /// </summary>
    private bool _observingPendingUnavailable;
    /// <summary>
    /// Passed by ref to StartupTrace.EndTick; static, so the first-tick trace is shared across
    /// instances.
    /// </summary>
    private static int s_traceFirstTick;
    private static int s_traceFirstShopKeyTick;

    /// <summary>Set once the first main-window show has been timed.</summary>
    private bool _firstShowTimed;

    /// <summary>True while a game is running.</summary>
    public Func<bool> InGameProvider { get; set; } = () => false;

    /// <summary>Detected game mode; drives per-mode panel visibility.</summary>
    public Func<MetaModeRoute> GameModeProvider { get; set; } = () => MetaModeRoute.SummonersRift;

    /// <summary>True while the cooldown tracker is ready.</summary>
    public Func<bool> CooldownsReadyProvider { get; set; } = () => false;

    /// <summary>Stops the champ select polling.</summary>
    public System.Action? StopChampSelectPolling { get; set; }

    /// <summary>
    /// A null argument means the app is available again; a notice means it has just been disabled.
    /// </summary>
    public event Action<AppAvailability.Notice?> AvailabilityChanged;

    public bool AvailabilityDisabled => _availabilityDisabled;

    /// <summary>
    /// Order matters here: the store and settings come first, the poll loops before the providers
    /// and panel view models that read them, the panels before the drag controller attaches to
    /// them, and the workspace and phone before the main view model. Nothing runs until Start.
    /// </summary>
    public AppShell(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
        _dispatcher = Dispatcher.CurrentDispatcher;

        var user = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
        var settingsPath = System.IO.Path.Combine(user, "LorleNia.Windows.PublicBeta", "settings.json");
        _keyValueStore = new JsonFileKeyValueStore(settingsPath);
        // Configured before anything reads build identity, such as the draft-action gate's
        // HasExclusiveInstance check and the availability scope.
        BuildIdentity.ConfigureStore(_keyValueStore);
        _settings = new OverlaySettingsStore(_keyValueStore);
        const CdTimeFormat FallbackCooldownFormat = CdTimeFormat.Seconds;
        // The game's own cooldown format is detected only when no stored format exists. A saved
        // choice is never overwritten, and detection failure falls back to Seconds.
        if (_settings.CooldownFormat is not { } existingCooldownFormat)
        {
            // A null detection result falls back to the Seconds constant above.
            var detectedCooldownFormat = LeagueGameSettings.CooldownFormat() ?? FallbackCooldownFormat;
            _settings.CooldownFormat = detectedCooldownFormat;
        }
        _positionStore = new PanelPositionStore(_keyValueStore);
        _settings.MigrateLegacyAlways();

        // The three delegates are evaluated on each poll, so binding changes, in-game state and
        // the foreground gate take effect without rebuilding the poller.
        _shopKeyPoller = new ShopKeyLatchPoller(
            () => _settings.ShopBinding,
            () => InGameProvider(),
            () => ShopKeyCanDispatch());

        // The factory rediscovers client credentials each time it is called and returns null when
        // none are found, leaving the monitor without a client for that attempt.
        _gameflowMonitor = new GameflowPhaseMonitor(() =>
        {
            var creds = LcuDiscovery.Discover(LogError);
            return creds is not null ? LeagueClientFactory.CreateLcuClient(creds, LogError) : null;
        }, null, 6000, null, LogError);

        _champSelectPollLoop = new ChampSelectPollLoop(LogError);
        _liveClientPollLoop = new LiveClientPollLoop(LogError);
        // Exposed as a delegate so EnforceUnavailable can stop champ-select polling through the
        // same hook.
        StopChampSelectPolling = _champSelectPollLoop.Stop;

        // These replace the constructor defaults, so every later reader of in-game state, game
        // mode and cooldown readiness sees the live poll loop's values.
        InGameProvider = () => _liveClientPollLoop.Gold.InGame;
        GameModeProvider = () => _liveClientPollLoop.Gold.GameMode;
        CooldownsReadyProvider = () => _liveClientPollLoop.Cooldown.CooldownsReady;

        // The catalog lambda reads _mainViewModel, which is assigned further down; the
        // null-conditional yields null for any call made before then.
        _cooldownsPanelViewModel = new CooldownsPanelViewModel(_liveClientPollLoop.Cooldown, _settings,
            () => _mainViewModel?.Workspace.Catalog);
        _goldTrackerPanelViewModel = new GoldTrackerPanelViewModel(_liveClientPollLoop.Gold);
        _farmBenchmarkPanelViewModel = new FarmBenchmarkPanelViewModel(_liveClientPollLoop.Farm);
        _popularBuildPanelViewModel = new PopularBuildPanelViewModel(_liveClientPollLoop.PopularBuild);
        _matchupPanelViewModel = new MatchupPanelViewModel(_liveClientPollLoop.Matchup);
        _combosPanelViewModel = new CombosPanelViewModel(_liveClientPollLoop.Combo);

        _panels = new Dictionary<PanelId, OverlayPanelWindow>
        {
            // The cooldowns panel has its own tap targets; the other panels let clicks through to the game.
            [PanelId.Cooldowns] = new(new CooldownsPanelView { DataContext = _cooldownsPanelViewModel }, clickThrough: false),
            [PanelId.GoldTracker] = new(new GoldTrackerPanelView { DataContext = _goldTrackerPanelViewModel }, clickThrough: true),
            [PanelId.FarmBenchmark] = new(new FarmBenchmarkPanelView { DataContext = _farmBenchmarkPanelViewModel }, clickThrough: true),
            [PanelId.PopularBuild] = new(new PopularBuildPanelView { DataContext = _popularBuildPanelViewModel }, clickThrough: true),
            [PanelId.Matchup] = new(new MatchupPanelView { DataContext = _matchupPanelViewModel }, clickThrough: true),
            [PanelId.Combos] = new(new CombosPanelView { DataContext = _combosPanelViewModel }, clickThrough: true),
        };

        // visiblePanels is a deferred query over _visiblePanelIds, so each evaluation reflects the
        // latest tick; gameFrame hands over the frame stored by the last tick.
        _dragController = new OverlayDragController(
            visiblePanels: () =>
                from kv in _panels where _visiblePanelIds.Contains(kv.Key) select kv,
            gameFrame: () => _lastGameFrame,
            freshSnapshot: FreshDragSnapshot,
            detectedMode: () => RepositionModeExtensions.FromRoute(GameModeProvider()),
            store: _positionStore);
        // Queues an extra Tick right after a gesture so visibility and placement settle without
        // waiting up to 120 ms for the timer.
        _dragController.GestureEnded += () => _dispatcher.BeginInvoke(Tick);

        foreach (var (id, window) in _panels)
        {
            _dragController.Attach(id, window);
        }

        // Public workspace backing the draft actions, the main window and the phone companion.
        var publicWorkspace = WorkspaceServices.CreateDefault(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "LorleNia.Windows.PublicBeta", "cache"));
        // The phone companion: the coordinator creates the runtime (over the workspace's builds
        // and champions) on opt-in and hands it to the Phone tab's view model.
        PhoneViewModel? phoneViewModel = null;
        // phoneViewModel is a captured local that stays null until MainViewModel calls
        // createPhone. Until then, attach does nothing with the runtime the coordinator hands
        // over.
        _phone = new PhoneAppCoordinator(
            _keyValueStore,
            create: () => PhoneRuntimeFactory.TryCreate(new PhoneRuntimeOptions
            {
                Preferences = _keyValueStore,
                Meta = publicWorkspace.Builds,
                Champions = publicWorkspace.Champions,
                PostToUi = action => _dispatcher.BeginInvoke(action),
                // Launch switches are refused in App.OnStartup, so this is always the real app.
                SimulationOrVerify = false,
                SafeLog = FileLog.Write,
            })!,
            attach: runtime => phoneViewModel?.AttachRuntime(runtime));
        // The first delegate gates draft actions: an exclusive instance, not disabled by
        // availability, and beta access. The second reports whether the main window is visible.
        _publicActions = new PublicDraftActionController(
            _keyValueStore,
            AppVersionInfo.Current,
            () => BuildIdentity.HasExclusiveInstance && !_availabilityDisabled && BetaAccessAllows(),
            () => _mainWindow.IsVisible,
            _champSelectPollLoop,
            publicWorkspace.Items.LiveSnapshot,
            LogError,
            phoneRuneChangeUnconfirmed: () => _phone.HasUnconfirmedRuneChange,
            phoneRuneReviewShown: () => _phone.RuneReviewShownOnPhonePage);
        var publicWorkspaceVm = new PublicWorkspaceViewModel(publicWorkspace, _publicActions);
        var draftActions = new DraftActionsViewModel(
            _champSelectPollLoop.Engine,
            publicWorkspaceVm,
            _publicActions,
            () => _champSelectPollLoop.LatestObservation,
            publicWorkspaceVm.MatchupProvider);
        // The createPhone callback assigns the captured phoneViewModel, which is what later lets
        // the phone coordinator attach its runtime to the Phone tab.
        _mainViewModel = new MainViewModel(
            _settings,
            _keyValueStore,
            _champSelectPollLoop,
            () => InGameProvider(),
            publicWorkspaceVm,
            new LiveSources(
                CaptureInGameGuide,
                _champSelectPollLoop.CaptureTeam,
                () => _userEnabled,
                CaptureInGameRoster),
            draftActions: draftActions,
            createPhone: openLive => phoneViewModel = new PhoneViewModel(() => _phone.EnsureOptInAsync(), openLive));
        _mainWindow.DataContext = _mainViewModel;
        // A language change in settings calls RelaunchForLanguage, which quits only when a
        // replacement process started.
        _mainViewModel.Settings.RelaunchRequested = RelaunchForLanguage;
        // Tell the phone coordinator whenever the main window is activated.
        _mainWindow.Activated += (_, _) =>
        {
            // A failing phone callback is logged by exception type only, so window activation is
            // never interrupted.
            try { _phone?.AppBecameActive(); }
            catch (Exception exception) { LogError("AppShell: Phone AppBecameActive failed: " + exception.GetType().Name); }
        };
        // The engine can raise this off the UI thread, so it is marshalled; ShowNoActivate
        // surfaces the window without taking focus from the game.
        _champSelectPollLoop.Engine.EnteredChampSelect += () => _dispatcher.BeginInvoke(() =>
        {
            FileLog.Write("AppShell: champ select entered — surfacing window on the Live tab");
            _mainViewModel.JumpToLiveTab();
            _mainWindow.ShowNoActivate();
        });

        // Registered before Start, so the main view model receives the first disable or re-enable
        // notice; a null notice also resumes the view model, using current window visibility.
        AvailabilityChanged += notice =>
        {
            _mainViewModel.Availability.Apply(notice);
            if (notice is null)
            {
                _mainViewModel.ResumeFromUnavailable(_mainWindow.IsVisible);
            }
        };
        // Quitting from the availability notice goes through the same idempotent Quit as the tray.
        _mainViewModel.Availability.QuitRequested += Quit;

        _updater = new BetaUpdaterController(
            _gameflowMonitor,
            new Updates.BetaUpdaterOptions
            {
                BetaActive = () => BetaAccessAllows(),
                Profile = UpdateFeedProfile.PublicBeta,
                PostToUi = action => _dispatcher.BeginInvoke(action),
                RequestQuit = Quit,
                InstalledVersion = () => AppVersionInfo.Current,
                DownloadDirectory = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "LorleNia.Windows.PublicBeta", "Updates"),
                PublicKey = UpdateBuildConfiguration.PublicKey,
                // The phone companion drains its work before an installer runs and resumes when
                // the install does not go ahead.
                PrepareForInstall = ct => _phone.PrepareForUpdateAsync(PhoneQuitBound, ct),
                CancelPreparation = _phone.EndUpdateHold,
                Log = FileLog.Write,
            },
            OnUpdateStateChanged);
        // Install and Retry both call InstallNow.
        _mainViewModel.UpdateBanner.InstallRequested += _updater.InstallNow;
        _mainViewModel.UpdateBanner.RetryRequested += _updater.InstallNow;
        _mainViewModel.UpdateBanner.DisclosureAcknowledged += () =>
        {
            // Only the persisted flag stops ShowUpdateDisclosureOnce from showing the banner
            // again, so a failed save means it reappears on the next launch.
            try { _keyValueStore.SetBool(UpdateDisclosureShownKey, true); }
            catch (Exception exception) { FileLog.Write("AppShell: update disclosure flag not saved: " + exception.GetType().Name); }
        };

        _usagePing = new UsagePing(_keyValueStore, AppVersionInfo.Current, null, null, null, null, "public");

        // 120 ms cadence for the visibility pass; StartupTrace times each tick, and the finally
        // records timing even when Tick throws.
        _visTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(120) };
        _visTimer.Tick += (_, _) =>
        {
            var started = StartupTrace.Start();
            try { Tick(); }
            finally { StartupTrace.EndTick("AppShell.Tick", started, ref s_traceFirstTick); }
        };
        // 20 ms cadence for the shop-key latch and drag polling, so short key presses and drag
        // movement are caught between the slower visibility ticks.
        _shopKeyTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(20) };
        _shopKeyTimer.Tick += (_, _) =>
        {
            var started = StartupTrace.Start();
            try
            {
                _shopKeyPoller.Poll();
                _dragController?.Poll();
            }
            finally { StartupTrace.EndTick("ShopKey.Tick", started, ref s_traceFirstShopKeyTick); }
        };
    }

    /// <summary>
    /// Each step runs through StartStep, so one throwing step is recorded by name and the rest
    /// still run. The message box at the end fires only when the app would otherwise have no
    /// visible control surface.
    /// </summary>
    public void Start()
    {
        FileLog.Write("AppShell: Start() begin");
        // Collects the names of failed steps; the closing log line and the no-control check read
        // it.
        var failures = new List<string>();

        // Window and tray first: without either, the app has no way to be controlled.
        var windowShown = ShowMainWindowResilient(activate: false);
        // The tray builds against the window handle, which EnsureHandle creates even if the window
        // show above failed.
        StartStep("BuildTrayIcon", BuildTrayIcon, failures);

        // Independent subsystems — each wrapped so one throwing cannot starve the others.
        StartStep("LiveClientPollLoop.Start", _liveClientPollLoop.Start, failures);
        StartStep("GameflowMonitor.Start", _gameflowMonitor.Start, failures);
        StartStep("Updater.Start", _updater.Start, failures);
        // The one-time auto-update disclosure is offered only on the updater line that supports
        // recovery updates.
        if (_updater.SupportsRecoveryUpdates)
        {
            StartStep("Updater.Disclosure", ShowUpdateDisclosureOnce, failures);
        }

        // Availability gate runs after Gameflow so a disable arriving mid-start can be
        // enforced once Gameflow reports a safe state.
        StartStep("CheckAvailability", CheckAvailability, failures);

        // Phone lifecycle, then the phone server.
        StartStep("Phone.Lifecycle", () =>
        {
            if (_phone is null) return;
            // The lifecycle gets the beta-access delegate so it can re-evaluate access itself.
            _phoneLifecycle = new PhoneAppLifecycle(_phone, () => BetaAccessAllows());
            _phoneLifecycle.Start();
        }, failures);
        StartStep("Phone.Start", () =>
        {
            // The returned task is not awaited. StartPhoneAsync catches its own exceptions and
            // logs them, so phone start errors land in the log and not in this step's failure
            // list.
            StartPhoneAsync();
        }, failures);

        // Telemetry wires with the monitor already running — every fetch outcome the
        // Gameflow loop observes feeds the ping's telemetry.
        StartStep("UsageTelemetry.Wire", () =>
        {
            // The hooks are published globally so Tick can drive the telemetry; a stopped monitor
            // is reported as an unreachable fetch.
            UsageTelemetryHooks.Current = _usagePing.Telemetry;
            _gameflowMonitor.FetchObserved += _usagePing.Telemetry.ObserveGameflow;
            _gameflowMonitor.Stopped += () => _usagePing.Telemetry.ObserveGameflow(GameflowFetch.Unreachable);
        }, failures);
        StartStep("UsagePing.Start", _usagePing.Start, failures);

        StartStep("SurveyManager.RecordLaunch", () =>
        {
            // A fresh manager over the shared store records this launch.
            new SurveyManager(_keyValueStore).RecordLaunch();
        }, failures);

        // Timers start last, each wrapped like the steps above.
        StartStep("VisTimer.Start", _visTimer.Start, failures);
        StartStep("ShopKeyTimer.Start", _shopKeyTimer.Start, failures);

        // One summary line lists every failed step by name, so a single log entry shows what did
        // not start.
        FileLog.Write(failures.Count == 0
            ? "AppShell: Start() complete — all steps OK, timers running"
            : $"AppShell: Start() complete with {failures.Count} FAILED step(s): {string.Join(", ", failures)}");

        // Only when both the window show and the tray step failed; either one alone still leaves a
        // way to open or quit the app.
        if (!windowShown && failures.Contains("BuildTrayIcon"))
        {
            System.Windows.MessageBox.Show(
                LorleNia.Windows.Localization.TExtension.Translate("LorleNia could not open its window or its tray icon, so there is no way to control it. Please quit it from Task Manager and report the log file:\n\n{0}", FileLog.CurrentLogPath ?? LorleNia.Windows.Localization.TExtension.Translate("(log unavailable)")),
                "LorleNia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task StartPhoneAsync()
    {
        try
        {
            if (_phone is null) return;
            await _phone.StartAsync();
        }
        catch (Exception exception)
        {
            LogError("AppShell: Phone start failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Route callbacks from the startup mailbox to the phone coordinator and bring the main
    /// window forward.
    /// </summary>
    internal void AttachActivationInbox(AccountActivationInbox inbox)
    {
        // Throws ArgumentNullException for a null inbox.
        ArgumentNullException.ThrowIfNull(inbox);
        // Inbox deliveries are marshalled to the UI dispatcher before HandleActivation runs.
        inbox.Attach(activation => _dispatcher.BeginInvoke(() => HandleActivation(activation)));
    }

    internal void HandleActivation(AccountActivation activation)
    {
        // Activations arriving after Quit are ignored.
        if (_quitting) return;
        // Any activation that is not a callback, or a callback with null text, just brings the
        // window forward.
        if (activation.Kind != AccountActivationKind.Callback ||
            activation.CallbackText is not { } callback)
        {
            OpenMainWindow();
            return;
        }
        // Fire-and-forget; HandleCallbackAsync catches and logs its own failures.
        _ = HandleCallbackAsync(callback);
    }

    private async Task HandleCallbackAsync(string text)
    {
        var accepted = false;
        // An exception or a null phone leaves accepted false, so the window still opens but the
        // account tab is not selected.
        try { accepted = _phone is not null && await _phone.HandleCallbackAsync(text); }
        catch (Exception exception) { LogError("AppShell: account callback handling failed: " + exception.GetType().Name); }
        // Re-checked after the await because Quit may have run while the phone was handling the
        // callback.
        if (_quitting) return;
        if (accepted) _mainViewModel.ShowAccountTab();
        OpenMainWindow();
    }

    /// <summary>
    /// Records the step name on any exception and logs the full exception, then logs the elapsed
    /// time whether or not the step threw. A failure in that timing log is swallowed so it cannot
    /// escape Start.
    /// </summary>
    private void StartStep(string name, System.Action step, List<string> failures)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            step();
        }
        catch (Exception exception)
        {
            failures.Add(name);
            FileLog.Write($"AppShell: Start step '{name}' FAILED (continuing with remaining steps): {exception}");
        }
        finally
        {
            // Per-step timing shows which step is slow or missing.
            try { FileLog.Write($"AppShell: timing step '{name}' took {sw.Elapsed.TotalMilliseconds:F1}ms"); } catch { }
        }
    }

    /// <summary>
    /// Layered show fallback so the app stays reachable even when WPF's own show path fails.
    /// Tries <see cref="Window.Show"/> first; if that throws, re-asserts
    /// <c>Visibility = Visible</c> and then falls back to a raw native <c>ShowWindow</c>.
    /// </summary>
    private bool ShowMainWindowResilient(bool activate)
    {
        // The first show per process pays for WPF initialization; log how long it took.
        if (_firstShowTimed) return ShowMainWindowResilientCore(activate);
        // Set before the call, so only the first show per process is timed even if that show
        // throws.
        _firstShowTimed = true;
        var sw = Stopwatch.StartNew();
        try { return ShowMainWindowResilientCore(activate); }
        finally { try { FileLog.Write($"AppShell: timing first ShowMainWindowResilient(activate={activate}) took {sw.Elapsed.TotalMilliseconds:F1}ms"); } catch { } }
    }

    /// <summary>
    /// Returns true when WPF Show succeeds or the native ShowWindow succeeds, and false only when
    /// the native call throws. The Visibility re-assert in between never decides the result.
    /// </summary>
    private bool ShowMainWindowResilientCore(bool activate)
    {
        try
        {
            _mainWindow.Show();
            if (activate)
            {
                _mainWindow.Activate();
            }
            return true;
        }
        catch (Exception exception)
        {
            FileLog.Write($"AppShell: MainWindow.Show() FAILED — forcing native show. {exception}");
        }

        try
        {
            _mainWindow.Visibility = Visibility.Visible;
        }
        catch (Exception exception)
        {
            FileLog.Write("AppShell: re-asserting Visibility=Visible failed: " + exception.Message);
        }

        try
        {
            // EnsureHandle creates the native window handle if WPF has not yet, so the native show
            // works even when Show failed before creating one.
            var source = new WindowInteropHelper(_mainWindow);
            var handle = source.EnsureHandle();
            // SW_SHOWNOACTIVATE keeps focus where it was when activation was not requested.
            Win32Ex.ShowWindow(handle, activate ? Win32Ex.SW_SHOW : Win32Ex.SW_SHOWNOACTIVATE);
            return true;
        }
        catch (Exception exception)
        {
            FileLog.Write($"AppShell: native force-show failed too: {exception}");
            return false;
        }
    }

    /// <summary>
    /// MenuBuilder is a delegate, so the menu reflects state at the time the tray invokes
    /// BuildTrayMenu rather than at startup.
    /// </summary>
    private void BuildTrayIcon()
    {
        var source = new WindowInteropHelper(_mainWindow);
        var handle = source.EnsureHandle();
        _tray = new TrayIcon(handle, TrayTooltip("LorleNia"));
        _tray.MenuBuilder = BuildTrayMenu;
        _tray.MenuItemClicked += OnTrayMenuItemClicked;
        _tray.Add();
    }

    /// <summary>
    /// Maps the popular-build feed to a guide snapshot. Example: in game on ARAM with no advice yet
    /// gives Loading, StudyMode.Aram and role Unknown.
    /// </summary>
    private InGameSnapshot CaptureInGameGuide()
    {
        var popular = _liveClientPollLoop.PopularBuild;
        var route = _liveClientPollLoop.Gold.GameMode;
        // The order matters: out of game is Waiting before anything else, and Arena wins over advice
        // state. A null advice means data is still warming up. Any result other than a built case
        // reads as unavailable.
        var state = !popular.InGame ? InGameGuideState.Waiting
            : route == MetaModeRoute.Arena ? InGameGuideState.UnsupportedMode
            : popular.Advice is null ? InGameGuideState.Loading
            : popular.Advice.Result is MetaBuildResult.BuildCase ? InGameGuideState.Loaded : InGameGuideState.Unavailable;
        // A role is taken only from a built case; every other result keeps MetaRole.Unknown.
        var role = popular.Advice?.Result is MetaBuildResult.BuildCase built ? built.Build.Role : MetaRole.Unknown;
        return new InGameSnapshot(state, popular.CurrentChampion,
            route == MetaModeRoute.Aram ? StudyMode.Aram : StudyMode.SummonersRift, role,
            popular.Advice, popular.ItemCatalog, popular.Version);
    }

    /// <summary>
    /// Read-only. Emits a roster only when the Gold tracker has per-player data; marks "You"
    /// only when the matchup's own champion appears exactly once in it.
    /// </summary>
    private LorleNia.Windows.Shell.InGameRoster? CaptureInGameRoster()
    {
        var gold = _liveClientPollLoop.Gold;
        var summary = gold.Summary;
        if (summary is null || summary.PerPlayer is not { Count: > 0 })
            return null;
        var you = gold.Matchup?.YouChampion;
        // Counts exact matches so "You" is set only for a single unambiguous player.
        var unique = you is not null && summary.PerPlayer.Count(p => string.Equals(p.Champion, you, StringComparison.Ordinal)) == 1;
        var players = summary.PerPlayer
            .Select(p => new LorleNia.Windows.Shell.RosterPlayer(p.Champion, p.Team,
                unique && string.Equals(p.Champion, you, StringComparison.Ordinal)))
            .ToList();
        return new LorleNia.Windows.Shell.InGameRoster(players);
    }

    private bool ShopKeyCanDispatch()
    {
        // While the settings page is capturing a key binding, shop-key presses must not latch, so
        // dispatch is refused.
        if (_mainViewModel.Settings.CaptureTarget != KeyCaptureTarget.None)
        {
            return false;
        }
        var game = LocateGameWindow();
        // Also refused when no game window is found or it is not the foreground window.
        return game.HasValue && IsGameWindowForeground(game.Value);
    }

    /// <summary>
    /// Runs on every 120 ms timer tick and after each drag gesture. It computes the global and
    /// per-panel wants, finds the foreground game frame, updates the scale, and then shows, hides
    /// or places each panel, with the cooldowns panel last.
    /// </summary>
    private void Tick()
    {
        // Drives the usage telemetry once per tick, when the hooks have been wired in Start.
        SelroTro.Domain.Telemetry.UsageTelemetryHooks.Current?.Tick();
        // While disabled by availability, every panel is hidden and any drag is cancelled on each
        // tick, before any key or window lookup.
        if (_availabilityDisabled)
        {
            foreach (var window in _panels.Values) window.HideNative();
            _visiblePanelIds.Clear();
            _dragController?.CancelAll();
            return;
        }
        var inGame = InGameProvider();
        // The 0x8000 bit of GetAsyncKeyState is set while the key is physically held.
        var tabHeld = (Win32Ex.GetAsyncKeyState(Win32Ex.VK_TAB) & 0x8000) != 0;
        // The shop state reaches the visibility decision only through the latched flag from the
        // shop-key poller, which ShopKeyCanDispatch gates on the game window being in the foreground.
        var triggers = _settings.Triggers;
        var alwaysVisiblePanels = _settings.AlwaysVisiblePanels;
        var shopLatched = _shopKeyPoller.IsLatched;

        // Pinned panels (always-visible-panels option): a pinned, enabled panel shows while
        // in game, via the same in-game gate as the trigger modes.
        bool PanelWants(PanelId on) => PanelPins.WantsShow(
            on, _userEnabled, inGame, triggers, tabHeld, shopLatched, alwaysVisiblePanels);

        // The global trigger decision; pinned panels and cooldowns are evaluated separately below.
        var wantShow = OverlayVisibility.ShouldShow(_userEnabled, inGame, triggers, tabHeld, shopLatched);
        var route = GameModeProvider();
        var isSummonersRift = route is MetaModeRoute.SummonersRiftRoute;
        var isArena = route is MetaModeRoute.ArenaRoute;
        // Only decides whether the game-window lookup is needed. It becomes true on the first
        // enabled, wanted pin other than cooldowns.
        var anyPinnedVisible = false;
        foreach (var pin in alwaysVisiblePanels)
        {
            if (pin == PanelId.Cooldowns)
            {
                continue; // split into CooldownShow below
            }
            if (EnabledFor(pin, isArena, isSummonersRift) && PanelWants(pin))
            {
                anyPinnedVisible = true;
                break;
            }
        }
        var cooldownReady = CooldownsReadyProvider();
        // Cooldowns show only on Summoner's Rift, with the setting on, the tracker ready and the
        // pin or trigger gate passing.
        var cooldownShow = _userEnabled && _settings.ShowCooldowns && cooldownReady && isSummonersRift
                           && PanelWants(PanelId.Cooldowns);
        _currentMode = RepositionModeExtensions.FromRoute(route);
        // A local copy, cleared below when a drag is cancelled so the later show decisions no
        // longer retain the panel.
        var draggingId = _dragController?.DraggingPanel;

        // Skip the window lookup when nothing can show and nothing is being dragged.
        var located = (wantShow || anyPinnedVisible || cooldownShow || draggingId is not null)
            ? LocateGameWindow()
            : null;
        // IsOwnOverlayWindow is passed so the tracker can tell the overlay's own windows apart
        // from other foreground windows.
        var isForeground = located is { } locatedWindow && IsGameWindowForeground(locatedWindow);
        // A frame exists only for a foreground game window. Example: bounds left 0, top 0, right
        // 1920, bottom 1080 give width 1920 and height 1080.
        var gameFrame = located is { } gw && isForeground
            ? (Rect2D?)new Rect2D(gw.Bounds.Left, gw.Bounds.Top, gw.Bounds.Right - gw.Bounds.Left, gw.Bounds.Bottom - gw.Bounds.Top)
            : null;
        _lastGameFrame = gameFrame;
        // Without a frame no panel can be shown, because ApplyVisibility requires one, so the
        // visible set is emptied and any drag is dropped.
        if (gameFrame is null) { _visiblePanelIds.Clear(); _dragController?.CancelAll(); }

        // The overlay scale follows the game frame's height and monitor DPI.
        if (gameFrame is { } gf)
        {
            var nextScale = OverlayDragScale.Compute(gf.Height, DpiScaleForFrame(gf), _settings.WindowTextSizeIndex);
            // Assigning only on change avoids re-scaling every window on every tick.
            if (Math.Abs(_overlayScale.Scale - nextScale) > double.Epsilon)
            {
                _overlayScale.Scale = nextScale;
            }
        }

        // frameFound counts a located window even when it is not foreground.
        LogTickStateChange(inGame, wantShow, cooldownShow, tabHeld, located is not null);

        foreach (var (id, window) in _panels)
        {
            if (id == PanelId.Cooldowns)
            {
                continue; // handled below with split show/retention logic
            }
            var panelVisibilityWanted = PanelWants(id);
            var panelEnabled = EnabledFor(id, isArena, isSummonersRift);
            var retentionGates = new OverlayRetentionGates(
                _userEnabled, inGame, !_availabilityDisabled,
                GameForeground: isForeground,
                FrameKnown: gameFrame is not null,
                ModeMatches: _dragController?.DraggingMode is not { } draggingBackdrop
                             || draggingBackdrop == _currentMode,
                PanelEligible: panelEnabled);
            // A drag on this panel is cancelled when its retention gates fail, for example when
            // the game loses foreground or the mode changed since the drag began.
            if (draggingId == id && OverlayDragRetention.ShouldCancel(true, retentionGates))
            {
                _dragController?.CancelAll();
                draggingId = null;
            }
            // OverlayDragRetention keeps a dragged panel shown even when the normal want says
            // hide, as long as the gates still pass.
            ApplyVisibility(
                id,
                window,
                OverlayDragRetention.ShouldShow(panelVisibilityWanted, panelEnabled, draggingId == id, retentionGates),
                gameFrame);
        }

        // Cooldown panel — separate show gate.
        if (draggingId == PanelId.Cooldowns)
        {
            // Keep the drag while the panel still shows and the mode has not changed.
            if (!cooldownShow || (_dragController?.DraggingMode is { } cooldownDraggingMode && cooldownDraggingMode != _currentMode))
            {
                // The cooldowns drag is dropped when the panel should no longer show or the mode
                // differs from the drag's mode.
                _dragController?.CancelAll();
            }
        }
        ApplyVisibility(PanelId.Cooldowns, _panels[PanelId.Cooldowns], cooldownShow, gameFrame);
        // Runs after every panel's visibility is applied, because the right-stack placement reads
        // the updated _visiblePanelIds.
        if (gameFrame is { } frame)
        {
            PositionDefaultRightStack(frame);
        }
    }

    /// <summary>
    /// Example: a change seen 0.5 s after the last log is skipped, and _lastTickState is not
    /// updated, so it is retried next tick. A change that reverts within that second is compared
    /// against the old state, falls under the 60 s interval and is not logged.
    /// </summary>
    private void LogTickStateChange(bool inGame, bool wantShow, bool cooldownShow, bool tabHeld, bool frameFound)
    {
        // "skipped" means nothing wanted a frame; "MISSING" means something wanted to show but no
        // game window was located.
        var frame = (wantShow || cooldownShow) ? (frameFound ? "ok" : "MISSING") : "skipped";
        var state = (inGame, frame, wantShow, cooldownShow, tabHeld, _shopKeyPoller.IsLatched,
            _userEnabled, _availabilityDisabled);
        var now = DateTime.Now;
        var elapsed = now - _lastTickDiagAt;
        var interval = state != _lastTickState ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(60);
        if (elapsed < interval) return;
        _lastTickState = state;
        _lastTickDiagAt = now;
        FileLog.Write($"Tick: inGame={state.inGame} frame={state.frame} wantShow={state.wantShow} cooldownShow={state.cooldownShow} " +
                      $"tab={state.tabHeld} shop={state.Item6} enabled={state.Item7} disabled={state.Item8}");
    }

    /// <summary>
    /// Per-mode eligibility: gold is off in Arena, farm and combos need Summoner's Rift, and combos
    /// also need content. Any other id, including cooldowns, is enabled here because cooldowns are
    /// gated in Tick.
    /// </summary>
    private bool EnabledFor(PanelId id, bool isArena, bool isSummonersRift) => id switch
    {
        PanelId.GoldTracker => _settings.ShowGold && !isArena,
        PanelId.PopularBuild => _settings.ShowPopular,
        PanelId.Matchup => _settings.ShowMatchup,
        PanelId.FarmBenchmark => _settings.ShowFarm && isSummonersRift,
        PanelId.Combos => _settings.ShowCombos && isSummonersRift
                                              && _combosPanelViewModel.HasContent,
        _ => true,
    };

    /// <summary>
    /// Showing requires both the decision and a known frame; otherwise the panel is hidden and
    /// dropped from the visible set.
    /// </summary>
    private void ApplyVisibility(PanelId id, OverlayPanelWindow window, bool show, Rect2D? frame)
    {
        if (show && frame is { } gameFrame)
        {
            window.ShowNoActivate();
            _visiblePanelIds.Add(id);
            PositionPanel(id, window, gameFrame);
        }
        else
        {
            _visiblePanelIds.Remove(id);
            window.HideNative();
        }
    }

    /// <summary>
    /// A zero handle is never treated as an overlay window.
    /// </summary>
    private bool IsOwnOverlayWindow(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && _panels.Values.Any(panel => panel.OwnsHwnd(hwnd));

    /// <summary>Fresh foreground truth and mode for a drag gesture.</summary>
    private OverlayDragSnapshot FreshDragSnapshot()
    {
        // Queries the game window fresh instead of reusing _lastGameFrame, so a drag starts from
        // current foreground state.
        var gw = LocateGameWindow();
        var mode = RepositionModeExtensions.FromRoute(GameModeProvider());
        var inGame = InGameProvider();
        if (gw is not { } game)
        {
            // With no game window, the snapshot has no frame, is not foreground and uses game id
            // 0.
            return new OverlayDragSnapshot(Frame: null, Mode: mode, GameForeground: false,
                GameId: 0, InGame: inGame);
        }
        // Unlike Tick, a frame is given even when the game is not foreground; foreground is
        // reported separately.
        return new OverlayDragSnapshot(
            Frame: new Rect2D(game.Bounds.Left, game.Bounds.Top,
                game.Bounds.Right - game.Bounds.Left, game.Bounds.Bottom - game.Bounds.Top),
            Mode: mode,
            GameForeground: IsGameWindowForeground(game),
            GameId: game.Handle.ToInt64(),
            InGame: inGame);
    }

    /// <summary>
    /// Applies scale, skips held panels, parks unmeasured ones at the frame origin, and places the
    /// rest by a saved fraction or the default zone. Popular and Matchup without a fraction are
    /// left to PositionDefaultRightStack.
    /// </summary>
    private void PositionPanel(PanelId id, OverlayPanelWindow window, Rect2D frame)
    {
        // Size first: the scale must settle before measurement and placement read
        // PhysicalContentSize (one layout pass per scale change, not one per tick).
        if (window.ApplyScale(_overlayScale.Scale))
        {
            // UpdateLayout runs only when ApplyScale reports a change.
            window.UpdateLayout();
        }
        // A panel held by the drag controller is never moved by the tick.
        if (_dragController?.IsHeld(id) == true)
        {
            // Returning here keeps the drag controller's live position from being overwritten each
            // tick.
            return;
        }

        var size = window.PhysicalContentSize();
        if (size.Width <= 0 || size.Height <= 0)
        {
            // Not measured yet: park the panel at the frame origin while it lays out.
            window.MoveTo((int)Math.Round(frame.MinX), (int)Math.Round(frame.MinY));
            return;
        }
        var zone = PanelZones.DefaultZone(id);

        // A saved fraction for the current mode wins; without one, the right-stack pair is
        // placed by PositionDefaultRightStack.
        var storedFraction = _positionStore.Fraction(id, _currentMode);
        // These two are positioned as a pair after the panel loop, so placing them here would be
        // overwritten.
        if (storedFraction is null && IsRightStackMember(id)) return;
        // The stored fraction, when present, takes precedence over the default zone in
        // ResolveOrigin.
        var p = OverlayZoneLayout.ResolveOrigin(frame, size, zone, _settings.Layout, storedFraction);
        window.MoveTo((int)Math.Round(p.X), (int)Math.Round(p.Y));
    }

    private static bool IsRightStackMember(PanelId id) => id is PanelId.PopularBuild or PanelId.Matchup;

    /// <summary>
    /// Position the Popular and Matchup panels together within the game frame
    /// (<see cref="OverlayZoneLayout.PairOrigins"/>) when both qualify; otherwise a lone
    /// qualifying panel is placed at its own default-zone origin. A panel with a saved
    /// fraction, a held panel or an unmeasured panel does not qualify.
    /// </summary>
    private void PositionDefaultRightStack(Rect2D frame)
    {
        var popular = _panels[PanelId.PopularBuild];
        var matchup = _panels[PanelId.Matchup];
        bool Qualifies(PanelId id)
        {
            // The same skips as PositionPanel: hidden, saved fraction, held, or not yet measured
            // panels are left alone.
            if (!_visiblePanelIds.Contains(id)) return false;
            if (_positionStore.Fraction(id, _currentMode) is not null) return false;
            if (_dragController?.IsHeld(id) == true) return false;
            var size = _panels[id].PhysicalContentSize();
            return size.Width > 0 && size.Height > 0;
        }
        var popularQualifies = Qualifies(PanelId.PopularBuild);
        var matchupQualifies = Qualifies(PanelId.Matchup);
        // Only when both qualify are they laid out together so they stack without overlapping.
        if (popularQualifies && matchupQualifies)
        {
            var (popularOrigin, matchupOrigin) = OverlayZoneLayout.PairOrigins(
                frame, popular.PhysicalContentSize(), matchup.PhysicalContentSize(),
                _settings.Layout);
            popular.MoveTo((int)Math.Round(popularOrigin.X), (int)Math.Round(popularOrigin.Y));
            matchup.MoveTo((int)Math.Round(matchupOrigin.X), (int)Math.Round(matchupOrigin.Y));
            return;
        }
        // Otherwise each qualifying panel falls back to its own default-zone origin.
        foreach (var (qualifies, id, panel) in new[]
        {
            (popularQualifies, PanelId.PopularBuild, popular),
            (matchupQualifies, PanelId.Matchup, matchup),
        })
        {
            if (!qualifies) continue;
            var origin = OverlayZoneLayout.Origin(frame, panel.PhysicalContentSize(),
                PanelZones.DefaultZone(id), _settings.Layout);
            panel.MoveTo((int)Math.Round(origin.X), (int)Math.Round(origin.Y));
        }
    }

    /// <summary>
    /// Uses the monitor nearest the frame's centre. Example: an effective DPI of 144 gives 144 / 96
    /// = 1.5. A failed lookup or a zero DPI falls back to 1.0.
    /// </summary>
    private static double DpiScaleForFrame(Rect2D physicalFrame)
    {
        var monitor = Win32Ex.MonitorFromPoint(new Win32Ex.POINT
        {
            X = (int)Math.Round(physicalFrame.MinX + (physicalFrame.Width / 2)),
            Y = (int)Math.Round(physicalFrame.MinY + (physicalFrame.Height / 2)),
        }, Win32Ex.MONITOR_DEFAULTTONEAREST);
        if (monitor != IntPtr.Zero &&
            Win32Ex.GetDpiForMonitor(monitor, Win32Ex.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 &&
            dpiX > 0)
        {
            return dpiX / 96.0;
        }
        return 1.0;
    }

    private void CheckAvailability()
    {
        // The task is not awaited, so the start step finishes at the first await and later
        // failures are logged by CheckAvailabilityCoreAsync.
        CheckAvailabilityCoreAsync();
    }

    private async Task CheckAvailabilityCoreAsync()
    {
        try
        {
            await CheckAvailabilityUnguardedAsync();
        }
        catch (Exception exception)
        {
            FileLog.Write($"AppShell: availability check failed (fail-open, app stays enabled): {exception}");
        }
    }

    private async Task CheckAvailabilityUnguardedAsync()
    {
        var backend = BuildIdentity.AvailabilityScope;
        // The check goes through the shared store, the installed version and the build identity's
        // availability scope.
        var status = await AppAvailability.CheckAsync(
            null,
            AppVersionInfo.Current,
            _keyValueStore,
            "public",
            backend);
        try
        {
            // The phone's availability follows the mapped status only while beta access allows it,
            // and is disabled otherwise.
            _phone?.SetAppAvailability(BetaAccessAllows() ? PhoneAppAvailabilityMap.From(status) : PhoneAppAvailability.Disabled);
            if (!BetaAccessAllows())
            {
                _phone?.SetAppAvailability(PhoneAppAvailability.Disabled);
            }
        }
        catch (Exception exception)
        {
            LogError("AppShell: Phone availability update failed: " + exception.GetType().Name);
        }
        // Statuses other than available and disabled fall through with no change.
        switch (status)
        {
            case AppAvailability.Status.AvailableStatus:
                // An available status changes nothing unless the app is currently disabled.
                if (!_availabilityDisabled)
                {
                    break;
                }

                _availabilityDisabled = false;
                _pendingUnavailableNotice = null;
                // Restarts the monitor and re-enables the updater, which EnforceUnavailable may
                // have stopped.
                _gameflowMonitor.Start();
                _updater.SetEnabled(true);
                RefreshTrayState();
                AvailabilityChanged?.Invoke(null);
                break;
            // The disabled status carries the notice that is published once it is enforced.
            case AppAvailability.Status.DisabledStatus { Notice: var notice }:
                // Act only on a confirmed-safe Gameflow observation; otherwise defer to the
                // monitor's SafetyChanged.
                if (_gameflowMonitor.Safety == RelaunchDecision.Safe)
                {
                    EnforceUnavailable(notice);
                }
                else
                {
                    _pendingUnavailableNotice = notice;
                    ObserveSafetyForPendingUnavailable();
                    EnforcePendingUnavailableIfSafe(); // Safety may already be Safe (replayed or raced)
                }
                break;
        }
    }

    /// <summary>Disable is confirmed and safe: stop polling, hide every panel and publish
    /// the notice.</summary>
    private void EnforceUnavailable(AppAvailability.Notice notice)
    {
        // Champ-select polling always stops. The gameflow monitor and updater stop only when the
        // updater does not support recovery updates; otherwise they keep running while disabled.
        _availabilityDisabled = true;
        StopChampSelectPolling?.Invoke();
        if (!_updater.SupportsRecoveryUpdates)
        {
            _gameflowMonitor.Stop();
            _updater.SetEnabled(false);
        }
        foreach (var window in _panels.Values)
        {
            window.HideNative();
        }
        RefreshTrayState();
        AvailabilityChanged?.Invoke(notice);
        // Cleared last, so a pending notice is enforced at most once.
        _pendingUnavailableNotice = null;
    }

    private void ObserveSafetyForPendingUnavailable()
    {
        // Guard against adding the handler twice when several disabled statuses arrive before
        // Safety reaches Safe. Each one only replaces the pending notice.
        if (_observingPendingUnavailable) return;
        _observingPendingUnavailable = true;
        // Raised from the gameflow loop, not the UI thread.
        _gameflowMonitor.SafetyChanged += OnSafetyChangedForPendingUnavailable;
    }

    /// <summary>Gameflow's loop calls this; hop synchronously to the UI dispatcher.</summary>
    private void OnSafetyChangedForPendingUnavailable(RelaunchDecision decision)
    {
        // Invoke blocks the gameflow loop until the UI thread has run the check.
        _dispatcher.Invoke(EnforcePendingUnavailableIfSafe);
    }

    private void EnforcePendingUnavailableIfSafe()
    {
        // Nothing to do unless a disabled notice is waiting.
        if (_pendingUnavailableNotice is not { } notice) return;
        // Safety becoming Safe while a notice is pending enforces it once.
        if (_gameflowMonitor.Safety != RelaunchDecision.Safe) return; // Stop stays permanent, Unknown waits
        // Unsubscribes before enforcing, so a later Safety change cannot enforce the same notice
        // again.
        _gameflowMonitor.SafetyChanged -= OnSafetyChangedForPendingUnavailable;
        _observingPendingUnavailable = false;
        EnforceUnavailable(notice);
    }

    /// <summary>
    /// Built from current state each time. While disabled, the toggle is greyed and shown
    /// unchecked, and an informational header is added; items with id 0 are disabled labels that no
    /// command handles.
    /// </summary>
    private IReadOnlyList<TrayMenuItem> BuildTrayMenu()
    {
        var items = new List<TrayMenuItem>();
        if (_availabilityDisabled)
        {
            items.Add(new TrayMenuItem(0, LorleNia.Windows.Localization.TExtension.Translate("LorleNia is unavailable"), Enabled: false));
            items.Add(TrayMenuItem.Separator());
        }
        items.Add(new TrayMenuItem(MenuCommand.OpenWindow, LorleNia.Windows.Localization.TExtension.Translate("Open LorleNia"), Enabled: true));
        items.Add(new TrayMenuItem(MenuCommand.ToggleEnabled, LorleNia.Windows.Localization.TExtension.Translate("Overlay Enabled"), Enabled: !_availabilityDisabled, Checked: _userEnabled && !_availabilityDisabled));
        // Shown when the poller suspects the game runs with higher privileges than the app.
        if (_shopKeyPoller.LikelyElevationConflict)
        {
            items.Add(new TrayMenuItem(0, LorleNia.Windows.Localization.TExtension.Translate("Tip: run as Administrator if the shop key isn't detected"), Enabled: false));
        }
        // Without recovery updates, the item is a disabled label.
        items.Add(_updater.SupportsRecoveryUpdates
            ? new TrayMenuItem(MenuCommand.CheckForUpdates, LorleNia.Windows.Localization.TExtension.Translate("Check for updates…"), Enabled: _updater.CanCheckForUpdates)
            : new TrayMenuItem(MenuCommand.CheckForUpdates, LorleNia.Windows.Localization.TExtension.Translate("Windows updates: local packages only"), Enabled: false));
        items.Add(TrayMenuItem.Separator());
        items.Add(new TrayMenuItem(MenuCommand.Quit, LorleNia.Windows.Localization.TExtension.Translate("Quit LorleNia"), Enabled: true));
        return items;
    }

    /// <summary>
    /// Ids come from MenuCommand; any other id, including the 0 used by label items, is ignored.
    /// </summary>
    private void OnTrayMenuItemClicked(int id)
    {
        switch (id)
        {
            case MenuCommand.OpenWindow:
                OpenMainWindow();
                break;
            case MenuCommand.ToggleEnabled:
                ToggleEnabled();
                break;
            case MenuCommand.CheckForUpdates:
                // The check task is not awaited; CheckForUpdatesFromTrayAsync catches and reports
                // its own failures.
                if (_updater.SupportsRecoveryUpdates) CheckForUpdatesFromTrayAsync();
                else OpenDownloadPage();
                break;
            case MenuCommand.Quit:
                Quit();
                break;
        }
    }

    /// <summary>
    /// Activates the window, unlike the startup show.
    /// </summary>
    public void OpenMainWindow() => ShowMainWindowResilient(activate: true);

    private void ToggleEnabled()
    {
        // Only in memory; the next Tick and the tray menu read the new value.
        _userEnabled = !_userEnabled;
    }

    private static void OpenDownloadPage()
    {
        // No public update feed is configured for this package line; show a local notice.
        System.Windows.MessageBox.Show(
            LorleNia.Windows.Localization.TExtension.Translate("This local Windows build has no public update feed. Use a newer Windows package provided by the developer."),
            LorleNia.Windows.Localization.TExtension.Translate("Windows local development build"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Ignored after Quit so no update UI appears during shutdown.
    /// </summary>
    private void OnUpdateStateChanged(UpdateUIState state)
    {
        if (_quitting) return;
        RefreshTrayState();
        _mainViewModel.UpdateBanner.Apply(state);
        if (state is UpdateUIState.UpdatingState)
        {
            _tray?.SetTooltip(TrayTooltip(LorleNia.Windows.Localization.TExtension.Translate("LorleNia — updating")));
            // While an update is installing, the window is shown without activation so the banner
            // is visible.
            ShowMainWindowResilient(activate: false);
        }
    }

    private void ShowUpdateDisclosureOnce()
    {
        // A missing value counts as not shown yet.
        if (_keyValueStore.GetBool(UpdateDisclosureShownKey) == true) return;
        _mainViewModel.UpdateBanner.ShowDisclosureUntilAcknowledged();
    }

    /// <summary>
    /// Set by the banner's DisclosureAcknowledged handler in the constructor.
    /// </summary>
    private const string UpdateDisclosureShownKey = "updates.autoUpdateDisclosureShown";

    private async Task CheckForUpdatesFromTrayAsync()
    {
        try
        {
            // Opens the window first so the "checking" notice is visible while the check runs.
            OpenMainWindow();
            _mainViewModel.UpdateBanner.ShowNotice(UpdateBannerViewModel.CheckingText);
            var report = await _updater.CheckForUpdatesAsync();
            // Quit may have run during the await; the report is then dropped.
            if (_quitting) return;
            _mainViewModel.UpdateBanner.ShowReport(report);
        }
        catch (Exception exception)
        {
            FileLog.Write("AppShell: manual update check failed: " + exception.GetType().Name);
            if (!_quitting)
            {
                _mainViewModel.UpdateBanner.ShowNotice(LorleNia.Windows.Localization.TExtension.Translate("Updates aren't available right now."));
            }
        }
    }

    private void RefreshTrayState()
    {
        // The tooltip shows the unavailable text while disabled and the plain name otherwise.
        _tray?.SetTooltip(TrayTooltip(_availabilityDisabled ? LorleNia.Windows.Localization.TExtension.Translate("LorleNia — unavailable") : "LorleNia"));
    }

    /// <summary>
    /// Returns the text unchanged; every tooltip goes through this one method.
    /// </summary>
    private string TrayTooltip(string text) => text;

    private GameWindowTracker.GameWindow? LocateGameWindow() => GameWindowTracker.Locate();

    private bool IsGameWindowForeground(GameWindowTracker.GameWindow game) =>
        GameWindowTracker.IsGameForeground(game, IsOwnOverlayWindow);

    /// <summary>Restart to apply a language change. Quits once the replacement has started;
    /// on any failure the app stays open.</summary>
    private void RelaunchForLanguage()
    {
        // Ignored once shutdown has begun.
        if (_quitting) return;
        // When no replacement process starts, the app logs and stays open instead of quitting.
        if (!AppRelaunch.TryStartReplacement())
        {
            FileLog.Write("AppShell: language restart not started (no safe relaunch); staying open");
            return;
        }
        Quit();
    }

    /// <summary>
    /// Idempotent through _quitting. The window hides first, then timers, loops, updater, ping,
    /// drag and tray stop. The finally ensures the real close and the phone-then-exit sequence run
    /// even if a stop throws.
    /// </summary>
    private void Quit()
    {
        if (_quitting) return;
        _quitting = true;
        try
        {
            _mainWindow.Hide();
            _publicActions.Dispose();
            _visTimer.Stop();
            _shopKeyTimer.Stop();
            _updater.Stop();
            _gameflowMonitor.Stop();
            _champSelectPollLoop.Stop();
            _liveClientPollLoop.Stop();
            _usagePing.Stop();
            UsageTelemetryHooks.Current = null;
            _dragController?.CancelAll();
            _tray?.Dispose();
        }
        finally
        {
            // Set even when a stop step above threw, so the window can really close during
            // shutdown.
            _mainWindow.AllowRealClose = true;
            // The application shuts down once the phone shutdown drains (bounded), not
            // synchronously here.
            _ = ShutdownPhoneThenExitAsync();
        }
    }

    /// <summary>
    /// Eight seconds; it bounds the phone drain for both quit paths and the update preparation.
    /// </summary>
    private static readonly TimeSpan PhoneQuitBound = TimeSpan.FromSeconds(8);

    private async Task ShutdownPhoneThenExitAsync()
    {
        try
        {
            // Without a phone coordinator, a completed true task stands in so the same race code
            // runs.
            var shutdown = _phone?.ShutdownAsync() ?? Task.FromResult(true);
            var bound = Task.Delay(PhoneQuitBound);
            // If the delay finishes first, the app exits without waiting any longer for the phone.
            if (await Task.WhenAny(shutdown, bound) != shutdown)
            {
                // Exit anyway; the resources die with the process.
                FileLog.Write("AppShell: Phone shutdown still draining at the quit bound — resources retained for process exit");
                return;
            }
            // A false result means the phone shutdown reported incomplete work.
            if (!await shutdown) FileLog.Write("AppShell: Phone shutdown incomplete — resources retained for process exit");
        }
        catch (Exception exception)
        {
            FileLog.Write("AppShell: Phone shutdown failed: " + exception.GetType().Name);
        }
        finally
        {
            // Reached in every case, so the application always shuts down once this task
            // completes; Current may be null during teardown.
            System.Windows.Application.Current?.Shutdown();
        }
    }

    /// <summary>Process exit without Quit: one bounded synchronous phone shutdown.</summary>
    private void ShutdownPhoneBlockingBounded()
    {
        try
        {
            // Blocks the calling thread for at most the bound.
            var shutdown = _phone?.ShutdownAsync() ?? Task.FromResult(true);
            // Result is read only after Wait returned true, so it never blocks past the bound.
            if (!shutdown.Wait(PhoneQuitBound) || !shutdown.Result)
                FileLog.Write("AppShell: Phone shutdown incomplete at exit — resources retained for process exit");
        }
        catch (Exception exception)
        {
            FileLog.Write("AppShell: Phone shutdown at exit failed: " + exception.GetType().Name);
        }
    }

    private void LogError(string message)
    {
        FileLog.Write(message);
    }

    private bool BetaAccessAllows()
    {
        return true; // The current public beta is intentionally uniform.
    }


    /// <summary>
    /// Tears down every component. When Quit already ran, the phone shutdown is in progress and is
    /// not repeated here. The SafetyChanged handler is removed before the monitor is disposed so a
    /// pending disable cannot fire afterwards.
    /// </summary>
    public void Dispose()
    {
        _phoneLifecycle?.Dispose();
        if (!_quitting) ShutdownPhoneBlockingBounded();
        _publicActions.Dispose();
        _visTimer.Stop();
        _shopKeyTimer.Stop();
        _dragController?.CancelAll();
        (_updater as IDisposable)?.Dispose();
        _gameflowMonitor.SafetyChanged -= OnSafetyChangedForPendingUnavailable;
        _gameflowMonitor.Dispose();
        _champSelectPollLoop.Dispose();
        _liveClientPollLoop.Dispose();
        _cooldownsPanelViewModel.Dispose();
        _goldTrackerPanelViewModel.Dispose();
        _farmBenchmarkPanelViewModel.Dispose();
        _popularBuildPanelViewModel.Dispose();
        _matchupPanelViewModel.Dispose();
        _combosPanelViewModel.Dispose();
        _mainViewModel.Dispose();
        _usagePing.Dispose();
        _tray?.Dispose();
    }

    /// <summary>
    /// Tray command ids 1 to 4; 0 is left for disabled label items so they never match a command.
    /// </summary>
    private static class MenuCommand
    {
        public const int OpenWindow = 1;
        public const int ToggleEnabled = 2;
        public const int CheckForUpdates = 3;
        public const int Quit = 4;
    }
}
