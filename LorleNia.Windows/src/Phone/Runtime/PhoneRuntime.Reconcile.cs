using System;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.Runtime;

public sealed partial class PhoneRuntime
{
    // ----- preferences / library loading (off UI thread) -----

    /// <summary>Reads the persisted per-operation choices. A file that cannot be
    /// read keeps every operation off and records the problem until the owner
    /// resets that file from recovery.</summary>
    private async Task LoadPreferencesCoreAsync()
    {
        try
        {
            // Only HostPersistenceException is caught; any other failure propagates to the calling
            // operation as Unexpected.
            var preferences = await Task.Run(_ports.LoadPreferences).ConfigureAwait(false);
            _preferences = preferences;
            _preferencesProblem = null;
        }
        catch (HostPersistenceException exception)
        {
            // An unreadable file turns every operation off rather than on, until the owner resets
            // it from recovery.
            _preferences = LiveActionPreferences.AllOff;
            _preferencesProblem = exception.Detail;
        }
    }

    /// <summary>Loads the checked preset library for the host's catalog, off the
    /// UI thread. A read failure clears the library and records the problem the
    /// home view shows.</summary>
    private async Task LoadPresetLibraryCoreAsync()
    {
        var presets = _ports.Presets;
        if (presets is null)
        {
            return;
        }
        try
        {
            // Storage setup and the load share one background hop so a failure in either is caught
            // here.
            var library = await Task.Run(() =>
            {
                presets.InitializeStorage();
                return presets.Store.Load();
            }).ConfigureAwait(false);
            _library = library.Snapshot;
            _libraryProblem = null;
        }
        catch (PresetLibraryException exception)
        {
            _library = null; // never keep presenting the last good list once unreadable
            _libraryProblem = exception.Message;
        }
        catch (Exception)
        {
            _library = null;
            _libraryProblem = "This PC's preset library couldn't be read.";
        }
    }

    // ----- reconcile rule (serialized) -----

    /// <summary>Wakes one lifecycle pass for a changed predicate. A pending pass
    /// always rereads current state before acting.</summary>
    private void RequestReconcile()
    {
        if (_shutdown || !_initialized)
            return;
        // Only the first signal queues a task; later signals fold into that pending pass.
        if (Interlocked.Exchange(ref _reconcileRequested, 1) == 1)
            return;
        _ = Task.Run(ReconcileQueuedAsync);
    }

