using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Storage;

namespace LorleNia.Windows.Phone.Runtime;

/// <summary>
/// Wires the phone host into the running process: the one-process owner lock,
/// the opt-in preference, the account's phone door and its fence, the bounded
/// transport, and the local-league client. The app shell talks to this and
/// nothing else about the phone.
///
/// <b>Off until opted in.</b> A fresh install opens nothing, listens to nothing
/// and writes nothing; the owner lock is taken the moment the user switches the
/// companion on and is released by shutdown once every stop has completed.
///
/// Lifecycle is two orthogonal axes, reconciled continuously: the kill switch
/// (app availability and the remote disable) and the OS lifecycle gate
/// (sleep/lock/sign-out), each of which can only close the authority door
/// eagerly; the host turns only while both allow.
///
/// Every operation runs under one serial lock. The body never waits on UI or the
/// League while holding it.
/// </summary>
public sealed partial class PhoneRuntime
{
    /// <summary>
    /// The key carries its own version suffix; renaming it makes every existing opt-in read as
    /// false, so an installed companion silently stays off.
    /// </summary>
    public const string OptInPreferenceKey = "phone.runtime.optedIn.v1";
    private const long MaintenanceIntervalMs = 1000;
    /// <summary>
    /// Caps follow-up relay passes per entry so a callback that keeps re-signalling cannot spin the
    /// sender's thread forever; with 4, a fifth signal is left for the next relay.
    /// </summary>
    private const int MaxRelayPasses = 4;

    private readonly IPhoneRuntimePorts _ports;
    private readonly IKeyValueStore _settings;
    private readonly Action<Action> _post;
    private readonly PhoneRuntimeGate _gate;
    private readonly TimeSpan _stopBound;
    private readonly LibraryProvider _libraryProvider;

    // Off-UI state the published snapshot is built from.
    private volatile PhoneRuntimePhase _phase;
    private volatile bool _initialized;
    private volatile bool _optedIn;
    private volatile bool _userStopped;
    private volatile bool _startFailed;
    private volatile bool _shutdown;
    private volatile RcAccountController? _account;
    private volatile RcAccountSnapshot? _accountSnapshot;
    private volatile HostRun? _current;
    private volatile HostStatus? _hostStatus;
    private volatile HostInitializeResult? _hostLoad;
    // What this process owns and therefore what shutdown must release: the
    // phone owner lock and the local account store.
    private volatile bool _phoneOwnerOpen;
    private volatile bool _accountStoreOpen;
    private volatile string? _preferencesProblem;
    private volatile PresetLibrarySnapshot? _library;
    private volatile string? _libraryProblem;
    private volatile PhoneCallbackScheme _scheme;
    private volatile PhoneRuntimeError? _lastError;
    /// <summary>
    /// Bumped on every PostChanged and copied into each snapshot, so a view can drop a snapshot
    /// older than one it already shows.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Read and written only through Interlocked or Volatile, as are the other plain counters
    /// below, because they are touched from several threads without the serial lock.
    /// </summary>
    private long _accessGeneration;
    /// <summary>
    /// Managed thread id of the thread inside RelayAccess, 0 when none; managed thread ids are
    /// never 0, so 0 safely means "no relay running".
    /// </summary>
    private int _relayThread;
    /// <summary>
    /// Set to 1 by a re-entrant relay on the same thread; the loop reruns while it is 1, up to
    /// MaxRelayPasses.
    /// </summary>
    private int _relayAgain;
    /// <summary>
    /// 1 while a reconcile pass is queued; RequestReconcile queues at most one task however many
    /// callers signal.
    /// </summary>
    private int _reconcileRequested;
    /// <summary>
    /// 1 while a UI callback is queued; cleared inside that callback, so changes posted before it
    /// runs share one Changed event.
    /// </summary>
    private int _changedPosted;
    /// <summary>
    /// 1 while a preset reload task is queued; cleared by the task before it reloads, so a publish
    /// arriving mid-reload queues another.
    /// </summary>
    private int _presetReloadPending;

