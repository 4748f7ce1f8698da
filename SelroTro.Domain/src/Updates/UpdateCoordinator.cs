using SelroTro.Domain.Relaunch;

namespace SelroTro.Domain.Updates;

/// <summary>
/// The self-update schedule and policy, kept off the UI.
///
/// One instance per app, shared between the launch schedule and the Settings
/// button so overlapping checks collapse into one.
///  <list type="bullet">
///    <item>A check that finds an update downloads it and then waits for a safe
///    phase or an explicit install action.</item>
///    <item>Downloaded means relaunchable, not installed: the app keeps running
///    and the running version stays unchanged.</item>
/// </list>
/// </summary>
public sealed partial class UpdateCoordinator
{
    /// <summary>Past this many consecutive failures, the banner says so.</summary>
    private const int PersistentFailureThreshold = 3;

    private readonly IUpdateEngine _engine;
    private readonly UpdateCoordinatorOptions _options;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();

    // All of the following are guarded by _gate.
    private bool _started;
    private bool _stopped;
    private bool _committed;
    private bool _installing;
    private bool _downloadHeld;
    private bool _enabled = true;
    private CancellationTokenSource? _download;
    private (UpdateCandidate Candidate, string InstallerPath)? _pending;
    private Task<UpdateCheckReport>? _inFlight;
    private UpdateCheckReport? _lastReport;
    private long? _lastCheckMs;
    private long? _notBeforeMs;
    private int _failures;
    private UpdateUIState? _published;

    public UpdateCoordinator(IUpdateEngine engine, UpdateCoordinatorOptions options)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>True while a check may run.</summary>
    public bool CanCheck { get { lock (_gate) return _started && !_stopped && !_committed; } }

    /// <summary>True once an installer has been launched; this app is quitting.</summary>
    public bool IsCommitted { get { lock (_gate) return _committed; } }