    private async Task ReconcileQueuedAsync()
    {
        await _ops.WaitAsync().ConfigureAwait(false);
        try
        {
            // Consumes the signal under the lock; if a pass that ran meanwhile already consumed
            // it, this one exits.
            if (Interlocked.Exchange(ref _reconcileRequested, 0) == 0)
                return;
            await ReconcileCoreAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            RecordError(PhoneRuntimeError.Unexpected);
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>Waits (boundedly) until no reconcile pass is queued — for tests
    /// and orderly start/stop sequencing.</summary>
    public async Task WhenIdleAsync()
    {
        // At most 2000 tries of at least 1 ms each, about two seconds or more; it returns silently
        // if a pass is still queued.
        for (var attempt = 0; attempt < 2000; attempt++)
        {
            // Taking and releasing the lock waits for any running pass to finish before reading
            // the flag.
            await _ops.WaitAsync().ConfigureAwait(false);
            _ops.Release();
            if (Volatile.Read(ref _reconcileRequested) == 0)
                return;
            await Task.Delay(1).ConfigureAwait(false);
        }
    }

    /// <summary>Stops the started host when the gates or the user no longer want
    /// it (or its authority closed), replaces a spent host, and starts the
    /// current one when wanted. Nothing happens while a stop is incomplete.</summary>
    private async Task ReconcileCoreAsync()
    {
        // Cleared first so a queued pass that follows this one finds nothing left to do.
        Interlocked.Exchange(ref _reconcileRequested, 0);
        if (_shutdown || !_initialized)
        {
            return;
        }
        // While a stop is incomplete nothing starts or replaces a host; RestartHostAsync releases
        // the hold.
        if (_phase == PhoneRuntimePhase.StopIncomplete)
        {
            return;
        }
        var gate = _gate.Current;
        // The user's stop and a failed start hold the host off even when the gate allows it.
        var want = gate.HostAllowed && !_userStopped && !_startFailed;
        var current = _current;
        if (current is not null && current.Started)
        {
            if (!want || current.AuthorityClosed)
            {
                // While the gate allows hosting the generic stop text applies; otherwise the text
                // names what closed the gate.
                await StopRunCoreAsync(current, gate.HostAllowed ? "The iPhone host on this PC stopped; nothing was sent." : ClosedTextFor(gate)).ConfigureAwait(false);
                if (_phase == PhoneRuntimePhase.StopIncomplete)
                    return;
            }
        }
        current = _current;
        // A spent run is replaced by a fresh idle host before any start decision.
        if (current is null || current.Spent)
        {
            await ReplaceHostCoreAsync().ConfigureAwait(false);
        }
        // The gate is reread after the awaited stop and replacement, since it may have closed
        // meanwhile.
        if (want && _gate.Current.HostAllowed && _current is { Started: false } adoptedInStop)
        {
            await StartRunCoreAsync(adoptedInStop).ConfigureAwait(false);
            if (_phase == PhoneRuntimePhase.StopIncomplete || _shutdown)
                return;
        }
        // A start that was retired may leave no current run; an idle host is put back so the view
        // always has one.
        if (_current is null)
        {
            await ReplaceHostCoreAsync().ConfigureAwait(false);
        }
        // Hosting only when the current run started and has a transport; anything else shows as
        // Idle.
        SetPhase(_current is { } active && active.Started && active.Transport is not null
            ? PhoneRuntimePhase.Hosting
            : PhoneRuntimePhase.Idle);
    }

    /// <summary>True until a cancellation retires this exact run (shutdown, host
    /// replacement, or a gate change).</summary>
    private bool StartStillEligible(HostRun run) =>
        !_shutdown && _gate.Current.HostAllowed &&
        ReferenceEquals(_current, run) &&
        !run.AuthorityClosed && !run.StartCts.IsCancellationRequested;

    /// <summary>Stops a run whose start was interrupted by its retirement.</summary>
    private Task RetireInterruptedStartAsync(HostRun run) =>
        StopRunCoreAsync(run, _shutdown ? "LorleNia is closing; nothing was sent." : ClosedTextFor(_gate.Current));

    /// <summary>The poll loop: polls the host and runs its maintenance about once
    /// a second. A failed poll records an error and keeps the loop going; only
    /// cancellation ends it.</summary>
    private async Task PollLoopAsync(HostRun run, CancellationToken token)
    {
        // Zero makes the first successful poll run maintenance at once.
        long nextMaintenance = 0;
        while (!token.IsCancellationRequested)
        {
            // A failed poll keeps the default one-second delay.
            long delay = MaintenanceIntervalMs;
            try
            {
                delay = await run.Host.PollOnceAsync(token).ConfigureAwait(false);
                var nowMs = _ports.ContinuousMilliseconds();
                // Maintenance runs on the poll cadence but at most once per MaintenanceIntervalMs;
                // e.g. polls at 0, 300 and 1100 ms run it at 0 and 1100.
                if (nowMs >= nextMaintenance)
                {
                    await run.Host.MaintenanceAsync(token).ConfigureAwait(false);
                    nextMaintenance = nowMs + MaintenanceIntervalMs;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception)
            {
                RecordError(PhoneRuntimeError.Unexpected);
            }
            try
            {
                // The host's requested delay is clamped to 50–5000 ms, so a bad value can neither
                // spin nor stall the loop.
                await _ports.DelayAsync(Math.Clamp(delay, 50, 5000), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Stops one started run: closes its authority and cancels its start
    /// and poll first, then drains transport, host, poll loop and league under
    /// the stop bound. A run that does not release is retained and the phase
    /// shows StopIncomplete until it does.</summary>
    private async Task StopRunCoreAsync(HostRun run, string reason)
    {
        SetPhase(PhoneRuntimePhase.Transitioning);
        // Closing and cancelling come before the drain so nothing is sent or started while stops
        // are pending.
        run.AuthorityClosed = true;
        run.CancelStart();
        try { run.Host.CloseAuthority(reason); } catch (Exception) { }
        run.Poll?.Cancel();
        await DrainAsync(run, stopLeague: true).ConfigureAwait(false);

        if (!run.Released)
        {
            lock (_retained)
            {
                if (!_retained.Contains(run))
                {
                    _retained.Add(run);
                }
            }
            // StopIncomplete holds off every later reconcile until a restart finds the retained
            // run released.
            SetPhase(PhoneRuntimePhase.StopIncomplete);
            return;
        }

        // A run that finally released may have been retained earlier; it is dropped here.
        lock (_retained)
        {
            _retained.Remove(run);
        }
        run.Poll?.Dispose();
        // Detach only this exact instance: a replacement published meanwhile
        // must not be clobbered by a late stop of the old host.
        if (ReferenceEquals(_current, run))
        {
            _current = null;
        }
        _hostStatus = run.Host.Status();
        SetPhase(PhoneRuntimePhase.Idle);
    }

    /// <summary>Member stops gather here at every retirement: transport stop,
    /// host stop and the poll loop each under the stop bound; the league is
    /// stopped and disposed only once the host is quiet. Each member stop starts
    /// at most once; a later drain awaits the same task again.</summary>
    private async Task DrainAsync(HostRun run, bool stopLeague)
    {
        var transport = run.Transport;
        if (transport is not null)
        {
            // ??= stores the first stop task, so a later drain awaits the same stop instead of
            // stopping twice.
            await Bounded(run.TransportStop ??= SafeStop(transport)).ConfigureAwait(false);
        }
        await Bounded(run.HostStop ??= SafeHostStop(run.Host)).ConfigureAwait(false);
        var pt = run.PollTask;
        if (pt is not null)
        {
            await Bounded(pt).ConfigureAwait(false);
        }
        // Transport and host stops come first; the league is touched only once the host and poll
        // loop are quiet.
        if (!run.HostQuiet)
        {
            // A stop still owns host/transport state; do not dispose the league
            // concurrently with it.
            return;
        }
        // Idle retirements skip League.Stop; only a started run has a league to stop.
        if (stopLeague && !run.LeagueStopCalled)
        {
            run.LeagueStopCalled = true;
            try { run.League.Stop(); } catch (Exception) { }
        }
        await Bounded(run.LeagueDispose ??= SafeDispose(run.League)).ConfigureAwait(false);
    }

    /// <summary>Drains every retained run once more; true when none remains.</summary>
    private async Task<bool> DrainRetainedAsync()
    {
        HostRun[] runs;
        lock (_retained)
        {
            runs = _retained.ToArray();
        }
        foreach (var run in runs)
        {
            if (!run.Released)
            {
                // Only runs that were started get their league stopped.
                await DrainAsync(run, run.Started).ConfigureAwait(false);
            }
        }
        lock (_retained)
        {
            // Runs that released, whether in this drain or another, leave the list.
            _retained.RemoveAll(r => r.Released);
            return _retained.Count == 0;
        }
    }

    private Task<bool> SafeStop(IPhoneTransportRun transport)
    {
        // A synchronous throw becomes a faulted task so drains treat it like a failed asynchronous
        // stop.
        try { return transport.StopAsync(_stopBound); }
        catch (Exception exception) { return Task.FromException<bool>(exception); }
    }

    private static Task SafeHostStop(BridgeHost host)
    {
        try { return host.StopAsync(); }
        catch (Exception exception) { return Task.FromException(exception); }
    }

    private static Task SafeDispose(IPhoneLeagueRun league)
    {
        try { return league.DisposeAsync().AsTask(); }
        catch (Exception exception) { return Task.FromException(exception); }
    }

    /// <summary>True when the task completed inside the stop bound. On timeout,
    /// observe the still-running task's exception so a later fault is never
    /// unobserved.</summary>
    private async Task<bool> Bounded(Task task)
    {
        // The stop keeps running after a timeout; the next drain awaits the same task again.
        if (await Task.WhenAny(task, Task.Delay(_stopBound)).ConfigureAwait(false) != task)
        {
            // Observing the late fault keeps it from surfacing as an unobserved task exception.
            _ = task.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return false;
        }
        // Faults are swallowed here; Released checks each stop's outcome itself.
        try { await task.ConfigureAwait(false); } catch (Exception) { }
        return true;
    }

    // ----- user intents -----

    /// <summary>Stops the host and holds it off (Restart brings it back).
    /// Serialized.</summary>
    public async Task<PhoneRuntimeError?> StopHostAsync()
    {
        // Close before queueing, so nothing more is sent while the stop waits.
        CloseRunningAuthority("The iPhone host on this PC stopped; nothing was sent.", anyHost: false);
        return await OpsAsync(async () =>
        {
            // Held off until Restart; reconcile will not start the host while this is set.
            _userStopped = true;
            await ReconcileCoreAsync().ConfigureAwait(false);
            return null;
        }).ConfigureAwait(false);
    }

    /// <summary>Fresh stop-then-start run; refused while an earlier stop is still
    /// incomplete.</summary>
    public Task<PhoneRuntimeError?> RestartHostAsync()
        => OpsAsync(async () =>
        {
            // A restart is refused until every earlier retained stop has finished.
            if (!await DrainRetainedAsync().ConfigureAwait(false))
            {
                return StillStopping;
            }
            var current = _current;
            if (current is { Started: true } && !current.Released)
            {
                await StopRunCoreAsync(current, "The iPhone host on this PC stopped; nothing was sent.").ConfigureAwait(false);
                if (_phase == PhoneRuntimePhase.StopIncomplete)
                {
                    return StillStopping;
                }
            }
            // A fully released run is cleared so reconcile builds a fresh host instead of
            // restarting a spent one.
            if (_current is { } releasedRun && releasedRun.Released)
            {
                _current = null;
            }
            if (_phase == PhoneRuntimePhase.StopIncomplete)
            {
                // Every retained stop completed; release the hold for the fresh start.
                SetPhase(PhoneRuntimePhase.Idle);
            }
            _userStopped = false;
            // A restart clears every hold-off, including a failed start and a recorded transport
            // problem.
            _startFailed = false;
            _transportProblemBox = null;
            await ReloadCoreAsync().ConfigureAwait(false);
            return null;
        });

    /// <summary>Retry after a start failure; before initialization it is the same
    /// open the switch uses.</summary>
    public async Task<PhoneRuntimeError?> RetryAsync()
    {
        // Before initialization, retry is the same path the opt-in switch uses, and only if
        // already opted in.
        if (!_initialized && IsOptedIn)
        {
            return await InitializeAsync(explicitOptIn: false).ConfigureAwait(false);
        }
        return await OpsAsync(async () =>
        {
            _startFailed = false;
            _transportProblemBox = null;
            await ReconcileCoreAsync().ConfigureAwait(false);
            return null;
        }).ConfigureAwait(false);
    }

    /// <summary>Reloads preferences and the preset library from disk and applies
    /// them to the current host.</summary>
    public Task<PhoneRuntimeError?> ReloadAsync()
        => OpsAsync(async () =>
        {
            await ReloadCoreAsync().ConfigureAwait(false);
            return null;
        });

    private async Task ReloadCoreAsync()
    {
        await LoadPreferencesCoreAsync().ConfigureAwait(false);
        await LoadPresetLibraryCoreAsync().ConfigureAwait(false);
        var run = _current;
        if (run is not null)
        {
            // Preferences are pushed to the host before any re-initialization so the reloaded load
            // state uses them.
            run.Host.SetPreferences(EffectivePreferences());
            if (!run.Started)
            {
                // A never-started host re-initializes so its load state is fresh.
                var load = await Task.Run(run.Host.Initialize).ConfigureAwait(false);
                run.Load = load;
                _hostLoad = run.Load;
            }
            // Also reloads for a started host, so it serves the library just read.
            run.Host.ReloadPresetLibrary();
        }
        await ReconcileCoreAsync().ConfigureAwait(false);
    }

    // ----- pairing (user action) -----

    /// <summary>Begins a pairing session over the current addresses on the
    /// listening port. No addresses means no offer.</summary>
    public async Task<PhonePairingResult> BeginPairingAsync()
    {
        if (!_gate.Current.HostingSupported)
        {
            // Checked before the serial lock, so an unsupported machine never waits for it.
            return new PhonePairingResult(null, PhoneRuntimeError.HostingUnsupported);
        }
        if (_shutdown)
        {
            return new PhonePairingResult(null, PhoneRuntimeError.ShutDown);
        }
        await _ops.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_initialized)
            {
                return new PhonePairingResult(null, PhoneRuntimeError.NotInitialized);
            }
            var run = _current;
            if (run is null || !run.Started || run.Transport is null || run.Pin is null || run.AuthorityClosed)
            {
                return new PhonePairingResult(null, PhoneRuntimeError.HostNotReady);
            }
            // Transport and pin are read once; the checks below confirm the run is still current
            // around each await.
            var transport = run.Transport;
            var pin = run.Pin;
            if (!PairingContextCurrent(run))
            {
                return new PhonePairingResult(null, PhoneRuntimeError.HostNotReady);
            }
            var addressSnapshot = await Task.Run(transport.PairingAddresses).ConfigureAwait(false);
            // With no usable address no offer is made, because a code without a reachable address
            // cannot pair.
            if (addressSnapshot.Count == 0)
            {
                return new PhonePairingResult(null, PhoneRuntimeError.Transport(PhoneTransportProblem.NoUsableAddress));
            }
            if (!PairingContextCurrent(run))
            {
                return new PhonePairingResult(null, PhoneRuntimeError.HostNotReady);
            }
            var pairingResult = run.Host.BeginPairing(addressSnapshot, run.Port, pin);
            var offer = pairingResult.Offer;
            if (offer is null)
            {
                return new PhonePairingResult(null, PhoneRuntimeError.HostNotReady);
            }
            if (!PairingContextCurrent(run))
            {
                // The context changed after the offer was made; the offer is withdrawn so a stale
                // code cannot pair.
                run.Host.CancelPairing();
                return new PhonePairingResult(null, PhoneRuntimeError.HostNotReady);
            }
            // The host offer is copied into the runtime's own type before returning.
            var adapted = new PhonePairingOffer(offer.PairingID, offer.Payload, offer.ExpiresAtMs, offer.RemainingMs);
            return new PhonePairingResult(adapted, null);
        }
        catch (Exception exception)
        {
            _ = exception;
            return new PhonePairingResult(null, RecordError(PhoneRuntimeError.Unexpected));
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>Shutdown and lifecycle close make an offer stale; checked around
    /// each step of pairing.</summary>
    private bool PairingContextCurrent(HostRun run)
    {
        var gate = _gate.Current;
        // Shutdown, suspension, any gate close or a replaced run makes a pairing offer stale.
        return !_shutdown && !gate.Closed && !gate.Suspended &&
            gate.HostAllowed && ReferenceEquals(_current, run) &&
            run.Started && !run.AuthorityClosed;
    }

    /// <summary>Cancels the current host's pairing, off the serial lock.</summary>
    public void CancelPairing() => _current?.Host.CancelPairing();

    /// <summary>Removes a paired device (and persists the store). Off the UI thread.</summary>
    public Task<PhoneRuntimeError?> RemoveDeviceAsync(string deviceID)
        => HostOpsAsync(async run =>
        {
            var error = await Task.Run(() => run.Host.RemoveDevice(deviceID)).ConfigureAwait(false);
            return error is null ? null : PhoneRuntimeError.Device(error);
        });

    /// <summary>Toggles a live-action operation on or off: persisted, and applied
    /// to the running host right away. Turning off applies before the save;
    /// turning on applies only after the save succeeded.</summary>
    public Task<PhoneRuntimeError?> SetPreferenceAsync(CommandKind kind, bool enabled)
        => OpsAsync(async () =>
        {
            if (!_initialized)
            {
                return PhoneRuntimeError.NotInitialized;
            }
            // While preferences are unreadable every toggle is refused, so a save cannot overwrite
            // the unreadable file.
            if (_preferencesProblem is not null)
            {
                return new PhoneRuntimeError(PhoneRuntimeErrorKind.PreferencesUnavailable,
                    "This PC's iPhone action settings couldn't be read, so every action stays off. Reset them from recovery.");
            }
            if (!LiveActionPreferences.IsSupported(kind))
            {
                // Unsupported kinds are fixed on; the request succeeds without changing anything.
                return null; // fixed-on operations have no toggle
            }
            if (!enabled)
            {
                // Off now, for the rest of this run, even if the save fails.
                lock (_turnedOffThisRun)
                {
                    // Remembered first, so the operation stays off for this run even if the save
                    // below fails.
                    _turnedOffThisRun.Add(kind);
                }
                var off = _preferences.With(kind, false);
                _preferences = off;
                // Applied to the host before saving, so turning off takes effect immediately.
                _current?.Host.SetPreferences(EffectivePreferences());
                PostChanged();
                try
                {
                    await Task.Run(() => _ports.SavePreferences(off)).ConfigureAwait(false);
                    return null;
                }
                catch (Exception)
                {
                    return RecordError(new PhoneRuntimeError(PhoneRuntimeErrorKind.PreferenceSaveFailed,
                        $"{LiveActionPreferences.Title(kind)} is off until LorleNia closes, but this PC couldn't save that."));
                }
            }
            // Turning on is saved first and applied only if the save succeeds; a failed save
            // leaves it off.
            var on = _preferences.With(kind, true);
            try
            {
                await Task.Run(() => _ports.SavePreferences(on)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return RecordError(new PhoneRuntimeError(PhoneRuntimeErrorKind.PreferenceSaveFailed,
                    "This PC couldn't save that setting, so " + LiveActionPreferences.Title(kind) + " stays off."));
            }
            lock (_turnedOffThisRun)
            {
                // A successful save also lifts the off-this-run hold so the effective choice
                // matches what was saved.
                _turnedOffThisRun.Remove(kind);
            }
            _preferences = on;
            _current?.Host.SetPreferences(EffectivePreferences());
            PostChanged();
            return null;
        });

    /// <summary>The preset owner's changed library: publish, then propagate to the
    /// running host off the UI thread; bursts coalesce into one reload.</summary>
    public void PublishPresetLibrary(PresetLibrarySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _library = snapshot;
        _libraryProblem = null;
        // Bursts of publishes share one queued reload; the library field always holds the newest
        // snapshot.
        if (Interlocked.Exchange(ref _presetReloadPending, 1) == 1)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            // Cleared before reloading, so a publish during the reload queues another pass and is
            // not lost.
            Volatile.Write(ref _presetReloadPending, 0);
            try { _current?.Host.ReloadPresetLibrary(); }
            catch (Exception) { RecordError(PhoneRuntimeError.Unexpected); }
        });
        PostChanged();
    }

    /// <summary>Retries preset sync for one device (or all) off the UI thread.</summary>
    public Task<PhoneRuntimeError?> RetryPresetSyncAsync(string? deviceID = null)
        => HostOpsAsync(async run =>
        {
            await Task.Run(() => run.Host.RetryPresetSync(deviceID)).ConfigureAwait(false);
            return null;
        });

    // ----- result recovery actions (user intents) -----

    /// <summary>Marks one unknown shared marker reviewed, stamped with when the
    /// user checked the League.</summary>
    public Task<PhoneRuntimeError?> AcknowledgeUnknownMarkerAsync(string operationID, DateTimeOffset userCheckedLeagueAt)
        => RecoveryAsync(host => host.AcknowledgeSharedMarker(operationID, userCheckedLeagueAt));

    public Task<PhoneRuntimeError?> ResolveUnconfirmedActionAsync(string intentID, DateTimeOffset userCheckedLeagueAt)
        => RecoveryAsync(host => host.ResolveIntentManually(intentID, userCheckedLeagueAt));

    /// <summary>Releases the remembered rune mark for one account the owner no
    /// longer plays on this device; per-account — never a blanket forget.</summary>
    public Task<PhoneRuntimeError?> ReleaseRuneOwnershipAsync(string accountKey)
        => RecoveryAsync(host => host.ReleaseRuneOwnership(accountKey));

    /// <summary>Re-baselines the remembered rune mark for one account.</summary>
    public Task<PhoneRuntimeError?> RebaselineRuneOwnershipAsync(string accountKey)
        => HostOpsAsync(async run =>
        {
            var error = await run.Host.RebaselineRuneOwnershipAsync(accountKey).ConfigureAwait(false);
            return error is null ? null : PhoneRuntimeError.Recovery(error);
        });

    /// <summary>Preserves an unreadable local record and reloads what depends on
    /// it, then runs a reconcile pass so a resolved host lands immediately. The
    /// host preserves its own ledger and journal; every other record goes
    /// through the ports.</summary>
    public Task<PhoneRuntimeError?> PreserveUnreadableRecordAsync(PhoneRuntimeRecord record)
        => HostOpsAsync(async run =>
        {
            // The host preserves its ledger and journal itself; every other record goes through
            // the ports.
            if (record is PhoneRuntimeRecord.Ledger or PhoneRuntimeRecord.Journal)
            {
                Func<RecoveryAdministrationError?> preserve = record == PhoneRuntimeRecord.Ledger
                    ? run.Host.PreserveUnreadableLedgerAndReload
                    : run.Host.PreserveUnreadableJournalAndReload;
                var error = await Task.Run(preserve).ConfigureAwait(false);
                if (error is not null)
                {
                    return PhoneRuntimeError.Recovery(error);
                }
                await RefreshHostLoadAsync(run).ConfigureAwait(false);
                await ReconcileCoreAsync().ConfigureAwait(false);
                return null;
            }
            try
            {
                await Task.Run(() => _ports.PreserveUnreadable(record)).ConfigureAwait(false);
            }
            catch (HostPersistenceException exception)
            {
                return PhoneRuntimeError.Recovery(RecoveryAdministrationError.PersistenceFailed(exception.Detail));
            }
            switch (record)
            {
                case PhoneRuntimeRecord.Preferences:
                    lock (_turnedOffThisRun)
                    {
                        // The reset file is the new truth, so this run's off-holds are dropped
                        // before reloading.
                        _turnedOffThisRun.Clear();
                    }
                    await LoadPreferencesCoreAsync().ConfigureAwait(false);
                    run.Host.SetPreferences(EffectivePreferences());
                    break;
                case PhoneRuntimeRecord.PresetAcks:
                    // One immediate check pass so a resolved device shows without
                    // waiting out the backoff.
                    await Task.Run(() => run.Host.RetryPresetSync(null)).ConfigureAwait(false);
                    break;
                default:
                    // A started host keeps its current load state; only an idle host
                    // re-initializes.
                    if (!run.Started)
                    {
                        await RefreshHostLoadAsync(run).ConfigureAwait(false);
                    }
                    break;
            }
            await ReconcileCoreAsync().ConfigureAwait(false);
            return null;
        });

    /// <summary>Re-initializes the host off the UI thread and publishes its load
    /// state when it is still the current one.</summary>
    private async Task RefreshHostLoadAsync(HostRun run)
    {
        run.Load = await Task.Run(run.Host.Initialize).ConfigureAwait(false);
        // Load state is published only if this run is still current; a replaced run's result is
        // kept but not shown.
        if (ReferenceEquals(_current, run))
        {
            _hostLoad = run.Load;
            _hostStatus = run.Host.Status();
        }
        PostChanged();
    }

    /// <summary>Resets this device's host identity after a recorded TLS or
    /// certificate failure. A running host is never reset.</summary>
    public Task<PhoneRuntimeError?> ResetHostIdentityAsync() =>
        OpsAsync(async () =>
        {
            if (!_initialized)
            {
                return PhoneRuntimeError.NotInitialized;
            }
            // Only a recorded TLS or certificate problem allows a reset; otherwise the identity is
            // left untouched.
            if (_transportProblemBox is not
                (PhoneTransportProblem.Tls or PhoneTransportProblem.Certificate))
            {
                return new PhoneRuntimeError(PhoneRuntimeErrorKind.IdentityResetNotAllowed,
                    "This PC's iPhone connection certificate is fine; it wasn't reset.");
            }
            // A running host is never reset; the user must stop it first.
            if (_current is { Started: true })
            {
                return PhoneRuntimeError.HostNotReady;
            }
            // Synchronous disk work off the UI thread.
            if (!await Task.Run(_ports.ResetHostIdentity).ConfigureAwait(false))
            {
                return new PhoneRuntimeError(PhoneRuntimeErrorKind.IdentityResetFailed,
                    "This PC couldn't reset its iPhone connection certificate. Nothing else was changed.");
            }
            _transportProblemBox = null;
            _startFailed = false;
            await ReconcileCoreAsync().ConfigureAwait(false);
            return null;
        });

    /// <summary>Runs one recovery mutation on the current host off the UI thread.</summary>
    private Task<PhoneRuntimeError?> RecoveryAsync(Func<BridgeHost, RecoveryAdministrationError?> action) =>
        HostOpsAsync(async run =>
        {
            var error = await Task.Run(() => action(run.Host)).ConfigureAwait(false);
            return error is null ? null : PhoneRuntimeError.Recovery(error);
        });

    /// <summary>The host-needed op shape: under the serial lock, current host
    /// or NotInitialized.</summary>
    private Task<PhoneRuntimeError?> HostOpsAsync(Func<HostRun, Task<PhoneRuntimeError?>> action)
        => OpsAsync(async () =>
        {
            // Host actions need both initialization and a current run; either missing reads as
            // NotInitialized.
            if (!_initialized || _current is not { } run)
            {
                return PhoneRuntimeError.NotInitialized;
            }
            return await action(run).ConfigureAwait(false);
        });

    private async Task<PhoneRuntimeError?> OpsAsync(Func<Task<PhoneRuntimeError?>> action)
    {
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }
        await _ops.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_shutdown)
            {
                return PhoneRuntimeError.ShutDown;
            }
            var error = await action().ConfigureAwait(false);
            // Errors returned by the action are recorded too, so the view shows them like thrown
            // ones.
            if (error is not null)
            {
                RecordError(error);
            }
            PostChanged();
            return error;
        }
        catch (Exception)
        {
            return RecordError(PhoneRuntimeError.Unexpected);
        }
        finally
        {
            _ops.Release();
        }
    }

    // ----- shutdown -----

    /// <summary>Serialized shutdown: closes the authority and the account, stops
    /// the host and drains retained runs, then releases the account store and
    /// the owner lock — only once every stop completed. Waiting for the serial
    /// lock is bounded; on timeout it returns false.</summary>
    public async Task<bool> ShutdownAsync()
    {
        // Gate closes and grants drop before anything else, so no new write is admitted once
        // shutdown begins.
        _ = _gate.Update(s => s with { Closed = true, GrantDeadlineMs = null, GrantSerial = null });
        CloseRunningAuthority("LorleNia is closing; nothing was sent.", anyHost: true);
        // Set after the authority close; the barrier below pairs with the one after publishing the
        // account in InitializeCoreAsync.
        _shutdown = true;
        Thread.MemoryBarrier();
        var account = _account;
        Task<bool>? accountClosed = null;
        if (account is not null)
        {
            // The account starts closing before waiting for the lock, so its close runs while an
            // operation finishes.
            accountClosed = BeginAccountClose(account);
        }
        // Waits at most twice the stop bound for a running operation; on timeout nothing is
        // released and false is returned.
        if (!await _ops.WaitAsync(_stopBound + _stopBound).ConfigureAwait(false))
        {
            SetPhase(PhoneRuntimePhase.ShutDown);
            return false;
        }
        try
        {
            // An account published after the barrier is closed as well.
            var latest = _account;
            // An account published after the first read is closed as well.
            if (latest is not null && !ReferenceEquals(latest, account))
            {
                account = latest;
                accountClosed = BeginAccountClose(latest);
            }
            var complete = true;
            var run = _current;
            if (run is not null)
            {
                if (run.Started)
                {
                    if (!run.Released)
                    {
                        await StopRunCoreAsync(run, "LorleNia is closing; nothing was sent.").ConfigureAwait(false);
                    }
                }
                else
                {
                    // A host that never started is retired without a league stop.
                    await RetireIdleAsync(run).ConfigureAwait(false);
                }
                complete &= run.Released;
            }
            complete &= await DrainRetainedAsync().ConfigureAwait(false);
            if (account is not null)
            {
                account.StateChanged -= OnAccountStateChanged;
                bool accountAccepted;
                try
                {
                    // A failed first close is retried once with the full stop bound before
                    // counting as not closed.
                    accountAccepted = accountClosed is not null && await accountClosed.ConfigureAwait(false);
                    if (!accountAccepted)
                    {
                        accountAccepted = await account.CloseAsync(_stopBound).ConfigureAwait(false);
                    }
                }
                catch (Exception exception)
                {
                    _ = exception;
                    accountAccepted = false;
                }
                complete &= accountAccepted;
            }
            // The stores are released only after every stop completed; a stuck
            // member keeps both owned.
            if (complete && _accountStoreOpen)
            {
                _ports.ReleaseAccountStore();
                _accountStoreOpen = false;
            }
            // The owner lock is released last, after the account store, and only when every stop
            // completed.
            if (complete && _phoneOwnerOpen)
            {
                _ports.ReleasePhoneOwner();
                _phoneOwnerOpen = false;
            }
            SetPhase(PhoneRuntimePhase.ShutDown);
            return complete;
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>Starts closing the account; a synchronous failure counts as not
    /// closed.</summary>
    private Task<bool> BeginAccountClose(RcAccountController account)
    {
        try
        {
            return account.CloseAsync(_stopBound);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    private void SetPhase(PhoneRuntimePhase phase)
    {
        // A running pass cannot leave the terminal phase.
        if (_phase == PhoneRuntimePhase.ShutDown)
        {
            return;
        }
        _phase = phase;
        PostChanged();
    }

    private PhoneRuntimeError RecordError(PhoneRuntimeError error)
    {
        _lastError = error;
        PostChanged();
        return error;
    }

    private void PostChanged()
    {
        // The revision rises on every change, even when the UI callback is coalesced.
        Interlocked.Increment(ref _revision);
        // Coalesce a burst of changes into one queued UI callback.
        if (Interlocked.Exchange(ref _changedPosted, 1) == 1)
        {
            return;
        }
        try
        {
            _post(() =>
            {
                // Cleared before raising Changed, so a change made by a handler posts a fresh
                // callback.
                Volatile.Write(ref _changedPosted, 0);
                Changed?.Invoke(this, Snapshot);
            });
        }
        catch (Exception)
        {
            // If posting throws, the flag is cleared so later changes can post again instead of
            // being suppressed forever.
            Volatile.Write(ref _changedPosted, 0);
        }
    }
}