    /// <summary>Serializes every operation on this runtime.</summary>
    private readonly SemaphoreSlim _ops = new(1, 1);
    // Account and host callbacks relay on the sender's thread, including on
    // callback re-entry, then do at most a bounded number of follow-up passes
    // while holding this lock. Each pass consumes its signal before reading.
    private readonly object _access = new();

    /// <summary>Stopped runs and idle replacements awaiting their bounded but
    /// independent shutdown drains; every stop has a timeout, so no await graph
    /// on this list can wait forever.</summary>
    private readonly List<HostRun> _retained = new();

    /// <summary>The latest classified transport problem, as a code <see
    /// cref="Volatile"/> can carry (-1 for none); a nullable value type cannot be
    /// read atomically on this runtime's off-UI threads.</summary>
    private int _transportProblemCode = -1;

    /// <summary>The owner's persisted choices, restored once the store opens;
    /// defaults until then.</summary>
    private volatile LiveActionPreferences _preferences = LiveActionPreferences.DefaultOn;

    /// <summary>Operations the user turned off this run; they stay off even when
    /// the persisted choice could not be saved. Effective preferences on the host
    /// are the selection with these removed.</summary>
    private readonly HashSet<CommandKind> _turnedOffThisRun = new();

    private static readonly PhoneRuntimeError StillStopping = new PhoneRuntimeError(PhoneRuntimeErrorKind.HostNotReady,
        "The iPhone host on this PC is still stopping. Try again in a moment, or restart LorleNia.");

    public PhoneRuntime(IPhoneRuntimePorts ports, IKeyValueStore settings, Action<Action> postToUi, TimeSpan? stopBound = null)
    {
        _ports = ports ?? throw new ArgumentNullException(nameof(ports));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _post = postToUi ?? throw new ArgumentNullException(nameof(postToUi));
        // The gate exists before any opt-in so the kill switch and lifecycle signals are
        // remembered even while the companion is off.
        _gate = new PhoneRuntimeGate(ports.ContinuousMilliseconds, ports.HostingSupported);
        // Each member stop waits at most this long (5 seconds by default); shutdown waits twice
        // this for the serial lock.
        _stopBound = stopBound ?? TimeSpan.FromSeconds(5);
        // The provider reads _library on every call, so a later publish or reload reaches the host
        // without rebuilding it.
        _libraryProvider = new LibraryProvider(this);
    }

    /// <summary>Fires on the UI thread with a fresh snapshot when anything the
    /// view shows changes.</summary>
    public event EventHandler<PhoneRuntimeSnapshot>? Changed;

    /// <summary>The account controller once initialization created it; null
    /// before.</summary>
    public RcAccountController? Account => _account;

    /// <summary>The phone's preset port once the runtime has initialized; null
    /// before.</summary>
    public IPhonePresetPort? Presets => _initialized ? _ports.Presets : null;

    /// <summary>The current lifecycle gate state (off UI; for tests and the
    /// later restart state machine).</summary>
    public PhoneRuntimeGate.State Gate => _gate.Current;


    /// <summary>Asks the live gate whether a device write of this kind is refused
    /// right now.</summary>
    public LiveWriteRefusal? LiveGateRefusal(CommandKind kind) => _gate.Check(kind);

