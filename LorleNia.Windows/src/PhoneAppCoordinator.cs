using SelroTro.Domain.Account;
using SelroTro.Domain.Storage;

namespace LorleNia.Windows;

/// <summary>
/// The App's adapter over the portable <see cref="LorleNia.Windows.Phone.Runtime.PhoneRuntime"/>:
/// the saved opt-in read at start, lazy runtime creation, callback handling, availability and
/// remote-disable state, OS suspension, update holds and shutdown.
/// </summary>
public sealed class PhoneAppCoordinator
{
    private readonly Func<LorleNia.Windows.Phone.Runtime.PhoneRuntime> _create;
    private readonly Action<LorleNia.Windows.Phone.Runtime.PhoneRuntime> _attach;
    private readonly bool _savedOptInAtStart;
    private readonly object _gate = new();

    /// <summary>
    /// Volatile so that the lock-free readers such as Runtime, AppBecameActive and the guard
    /// properties see a runtime published under the lock.
    /// </summary>
    private volatile LorleNia.Windows.Phone.Runtime.PhoneRuntime? _runtime;
    private LorleNia.Windows.Phone.Runtime.PhoneAppAvailability _availability =
        LorleNia.Windows.Phone.Runtime.PhoneAppAvailability.Available;
    private bool _phoneDisabledRemotely;
    private bool _osSuspended;
    private bool _updateHold;
    private bool _shutdown;
    private Task<bool>? _shutdownTask;