    /// <summary>Starts the launch schedule. Safe to call once.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Start runs once. After Stop it never restarts, because _stopped is never cleared.
            if (_started || _stopped) return;
            _started = true;
        }

        Publish(UpdateUIState.Idle);
        // The loop runs on the pool. Its failures are logged inside RunLoopAsync, not observed
        // here.
        _ = Task.Run(RunLoopAsync);
    }

    /// <summary>
    /// Asks for a check. "Check for Updates" passes userInitiated: it may
    /// override the app-updates setting, but the backoff and the minimum
    /// spacing between checks still apply.
    /// Concurrent calls share one check.
    /// </summary>
    public Task<UpdateCheckReport> CheckNowAsync(bool userInitiated)
    {
        TaskCompletionSource<UpdateCheckReport> ownCheck;
        lock (_gate)
        {
            if (!_started || _stopped) return Task.FromResult(Unavailable());
            if (_committed || _installing)
                return Task.FromResult(InstallingReport(_pending?.Candidate.Version));
            // Every caller during a running cycle gets the same task, so the schedule and the
            // Settings button never run two checks at once.
            if (_inFlight is { } joined) return joined;              // join the running flow
            if (!userInitiated && !_enabled) return Task.FromResult(Unavailable());

            var now = _options.NowMs();
            if (_notBeforeMs is { } notBefore && now < notBefore)
                return Task.FromResult(Throttled());

            // A manual check is rate-limited too, so "Check for Updates" cannot
            // hammer the endpoint.
            if (userInitiated && _lastCheckMs is { } last
                && now - last < (long)_options.MinCheckSpacing.TotalMilliseconds)
                return Task.FromResult(_lastReport ?? Throttled());

            // Stamped when the check starts, not when it ends, so a failing or slow check still
            // counts toward the manual spacing.
            _lastCheckMs = now;
            // RunContinuationsAsynchronously keeps awaiting callers from running inline inside
            // TrySetResult on this worker.
            ownCheck = new TaskCompletionSource<UpdateCheckReport>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlight = ownCheck.Task;
        }

        // A check is engine work and can be slow; it never runs on the caller's
        // thread, which must stay a cheap non-blocking flag poll.
        _ = Task.Run(async () =>
        {
            UpdateCheckReport report;
            try
            {
                report = await RunCycleAsync(userInitiated).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _options.Log($"[Updates] check cycle threw {ex.GetType().Name}");
                report = Fail(UpdateFailureKind.Network, null, userInitiated);
            }

            lock (_gate)
            {
                // Clear the in-flight task before completing it. The follow-up check started below
                // must run a fresh cycle instead of joining this finished one.
                _inFlight = null;
                _lastReport = report;
            }
            ownCheck.TrySetResult(report);

            // Safety came free since the download held: finish the hold without
            // waiting out the check interval.
            if (report.Status == UpdateCheckStatus.UpdateDeferred
                && _options.Safety() == RelaunchDecision.Safe)
            {
                _ = CheckNowAsync(userInitiated: false);
            }
        });
        return ownCheck.Task;
    }

    /// <summary>Turns the automatic app-update policy on or off.</summary>
    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            // No change and no notification when the value is the same, or once stopped or
            // committed.
            if (_stopped || _committed || _enabled == enabled) return;
            _enabled = enabled;
        }
        NotifyGateChanged();
    }

    /// <summary>Stops scheduling. In-flight downloading is cancelled; a committed installer is left alone.</summary>
    public void Stop()
    {
        bool cancelDownload;
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            // Decided under the lock. A committed installer is past cancelling, so the engine is
            // left alone.
            cancelDownload = !_committed;
        }

        // Ends the schedule loop and any pending notice delay. The source can already be disposed,
        // and that case is ignored.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        if (!cancelDownload) return;

        try { _engine.Cancel(); }
        catch (Exception ex) { _options.Log($"[Updates] engine cancel threw {ex.GetType().Name}"); }
    }

    // ---- Schedule ---------------------------------------------------------

    private async Task RunLoopAsync()
    {
        var token = _cts.Token;
        try
        {
            // The first check waits InitialDelay so it stays off app startup. Cancellation in
            // either delay exits the loop quietly.
            await _options.Delay(_options.InitialDelay, token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                // The loop awaits a joined check too, so a manual press during the wait still
                // spaces the next scheduled check.
                await CheckNowAsync(userInitiated: false).ConfigureAwait(false);
                await _options.Delay(NextDelay(), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _options.Log($"[Updates] schedule stopped: {ex.GetType().Name}");
        }
    }

    private TimeSpan NextDelay()
    {
        lock (_gate)
        {
            var delay = _options.CheckInterval;

            if (_failures > 0)
            {
                // Backoff doubles per consecutive failure from RetryBase, with the shift capped at
                // 8 so it stops at 256 × RetryBase. For example, a 30 s base and 3 failures gives
                // 30 s << 2 = 120 s. It can only shorten the regular interval, never lengthen it.
                var backoff = TimeSpan.FromTicks(_options.RetryBase.Ticks << Math.Min(_failures - 1, 8));
                if (backoff < delay) delay = backoff;
            }

            if (_notBeforeMs is { } notBefore)
            {
                // A server retry-after can push the next check past the interval. A past deadline
                // clamps to zero, so a negative TimeSpan never appears.
                var wait = TimeSpan.FromMilliseconds(Math.Max(0, notBefore - _options.NowMs()));
                // The larger wait wins, so the schedule never wakes before _notBeforeMs and then
                // gets Throttled.
                if (wait > delay) delay = wait;
            }
            return delay;
        }
    }

    // ---- One check: check -> download -> wait for safety or action --------

    private async Task<UpdateCheckReport> RunCycleAsync(bool userInitiated)
    {
        var result = await _engine.CheckAsync().ConfigureAwait(false);
        // Stop may have happened during the await. Nothing is published or stored after it.
        if (IsStopped()) return Unavailable();

        switch (result)
        {
            case UpdateCheckResult.FailedResult failed:
                return Fail(failed.Kind, failed.RetryAfter, userInitiated);

            case UpdateCheckResult.AvailableResult available:
                {
                    // Already downloaded this version (a user press, a safe moment,
                    // or a deferral retry): don't redownload, go straight to the gates.
                    bool alreadyDownloaded;
                    lock (_gate)
                    {
                        // Same candidate as the held installer: skip the download and go to the install
                        // gates.
                        alreadyDownloaded = _pending?.Candidate == available.Candidate;

                        // Forget the previous candidate's installer first: a failed later
                        // download must not hand the installer a superseded download.
                        if (!alreadyDownloaded) _pending = null;
                    }

                    if (!alreadyDownloaded)
                    {
                        var download = await DownloadWhileSafeAsync(available.Candidate)
                            .ConfigureAwait(false);
                        // Same as above: a download that returns after Stop leaves no pending installer.
                        if (IsStopped()) return Unavailable();

                        switch (download)
                        {
                            case UpdateDownloadResult.DeferredResult:
                                return Hold(available.Candidate);

                            case UpdateDownloadResult.ReadyResult ready:
                                lock (_gate)
                                {
                                    _pending = (available.Candidate, ready.Path);
                                    _failures = 0;
                                    _downloadHeld = false;
                                }
                                break;

                            default:
                                lock (_gate)
                                {
                                    _downloadHeld = false;
                                }
                                var failed = download as UpdateDownloadResult.FailedResult;
                                return Fail(failed?.Kind ?? UpdateFailureKind.Download,
                                            failed?.RetryAfter,
                                            userInitiated);
                        }
                    }
                    else
                    {
                        // Reusing the held installer counts as a successful check for backoff.
                        lock (_gate) _failures = 0;
                    }

                    // Downloaded: install now if the gates allow it, otherwise wait.
                    return await TryInstallAsync(userRequested: false).ConfigureAwait(false);
                }

            default: // UpToDate
                {
                    lock (_gate)
                    {
                        _failures = 0;
                        // Up to date means any held installer or waiting download is stale and is
                        // dropped.
                        _pending = null;
                        _downloadHeld = false;
                    }
                    Publish(UpdateUIState.Idle);
                    return new UpdateCheckReport(
                        UpdateCheckStatus.UpToDate, "LorleNia is up to date.", null);
                }
        }
    }

    /// <summary>
    /// The download, under a token that deferral cancels at once. A deferred
    /// result that the token did not ask for counts as a failed download.
    /// </summary>
    private async Task<UpdateDownloadResult> DownloadWhileSafeAsync(UpdateCandidate candidate)
    {
        using var deferral = new CancellationTokenSource();
        // Published so that Defer can cancel this download from another thread while it runs.
        lock (_gate) _download = deferral;
        try
        {
            // Safety is checked before starting, so no download begins during a match.
            if (_options.Safety() != RelaunchDecision.Safe)
                return UpdateDownloadResult.Deferred;

            var result = await _engine.DownloadAsync(candidate, deferral.Token).ConfigureAwait(false);

            // Only a deferral this method asked for, through its own token, counts as Deferred. A
            // deferral the engine reports on its own is a failure, so it backs off instead of
            // being held forever.
            if (result is UpdateDownloadResult.DeferredResult && !deferral.IsCancellationRequested)
                return UpdateDownloadResult.Failed(UpdateFailureKind.Download);
            return result;
        }
        finally
        {
            lock (_gate) _download = null;
        }
    }

    private void Defer(CancellationTokenSource download)
    {
        _options.Log("[Updates] gameflow is no longer safe: deferring the download in flight");
        _ = Task.Run(() =>
        {
            // The source is disposed when the download returns, so a late cancel may find it
            // disposed. That case is ignored.
            try { download.Cancel(); } catch (ObjectDisposedException) { }
        });
    }

    private UpdateCheckReport Hold(UpdateCandidate candidate)
    {
        lock (_gate)
        {
            _downloadHeld = true;
            // A held download is not a failure, so backoff does not grow while waiting for a safe
            // phase.
            _failures = 0;
        }
        _options.Log($"[Updates] {candidate.Version} is available; its download waits for a safe game phase");
        Publish(UpdateUIState.Idle);
        return new UpdateCheckReport(
            UpdateCheckStatus.UpdateDeferred,
            UpdateMessages.DownloadWaiting(candidate.Version),
            candidate.Version);
    }

    // ---- Install attempt --------------------------------------------------

    private async Task<UpdateCheckReport> TryInstallGuardedAsync(bool userRequested)
    {
        try
        {
            return await TryInstallAsync(userRequested).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _options.Log($"[Updates] install attempt threw {ex.GetType().Name}");
            // A throw can leave the claim set, so it is released here before reporting a launch
            // failure.
            lock (_gate) _installing = false;
            return Fail(UpdateFailureKind.Launch, userRequested: userRequested);
        }
    }

    private Task<UpdateCheckReport> InstallWhenAllowedAsync() => TryInstallGuardedAsync(userRequested: false);

    private Task<UpdateCheckReport> InstallOnRequestAsync() => TryInstallGuardedAsync(userRequested: true);

    private async Task<UpdateCheckReport> TryInstallAsync(bool userRequested)
    {
        UpdateCandidate candidate;
        string path;
        bool enabled;

        lock (_gate)
        {
            if (_stopped) return Unavailable();
            if (_committed || _installing)
                return InstallingReport(_pending?.Candidate.Version);
            // With nothing downloaded there is nothing to install, which is reported as up to
            // date.
            if (_pending is not var (readyCandidate, readyPath))
                return new UpdateCheckReport(
                    UpdateCheckStatus.UpToDate, "LorleNia is up to date.", null);
            (candidate, path) = (readyCandidate, readyPath);
            // A user request overrides the app-updates setting but not the beta lock or game
            // safety.
            enabled = _enabled || userRequested;
        }

        var block = UpdateInstallGate.Evaluate(enabled, _options.BetaActive(), _options.Safety());
        if (block != UpdateInstallBlock.None)
        {
            Publish(WaitingState(block, candidate));
            return ReadyReport(candidate);
        }

        // Everything checked. Claim the launch before any await, so a second
        // trigger cannot start a second installer.
        lock (_gate)
        {
            if (_stopped) return Unavailable();
            if (_committed || _installing) return InstallingReport(candidate.Version);
            // The lock was released during evaluation. Recheck that the pending candidate is still
            // the one evaluated, because a newer check may have replaced or cleared it.
            if (_pending?.Candidate != candidate) return ReadyReport(candidate);
            // Set only under the lock after every recheck. This is the single claim that lets one
            // installer start.
            _installing = true;
        }

        Publish(UpdateUIState.Updating(candidate.Version));

        // Give the banner an instant to paint before the app goes away.
        try { await _options.Delay(_options.NoticeDelay, _cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { lock (_gate) _installing = false; return Unavailable(); }

        // The app's "end my current match, then relaunch" runs first: that
        // ordering closes the guard window between arming and applying.
        bool ready = false;
        bool preparing = false;
        bool launched = false;
        try
        {
            // If the gates closed during the notice delay, preparation is skipped. ready stays
            // false, and the launcher's gate below then always returns false.
            if (CurrentBlock(userRequested) == UpdateInstallBlock.None)
            {
                preparing = true;
                try
                {
                    ready = await _options.PrepareForInstall(_cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { ready = false; }
                catch (Exception ex)
                {
                    _options.Log($"[Updates] install preparation threw {ex.GetType().Name}");
                    ready = false;
                }

                // Gates are re-evaluated after preparation because the awaited work can outlast a
                // phase change. A block here is reported as a deferral, not a failure.
                if (CurrentBlock(userRequested) != UpdateInstallBlock.None)
                    return Deferred(candidate, userRequested, "after preparation");
                if (!ready)
                {
                    _options.Log("[Updates] install preparation was refused; nothing was started");
                    return Fail(UpdateFailureKind.Launch, userRequested: true);
                }
            }

            UpdateLaunchResult outcome;
            try
            {
                // The local copy fixes the preparation outcome for the lambda the engine calls at
                // launch time.
                var ok = ready;
                outcome = await _engine.LaunchInstallerAsync(
                              candidate, path, () => ok && FinalGate(userRequested))
                              .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _options.Log($"[Updates] installer launch threw {ex.GetType().Name}");
                outcome = UpdateLaunchResult.Failed;
            }

            switch (outcome)
            {
                case UpdateLaunchResult.Launched:
                    launched = true;
                    lock (_gate)
                    {
                        // Committed is permanent. After this, checks report Installing, Stop
                        // leaves the installer running, and Publish still shows the banner.
                        _committed = true;
                        _installing = false;
                    }
                    _options.Log($"[Updates] installer started for {candidate.Version}; requesting app quit");
                    try { _options.RequestQuit(); }
                    catch (Exception ex) { _options.Log($"[Updates] quit request threw {ex.GetType().Name}"); }
                    return InstallingReport(candidate.Version);

                case UpdateLaunchResult.GateClosed:
                    return Deferred(candidate, userRequested, "at the final gate");

                case UpdateLaunchResult.InvalidInstaller:
                    // A rejected installer drops the pending installer, so the next check downloads
                    // again instead of reusing it.
                    lock (_gate) _pending = null;
                    return Fail(UpdateFailureKind.InvalidInstaller, userRequested: true);

                default:
                    return Fail(UpdateFailureKind.Launch, userRequested: true);
            }
        }
        finally
        {
            // Preparation may have started (part of) an end or a relaunch
            // and the app keeps running; release that arming when the
            // installer took no handoff.
            if (preparing && !launched) CancelPreparation();
            // Always released, so a failed or deferred attempt never blocks later installs. After
            // a launch this only repeats the clear done above.
            lock (_gate) _installing = false;
        }
    }

    private UpdateCheckReport Deferred(UpdateCandidate candidate, bool userRequested, string where)
    {
        // Null means stopped. No waiting banner is published then.
        if (CurrentBlock(userRequested) is not { } block) return Unavailable();
        _options.Log($"[Updates] install deferred {where}");
        Publish(WaitingState(block, candidate));
        return ReadyReport(candidate);
    }

    private UpdateInstallBlock? CurrentBlock(bool userRequested)
    {
        bool enabled;
        lock (_gate)
        {
            if (_stopped) return null;
            enabled = _enabled || userRequested;
        }
        return UpdateInstallGate.Evaluate(enabled, _options.BetaActive(), _options.Safety());
    }

    private void CancelPreparation()
    {
        try { _options.CancelPreparation(); }
        catch (Exception ex) { _options.Log($"[Updates] cancelling the install preparation threw {ex.GetType().Name}"); }
    }

    private bool FinalGate(bool userRequested)
    {
        bool enabled;
        lock (_gate)
        {
            if (_stopped || _committed) return false;
            enabled = _enabled || userRequested;
        }
        return UpdateInstallGate.Evaluate(enabled, _options.BetaActive(), _options.Safety())
               == UpdateInstallBlock.None;
    }

    // ---- UI ---------------------------------------------------------------

    private void Publish(UpdateUIState state)
    {
        lock (_gate)
        {
            // Once stopped, only a committed app still publishes, so the installing banner is not
            // suppressed.
            if (_stopped && !_committed) return; // nothing publishes once stopped, except the committed banner
            // Identical states are not republished, so repeated cycles that find the same result
            // cause no UI churn.
            if (Equals(_published, state)) return;
            _published = state;
        }
        try { _options.Publish(state); }
        catch (Exception ex) { _options.Log($"[Updates] publish threw {ex.GetType().Name}"); }
    }

    private bool IsStopped() { lock (_gate) return _stopped; }

    /// <summary>
    /// Only game safety gives the awaiting-safe-phase banner. The setting and beta blocks show the
    /// update as ready.
    /// </summary>
    private static UpdateUIState WaitingState(UpdateInstallBlock block, UpdateCandidate candidate)
        => block == UpdateInstallBlock.GameInProgress
            ? UpdateUIState.AwaitingSafePhase(candidate.IsCritical)
            : UpdateUIState.UpdateReady(candidate.IsCritical);

    private static UpdateCheckReport ReadyReport(UpdateCandidate candidate)
        => new(UpdateCheckStatus.UpdateReady,
               UpdateMessages.Ready(candidate.Version),
               candidate.Version);

    private static UpdateCheckReport InstallingReport(string? version)
        => new(UpdateCheckStatus.Installing,
               version is null ? "Installing the update. LorleNia will close and reopen."
                               : UpdateMessages.Installing(version),
               version);

    private static UpdateCheckReport Throttled()
        => new(UpdateCheckStatus.Throttled,
               "LorleNia checked for updates a moment ago. Try again shortly.", null);

    private static UpdateCheckReport Unavailable()
        => new(UpdateCheckStatus.Unavailable, "Updates aren't available right now.", null);
}

/// <summary>Why an update is held: the app-updates setting, the beta lock, or game-safety.</summary>
public static class UpdateInstallGate
{
    public static UpdateInstallBlock Evaluate(bool enabled, bool betaActive, RelaunchDecision safety)
    {
        // The order decides which reason the UI shows. The setting comes first, then the beta
        // lock, then game safety, so GameInProgress shows only when nothing else blocks.
        if (!enabled) return UpdateInstallBlock.Disabled;
        if (!betaActive) return UpdateInstallBlock.BetaInactive;
        if (safety != RelaunchDecision.Safe) return UpdateInstallBlock.GameInProgress;
        return UpdateInstallBlock.None;
    }
}