    /// <summary>Builds the current snapshot from the volatile fields and the
    /// lifecycle gate.</summary>
    public PhoneRuntimeSnapshot Snapshot
    {
        get
        {
            // Gate and phase are read once so the idle reason and published fields describe the
            // same moment.
            var gate = _gate.Current;
            var phase = _phase;
            // An idle reason is only given for Idle; every other phase reports None.
            var idleReason = phase == PhoneRuntimePhase.Idle
                ? IdleReasonFor(gate)
                : PhoneIdleReason.None;
            return new PhoneRuntimeSnapshot(
                Phase: phase,
                IdleReason: idleReason,
                OptedIn: IsOptedIn,
                HostingSupported: gate.HostingSupported,
                Availability: gate.Availability,
                PhoneDisabledRemotely: gate.PhoneDisabledRemotely,
                Suspended: gate.Suspended,
                Account: _accountSnapshot,
                Host: _hostStatus,
                HostLoad: _hostLoad,
                Transport: _current?.Transport?.Status ?? PhoneTransportStatus.None,
                TransportProblem: _transportProblemBox,
                Preferences: EffectivePreferences(),
                PreferencesProblem: _preferencesProblem,
                PresetLibraryProblem: _libraryProblem,
                CallbackScheme: _scheme,
                LastError: _lastError,
                Revision: Interlocked.Read(ref _revision));
        }
    }

    private PhoneTransportProblem? _transportProblemBox
    {
        get
        {
            // A single int read is atomic, unlike a nullable enum, so a concurrent writer can
            // never leave a half-written value.
            var code = Volatile.Read(ref _transportProblemCode);
            return code < 0 ? null : (PhoneTransportProblem)code;
        }
        set => Volatile.Write(ref _transportProblemCode, value is null ? -1 : (int)value.Value);
    }

    private PhoneIdleReason IdleReasonFor(PhoneRuntimeGate.State gate)
    {
        // Gate blocks outrank the user's own stop and a failed start, so the view names the outer
        // cause first.
        if (gate.BlockReason is PhoneIdleReason reason) return reason;
        if (_userStopped) return PhoneIdleReason.StoppedByUser;
        if (_startFailed) return PhoneIdleReason.StartFailed;
        return PhoneIdleReason.None;
    }