    public PhoneAppCoordinator(
        IKeyValueStore preferences,
        Func<LorleNia.Windows.Phone.Runtime.PhoneRuntime> create,
        Action<LorleNia.Windows.Phone.Runtime.PhoneRuntime> attach)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _attach = attach ?? throw new ArgumentNullException(nameof(attach));
        try
        {
            // A missing key gives null and counts as not opted in; only an explicit true opts in.
            _savedOptInAtStart = preferences.GetBool("phone.runtime.optedIn.v1") == true;
        }
        catch (Exception)
        {
            // A read failure is treated as not opted in.
            _savedOptInAtStart = false;
        }
    }

    /// <summary>The runtime once the coordinator created it; null before.</summary>
    public LorleNia.Windows.Phone.Runtime.PhoneRuntime? Runtime => _runtime;

    /// <summary>The saved runtime opt-in read at process start.</summary>
    public bool SavedOptInAtStart => _savedOptInAtStart;

    /// <summary>
    /// Whether the runtime reports an unconfirmed rune change; without a runtime, the saved opt-in
    /// value. A runtime that fails to answer counts as true.
    /// </summary>
    public bool HasUnconfirmedRuneChange
    {
        get
        {
            var runtime = _runtime;
            // The runtime is copied to a local first so the lambda cannot see it change; before
            // any runtime exists the saved opt-in stands in as the guard value.
            return PhoneAppRuneGuard.Evaluate(runtime is null ? null : () => runtime.HasUnconfirmedRuneChange,
                _savedOptInAtStart);
        }
    }

    /// <summary>
    /// Whether the runtime's current host snapshot shows an unconfirmed rune change.
    /// </summary>
    public bool RuneReviewShownOnPhonePage
    {
        get
        {
            var runtime = _runtime;
            if (runtime is null)
                return false;
            try
            {
                return runtime.Snapshot.Host?.HasUnconfirmedRuneChange == true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Starts the runtime only when the saved opt-in was set; otherwise no runtime is created.
    /// </summary>
    public async Task StartAsync()
    {
        // Without a saved opt-in no runtime is created here; EnsureOptInAsync or a callback can
        // still create one later.
        if (!_savedOptInAtStart)
            return;
        var runtime = EnsureRuntime();
        if (runtime is null)
            return;
        await runtime.StartAsync().ConfigureAwait(true);
    }

    /// <summary>Creates the runtime if needed and opts it in.</summary>
    public async Task<LorleNia.Windows.Phone.Runtime.PhoneRuntime?> EnsureOptInAsync()
    {
        var runtime = EnsureRuntime();
        if (runtime is null)
            return null;
        await runtime.OptInAsync().ConfigureAwait(true);
        return runtime;
    }

    /// <summary>
    /// Hands a callback text to the runtime. Returns false when the text is not a callback or no
    /// runtime is available.
    /// </summary>
    public async Task<bool> HandleCallbackAsync(string callbackText)
    {
        // The text is checked before EnsureRuntime, so non-callback input never creates a runtime.
        if (RcCallback.TryParse(callbackText) is null)
            return false;
        var runtime = EnsureRuntime();
        if (runtime is null)
            return false;
        return await runtime.HandleAccountCallbackAsync(callbackText).ConfigureAwait(true);
    }

    /// <summary>
    /// Records the app availability and passes it to the runtime. Becoming available clears the
    /// remembered remote disable.
    /// </summary>
    public void SetAppAvailability(LorleNia.Windows.Phone.Runtime.PhoneAppAvailability availability)
    {
        lock (_gate)
        {
            _availability = availability;
            // Any other availability leaves the remote-disable flag set; only Available clears it.
            if (availability == LorleNia.Windows.Phone.Runtime.PhoneAppAvailability.Available)
                _phoneDisabledRemotely = false;

            // State is recorded even with no runtime, so EnsureRuntime can replay it onto a
            // runtime created later.
            var runtime = _runtime;
            if (runtime is null)
                return;
            runtime.SetAppAvailability(availability);
        }
    }

    /// <summary>Records the remote disable signal and passes it to the runtime.</summary>
    public void SetPhoneDisabledRemotely(bool disabled)
    {
        lock (_gate)
        {
            _phoneDisabledRemotely = disabled;
            var runtime = _runtime;
            if (runtime is null)
                return;
            runtime.SetPhoneDisabledRemotely(disabled);
        }
    }

    /// <summary>
    /// OS sleep/logoff/lock/disconnect: suspends the runtime's lifecycle.
    /// </summary>
    public void Suspend()
    {
        lock (_gate)
        {
            _osSuspended = true;
            var runtime = _runtime;
            if (runtime is null)
                return;
            runtime.SuspendLifecycle();
        }
    }

    /// <summary>Ends an OS suspension; the runtime resumes unless an update hold is active.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            // Resume without an earlier Suspend does nothing, so repeated resume events cannot
            // undo an update hold.
            if (!_osSuspended)
                return;
            _osSuspended = false;
            // The OS suspension is still cleared here, so EndUpdateHold will resume once the hold
            // is released.
            if (_updateHold)
                return;
            var runtime = _runtime;
            if (runtime is null)
                return;
            runtime.ResumeLifecycle();
        }
    }

    /// <summary>
    /// Places an update hold, suspends the runtime and waits up to <paramref name="bound"/> for its
    /// work to become idle. Returns false after shutdown, when work did not drain within the bound,
    /// or when the runtime ends in an unsuitable phase. The hold is not a shutdown request and is
    /// released by <see cref="EndUpdateHold"/>.
    /// </summary>
    public async Task<bool> PrepareForUpdateAsync(
        TimeSpan bound,
        CancellationToken cancellation = default)
    {
        LorleNia.Windows.Phone.Runtime.PhoneRuntime? runtime;
        lock (_gate)
        {
            // After shutdown no hold is placed and false is returned; the runtime is not touched.
            if (_shutdown)
                return false;
            _updateHold = true;
            runtime = _runtime;
            // Suspending inside the lock means no resume can run between placing the hold and
            // suspending.
            runtime?.SuspendLifecycle();
        }

        // With no runtime there is no work to drain; the hold still stays until EndUpdateHold.
        if (runtime is null)
            return true;
        try
        {
            var idle = runtime.WhenIdleAsync();
            if (!idle.IsCompleted)
            {
                // The linked source lets the delay timer be cancelled once idle wins, so no
                // pending timer outlives the wait; caller cancellation ends the delay and gives
                // false.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                var winner = await Task.WhenAny(idle, Task.Delay(bound, linked.Token))
                    .ConfigureAwait(false);
                linked.Cancel();
                if (!ReferenceEquals(winner, idle))
                    return false;
            }

            // Awaiting again surfaces any fault from the idle task, which the catch turns into
            // false.
            await idle.ConfigureAwait(false);
            return runtime.Snapshot.Phase is not (
                LorleNia.Windows.Phone.Runtime.PhoneRuntimePhase.ShutDown
                or LorleNia.Windows.Phone.Runtime.PhoneRuntimePhase.StopIncomplete);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Releases an update hold; the runtime resumes unless OS-suspended or shut down.</summary>
    public void EndUpdateHold()
    {
        lock (_gate)
        {
            if (!_updateHold)
                return;
            _updateHold = false;
            // An active OS suspension or a shutdown keeps the runtime suspended after the hold is
            // released.
            if (_osSuspended || _shutdown)
                return;
            var runtime = _runtime;
            if (runtime is null)
                return;
            runtime.ResumeLifecycle();
        }
    }

    /// <summary>
    /// Notifies the runtime, if any, that the app became active.
    /// </summary>
    public void AppBecameActive()
    {
        var runtime = _runtime;
        runtime?.AppBecameActive();
    }

    /// <summary>
    /// Shuts down once: later calls return the same task. Without a runtime it completes with true.
    /// </summary>
    public Task<bool> ShutdownAsync()
    {
        lock (_gate)
        {
            // The flag is set before the early return so EnsureRuntime refuses new runtimes even
            // when shutdown was already requested.
            _shutdown = true;
            if (_shutdownTask is not null)
                return _shutdownTask;
            var runtime = _runtime;
            // The task is created and stored under the lock, so concurrent callers share one
            // runtime shutdown.
            _shutdownTask = runtime is null ? Task.FromResult(true) : SafeShutdownAsync(runtime);
            return _shutdownTask;
        }
    }

    private static async Task<bool> SafeShutdownAsync(LorleNia.Windows.Phone.Runtime.PhoneRuntime runtime)
    {
        try
        {
            return await runtime.ShutdownAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failed runtime shutdown is reported as false rather than thrown.
            return false;
        }
    }

    private LorleNia.Windows.Phone.Runtime.PhoneRuntime? EnsureRuntime()
    {
        LorleNia.Windows.Phone.Runtime.PhoneRuntime created;
        lock (_gate)
        {
            // An existing runtime is returned even after shutdown; only the creation of a new one
            // is refused.
            if (_runtime is { } existing)
                return existing;
            if (_shutdown)
                return null;
            created = _create();
            if (created is null)
                return null;
            // Stored state is replayed onto the new instance before it is published, so no reader
            // sees a runtime missing a disable or suspension.
            if (_availability != LorleNia.Windows.Phone.Runtime.PhoneAppAvailability.Available)
                created.SetAppAvailability(_availability);
            if (_phoneDisabledRemotely)
                created.SetPhoneDisabledRemotely(true);
            if (_osSuspended || _updateHold)
                created.SuspendLifecycle();
            // Publishing happens last, after the state replay and still under the lock.
            _runtime = created;
        }

        // The injected attach is called exactly once per created instance, outside the lock.
        _attach(created);
        return created;
    }
}