    /// <summary>The persisted opt-in (fresh install: false). A failed read is
    /// treated as not-opted-in — the companion refuses to run rather than run on
    /// an unreadable preference.</summary>
    private bool IsOptedIn
    {
        get
        {
            // Once opted in this run, the store is not consulted again, so a later failed read
            // cannot turn the companion off mid-run.
            if (_optedIn)
            {
                return true;
            }
            try
            {
                return _settings.GetBool(OptInPreferenceKey) == true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>True while the owner followed a remembered rune through at least
    /// one log rewrite this run, and whenever the host can't tell. False when the
    /// companion is off.</summary>
    public bool HasUnconfirmedRuneChange
    {
        get
        {
            if (!IsOptedIn) return false;
            var current = _current;
            // No current run means the host can't say, which counts as unconfirmed.
            if (current is null) return true;
            try
            {
                return current.Host.HasUnconfirmedRuneChange;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>Starts the companion if the user already opted in (after a
    /// previous session). Returns the blocking error, if any.</summary>
    public Task<PhoneRuntimeError?> StartAsync() => IsOptedIn ? InitializeAsync(explicitOptIn: false) : Task.FromResult<PhoneRuntimeError?>(null);

    /// <summary>Makes the companion available (the user switching it on in
    /// settings); persists the opt-in and brings the runtime up.</summary>
    public Task<PhoneRuntimeError?> OptInAsync() => InitializeAsync(explicitOptIn: true);

    /// <summary>Routes an account callback (the app's second instance hands its
    /// command line here). Returns false for text that isn't an account callback.</summary>
    public async Task<bool> HandleAccountCallbackAsync(string callbackText)
    {
        // Non-callback text is handed back so the caller can treat it as something else.
        if (RcCallback.TryParse(callbackText) is null) return false;
        // Off but not yet turned on: the link turns the feature on; a failed
        // initialization still claims the callback.
        if (_account is null && await InitializeAsync(explicitOptIn: true) is not null)
        {
            return true;
        }
        var account = _account;
        // Shutdown may begin during the initialization await; a callback is then claimed but not
        // delivered.
        if (account is null || _shutdown)
        {
            return true;
        }
        try
        {
            account.HandleCallback(callbackText);
        }
        catch (Exception)
        {
            RecordError(PhoneRuntimeError.Unexpected);
        }
        return true;
    }

    /// <summary>Persists an explicit opt-in and brings the runtime up under the
    /// serial lock; an already initialized runtime only reconciles.</summary>
    private async Task<PhoneRuntimeError?> InitializeAsync(bool explicitOptIn)
    {
        // Checked before taking the lock so a caller during shutdown does not queue behind it;
        // checked again once the lock is held.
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
            // The preference is written only on the first explicit opt-in of a run; a start from a
            // remembered opt-in never rewrites it.
            if (explicitOptIn && !_optedIn)
            {
                try
                {
                    _settings.SetBool(OptInPreferenceKey, true);
                }
                catch (Exception)
                {
                    // The companion runs anyway; the opt-in preference merely isn't
                    // remembered across restarts.
                    RecordError(new PhoneRuntimeError(PhoneRuntimeErrorKind.Unexpected,
                        "This PC couldn't remember that the iPhone companion is on. It stays on until LorleNia closes."));
                }
            }
            // Set even when saving failed, so the companion stays on for the rest of this run.
            _optedIn = true;
            if (_initialized)
            {
                // Already up: an explicit opt-in still re-registers the link
                // family and reports it.
                if (explicitOptIn)
                {
                    await RegisterSchemeCoreAsync().ConfigureAwait(false);
                }
                await ReconcileCoreAsync().ConfigureAwait(false);
                return null;
            }
            SetPhase(PhoneRuntimePhase.Initializing);
            return await InitializeCoreAsync(explicitOptIn).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The exception is discarded on purpose; callers receive only the generic Unexpected
            // error.
            _ = exception;
            // Any unexpected failure here leaves the runtime in StoreUnavailable, not
            // half-initialized and reporting Initializing.
            SetPhase(PhoneRuntimePhase.StoreUnavailable);
            return RecordError(PhoneRuntimeError.Unexpected);
        }
        finally
        {
            _ops.Release();
        }
    }

    // Local owner/account/preference/preset/link I/O runs through Task.Run; the
    // awaits never resume on the UI. Do not await UI here.
    private async Task<PhoneRuntimeError?> InitializeCoreAsync(bool explicitOptIn)
    {
        // The owner lock is taken only now, when the user has opted in.
        var owner = await Task.Run(_ports.OpenPhoneOwner).ConfigureAwait(false);
        // Busy means another process holds the owner lock, shown as DeviceLimitUnknown; any other
        // failure is StoreUnavailable.
        if (owner != PhoneStoreOpen.Opened)
        {
            SetPhase(owner == PhoneStoreOpen.Busy ? PhoneRuntimePhase.DeviceLimitUnknown : PhoneRuntimePhase.StoreUnavailable);
            return RecordError(owner == PhoneStoreOpen.Busy ? PhoneRuntimeError.OwnerBusy : PhoneRuntimeError.StoreUnavailable);
        }
        // Marked owned before the shutdown check so shutdown releases the lock even if
        // initialization stops here.
        _phoneOwnerOpen = true;
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }
        var store = await Task.Run(_ports.OpenAccountStore).ConfigureAwait(false);
        if (store == PhoneStoreOpen.Opened)
        {
            // Recorded only on success, so shutdown never releases a store this process did not
            // open.
            _accountStoreOpen = true;
        }
        if (store != PhoneStoreOpen.Opened)
        {
            SetPhase(store == PhoneStoreOpen.Busy ? PhoneRuntimePhase.DeviceLimitUnknown : PhoneRuntimePhase.StoreUnavailable);
            return RecordError(store == PhoneStoreOpen.Busy ? PhoneRuntimeError.OwnerBusy : PhoneRuntimeError.StoreUnavailable);
        }
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }
        // Preferences and the library load before the host is built, because ReplaceHostCoreAsync
        // copies the effective preferences into it.
        await LoadPreferencesCoreAsync().ConfigureAwait(false);
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }
        await LoadPresetLibraryCoreAsync().ConfigureAwait(false);
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }
        await ReplaceHostCoreAsync().ConfigureAwait(false);
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }

        // The account publishes itself here, before lifecycle and views can run
        // account work.
        var hostingSupported = _gate.Current.HostingSupported;
        var account = _ports.CreateAccount(() => hostingSupported);
        // The fence is read lazily by the gate, never inside a publish.
        _gate.AttachAccountFence(() => account.PhoneAccessFence);
        _account = account;
        // Full fence so the _account write and the _shutdown read below cannot be reordered
        // against shutdown's write then read; one side always sees the other.
        Thread.MemoryBarrier();
        if (_shutdown)
        {
            // Shutdown may have read the account before it was published; close
            // it rather than leak a live account door.
            _ = account.CloseAsync(TimeSpan.Zero);
            return PhoneRuntimeError.ShutDown;
        }
        // Subscribed before Restore so a state change raised during the restore is not missed.
        account.StateChanged += OnAccountStateChanged;
        // The restore read crosses the disk — off the UI thread; the signal
        // reaches `OnAccountStateChanged` either way.
        await Task.Run(account.Restore).ConfigureAwait(false);
        // Relayed once explicitly in case Restore finished without raising StateChanged.
        RelayAccess();
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }

        if (explicitOptIn)
        {
            await RegisterSchemeCoreAsync().ConfigureAwait(false);
        }
        else
        {
            // A start from a remembered opt-in only checks the link registration and never
            // rewrites it.
            _scheme = await Task.Run(_ports.CheckCallbackScheme).ConfigureAwait(false);
        }
        if (_shutdown)
        {
            return PhoneRuntimeError.ShutDown;
        }
        // Set last: RequestReconcile ignores signals until now, and the following
        // ReconcileCoreAsync makes the first start decision.
        _initialized = true;
        SetPhase(PhoneRuntimePhase.Idle);
        await ReconcileCoreAsync().ConfigureAwait(false);
        return null;
    }

    /// <summary>Registers the callback link family off the UI thread and
    /// publishes the outcome; a failure is published as Failed.</summary>
    private async Task RegisterSchemeCoreAsync()
    {
        try
        {
            // Assigned only after the call returns, so a throwing registration leaves Failed
            // rather than a stale earlier value.
            var scheme = await Task.Run(_ports.RegisterCallbackScheme).ConfigureAwait(false);
            _scheme = scheme;
        }
        catch (Exception)
        {
            _scheme = PhoneCallbackScheme.Failed;
        }
        PostChanged();
    }

    /// <summary>Re-registers this machine's callback scheme under the serial lock
    /// (the app's on-open and activation checks, so a lost registration is
    /// recovered without a restart). Before initialization it only returns the
    /// last known state.</summary>
    public async Task<PhoneCallbackScheme> RegisterCallbackSchemeAsync()
    {
        await _ops.WaitAsync().ConfigureAwait(false);
        try
        {
            // Before initialization the registration is not touched; the last known state is
            // returned.
            if (!_initialized)
            {
                return _scheme;
            }
            await RegisterSchemeCoreAsync().ConfigureAwait(false);
            return _scheme;
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>Feeds the app availability in and re-evaluates the kill
    /// switch.</summary>
    public void SetAppAvailability(PhoneAppAvailability availability)
    {
        // The gate update is one atomic transition; previous and next let a no-op update skip
        // closing and republishing.
        var (previous, next) = _gate.Update(s => s with
        {
            Availability = availability,
            // Becoming Available clears the remembered remote disable.
            PhoneDisabledRemotely = availability != PhoneAppAvailability.Available && s.PhoneDisabledRemotely,
            // Leaving Available retires any admitted grant outright.
            GrantDeadlineMs = availability == PhoneAppAvailability.Available ? s.GrantDeadlineMs : null,
        });
        // An unchanged state returns early, so repeating the same availability never closes the
        // authority twice.
        if (previous == next) return;
        if (availability != PhoneAppAvailability.Available)
        {
            // anyHost closes even a run that has not started, so a start still in flight is
            // cancelled by the kill switch.
            CloseRunningAuthority(availability == PhoneAppAvailability.UpdateRequired
                ? "Update LorleNia on this PC to keep using the iPhone companion; nothing was sent."
                : "LorleNia's iPhone companion is turned off right now; nothing was sent.",
                anyHost: true);
        }
        RelayAccess();
        RequestReconcile();
        PostChanged();
    }

    /// <summary>Sets or clears the remembered remote disable: a signal that
    /// closes this device like the app availability does.</summary>
    public void SetPhoneDisabledRemotely(bool disabled)
    {
        var (previous, next) = _gate.Update(s => s with
        {
            PhoneDisabledRemotely = disabled,
            // A remote disable retires any admitted grant outright.
            GrantDeadlineMs = disabled ? null : s.GrantDeadlineMs,
        });
        if (previous == next) return;
        if (disabled)
        {
            CloseRunningAuthority("The iPhone companion is paused for this version of LorleNia; nothing was sent.", anyHost: true);
        }
        RelayAccess();
        RequestReconcile();
        PostChanged();
    }

    /// <summary>The OS lifecycle gate closing (sleep, lock): the authority
    /// closes, pairing is cancelled and reconcile stops the host.</summary>
    public void SuspendLifecycle()
    {
        // Suspension also drops the grant serial, so an admitted grant cannot outlive sleep or
        // lock.
        _ = _gate.Update(s => s with { Suspended = true, GrantDeadlineMs = null, GrantSerial = null });
        // Only a started run is closed here; an idle host keeps its authority and reconcile
        // decides from the gate.
        CloseRunningAuthority("This PC is asleep or locked; nothing was sent.", false);
        RelayAccess();
        try { _account?.SuspendPhoneAccess(); } catch (Exception) { RecordError(PhoneRuntimeError.Unexpected); }
        // Any pairing offer shown before sleep is withdrawn, so a code cannot be used once the PC
        // wakes.
        _current?.Host.CancelPairing();
        RequestReconcile();
        PostChanged();
    }

    public void ResumeLifecycle()
    {
        // The account resumes before the gate reopens, so the relay below sees resumed account
        // access.
        try { _account?.ResumePhoneAccess(); } catch (Exception) { RecordError(PhoneRuntimeError.Unexpected); }
        _ = _gate.Update(s => s with { Suspended = false });
        RelayAccess();
        RequestReconcile();
        PostChanged();
    }

    /// <summary>Tells the account the app became active; the account decides
    /// whether to refresh.</summary>
    public void AppBecameActive()
    {
        try { _account?.AppBecameActive(); } catch (Exception) { RecordError(PhoneRuntimeError.Unexpected); }
    }

    public Task<PhoneRuntimeError?> BeginSignInAsync(string email) => AccountAsync(a => a.BeginSignInAsync(email));
    public Task<PhoneRuntimeError?> ResendSignInAsync() => AccountAsync(a => a.ResendAsync());
    public Task<PhoneRuntimeError?> SubmitSignInCodeAsync(string code) => AccountAsync(a => a.SubmitAsync(code));
    public Task<PhoneRuntimeError?> RetryConfirmAsync() => AccountAsync(a => a.RetryConfirmAsync());
    public Task<PhoneRuntimeError?> RefreshSubscriptionAsync() => AccountAsync(a => a.RefreshEntitlementAsync());
    /// <summary>
    /// Checkout is refused outright on machines that cannot host, before the account is touched.
    /// </summary>
    public Task<PhoneRuntimeError?> OpenCheckoutAsync() =>
        _gate.Current.HostingSupported
            ? AccountAsync(a => a.OpenTestCheckoutAsync())
            : Task.FromResult<PhoneRuntimeError?>(PhoneRuntimeError.HostingUnsupported);
    public Task<PhoneRuntimeError?> OpenManageSubscriptionAsync() => AccountAsync(a => a.OpenBillingPortalAsync());
    public PhoneRuntimeError? CancelSignIn() => AccountSync(a => a.CancelSignIn());
    public PhoneRuntimeError? DismissSignInNotice() => AccountSync(a => a.DismissSignInNotice());
    public PhoneRuntimeError? StopWaitingForBilling() => AccountSync(a => a.StopWaiting());

    public async Task<PhoneRuntimeError?> SignOutAsync()
    {
        var account = _account;
        if (account is null)
        {
            return PhoneRuntimeError.NotInitialized;
        }
        // Order: close this device's authority before the server call, so the
        // phone loses access regardless of network.
        _ = _gate.Update(s => s with { SigningOut = true, GrantDeadlineMs = null });
        CloseRunningAuthority("You signed out on this PC; nothing was sent.", false);
        RelayAccess();
        try
        {
            await account.SignOutAsync().ConfigureAwait(false);
            return null;
        }
        catch (Exception)
        {
            return RecordError(PhoneRuntimeError.Unexpected);
        }
        finally
        {
            // Cleared in finally so a failed sign-out does not leave the gate stuck closed.
            _ = _gate.Update(s => s with { SigningOut = false });
            RelayAccess();
            RequestReconcile();
        }
    }

    /// <summary>Runs an asynchronous account action, recording any failure.</summary>
    private async Task<PhoneRuntimeError?> AccountAsync(Func<RcAccountController, Task> action)
    {
        var account = _account;
        if (account is null)
        {
            return PhoneRuntimeError.NotInitialized;
        }
        try
        {
            await action(account).ConfigureAwait(false);
            return null;
        }
        catch (Exception)
        {
            return RecordError(PhoneRuntimeError.Unexpected);
        }
    }

    private PhoneRuntimeError? AccountSync(Action<RcAccountController> action)
    {
        var account = _account;
        if (account is null)
        {
            return PhoneRuntimeError.NotInitialized;
        }
        try
        {
            action(account);
            return null;
        }
        catch (Exception)
        {
            return RecordError(PhoneRuntimeError.Unexpected);
        }
    }

    private void OnAccountStateChanged(object? sender, EventArgs e)
    {
        RelayAccess();
    }

    // ----- access relays (signal only; off UI thread) -----

    private void RelayAccess()
    {
        // Re-entry from the same thread only marks another pass; taking the lock again would run
        // the relay nested inside itself.
        var self = Environment.CurrentManagedThreadId;
        if (Volatile.Read(ref _relayThread) == self)
        {
            Volatile.Write(ref _relayAgain, 1);
            return;
        }
        lock (_access)
        {
            Volatile.Write(ref _relayThread, self);
            try
            {
                for (var pass = 0; pass < MaxRelayPasses; pass++)
                {
                    // Cleared before each pass, so only a signal raised during that pass causes
                    // another one.
                    Volatile.Write(ref _relayAgain, 0);
                    RelayOnceLocked();
                    if (Volatile.Read(ref _relayAgain) == 0) break;
                }
            }
            finally
            {
                Volatile.Write(ref _relayThread, 0);
            }
        }
    }

    private static string ClosedTextFor(PhoneRuntimeGate.State gate) =>
        gate.Suspended && gate.BlockReason is null
            ? "This PC is asleep or locked; nothing was sent."
            : gate.BlockReason == PhoneIdleReason.SignedOut
                ? "You signed out on this PC; nothing was sent."
                : "The iPhone host on this PC stopped; nothing was sent.";

    /// <summary>Closes the current run's authority at once and cancels its start
    /// token, so shutdown never waits behind a pending transport start. Unless
    /// <paramref name="anyHost"/> is set, a run that never started is left
    /// alone.</summary>
    private void CloseRunningAuthority(string reason, bool anyHost)
    {
        var run = _current;
        // Without anyHost a never-started host keeps its authority, because reconcile may still
        // start it.
        if (run is null || (!anyHost && !run.Started))
            return;
        // Cancel the run's own start (idempotent) and only then close.
        run.AuthorityClosed = true;
        run.CancelStart();
        // Closing is best effort; a throwing host must not stop the caller's later steps.
        try { run.Host.CloseAuthority(reason); } catch (Exception) { }
    }

    // ----- host replacement (serialized) -----

    /// <summary>Retires the current idle host (if any) and publishes a fresh one
    /// — opened but not listening until the gates allow. A started host is left
    /// alone.</summary>
    private async Task ReplaceHostCoreAsync()
    {
        var current = _current;
        if (current is not null)
        {
            // A started host is never swapped here; reconcile stops it first.
            if (current.Started)
            {
                return;
            }
            else
            {
                // A never-started host retires because its preferences are stale.
                _current = null;
                await RetireIdleAsync(current).ConfigureAwait(false);
            }
        }
        var slot = new HostSlot();
        // Assigned from inside the client factory, which the host is expected to call during
        // Initialize; HostRun below takes it non-null.
        IPhoneLeagueRun? league = null;
        var configuration = new HostConfiguration(_ports.HostName);
        var preferences = EffectivePreferences();
        var host = new BridgeHost(new BridgeHostDependencies
        {
            Configuration = configuration,
            ClientFactory = authority =>
            {
                league = _ports.CreateLeague(authority);
                return league.Port;
            },
            Persistence = _ports.Persistence,
            Journal = _ports.Journal,
            ContinuousMilliseconds = _ports.ContinuousMilliseconds,
            // Live refusals, read per request on the host's thread.
            LiveGate = _gate.Check,
            Catalog = _ports.Catalog,
            Candidates = _ports.Candidates,
            PresetLibrary = _ports.Presets is null ? null : _libraryProvider,
            PresetAcks = _ports.PresetAcks,
            Recovery = _ports.Recovery,
            Preferences = preferences,
            StatusChanged = status => OnHostStatus(slot, status),
        });
        slot.Host = host;

        var load = await Task.Run(host.Initialize).ConfigureAwait(false);
        var run = new HostRun(host, league!, load);
        _hostLoad = load;
        // Published under _access so a relay in progress never sees a half-replaced run.
        lock (_access)
        {
            _current = run;
        }
        RelayAccess();
        _hostStatus = host.Status();
        PostChanged();
    }

    /// <summary>Retirement of a host that never started; a run that does not
    /// release within the bound is retained for later drains.</summary>
    private async Task RetireIdleAsync(HostRun run)
    {
        // The authority is marked closed before draining so nothing starts this run while its
        // stops are in flight.
        run.AuthorityClosed = true;
        await DrainAsync(run, stopLeague: false).ConfigureAwait(false);
        if (!run.Released)
        {
            lock (_retained)
            {
                // Duplicates are avoided because a run can be retired by more than one path.
                if (!_retained.Contains(run))
                    _retained.Add(run);
            }
            RecordError(PhoneRuntimeError.Unexpected);
        }
    }

    /// <summary>Host status hook: republish only for the current host.</summary>
    private void OnHostStatus(HostSlot slot, HostStatus status)
    {
        // Status from a replaced or retired host is ignored so it cannot overwrite the current
        // host's status.
        if (!ReferenceEquals(slot.Host, _current?.Host))
        {
            return;
        }
        _hostStatus = status;
        PostChanged();
    }

    /// <summary>The persisted selection with every operation turned off this run
    /// removed.</summary>
    private LiveActionPreferences EffectivePreferences()
    {
        // Removing each off-this-run operation from the persisted selection; e.g. persisted
        // {A,B,C} with B turned off gives {A,C} even if B saved as on.
        var preferences = _preferences;
        // The set is shared with SetPreferenceAsync and recovery, so it is read only under its own
        // lock.
        lock (_turnedOffThisRun)
        {
            foreach (var kind in _turnedOffThisRun)
            {
                preferences = preferences.With(kind, false);
            }
        }
        return preferences;
    }
}
