namespace SelroTro.Domain.Beta;

/// <summary>
/// Current beta access state. Everything here is an in-memory snapshot:
/// dispose and relaunch and it is gone, and the workers start from scratch.
/// </summary>
public readonly record struct BetaAccessStatus(
    bool Active, BetaInactiveReason? Reason, long? ExpiresAt, bool InOutage, bool Busy,
    BetaAccessTerm? Term = null);

/// <summary>
/// The owner of beta access. One lock, one timer, a monotonic request id, one
/// event; the workers never invent time, they surface this controller's edges.
///
/// Locking discipline: events and the outbound request are always dispatched
/// outside the lock; response handling takes the lock and ends by surfacing the
/// change after the lock is released.
/// </summary>
public sealed class BetaAccessController : IDisposable {
    /// <summary>Background revalidation cadence, in seconds.</summary>
    public const int PollSeconds = 300;

    /// <summary>The bounded stale-success grace window: 15 minutes.</summary>
    public const long OutageGraceSeconds = 15 * 60;

    /// <summary>
    /// Guards every mutable field below; no await and no event invocation ever happens while it is
    /// held.
    /// </summary>
    private readonly object _gate = new();
    private readonly BetaCheckInClient _client;
    private readonly IBetaCredentialStore _credentials;
    /// <summary>
    /// Milliseconds from a monotonic clock; every deadline in this class is compared against it, so
    /// mixing in wall-clock time would skew the lease.
    /// </summary>
    private readonly Func<long> _nowMs;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Defaults to the deadline delay, so a test that substitutes one delay controls both timers
    /// unless it passes a separate poll delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _pollDelay;
    /// <summary>
    /// When false, no deadline or poll task is ever started and the lease re-check is not launched;
    /// state then only changes through explicit calls.
    /// </summary>
    private readonly bool _schedulesTimers;
    private readonly CancellationTokenSource _lifetime = new();

    private string? _credential;

    private BetaAccessGrant? _grant;           // active snapshot; null when inactive
    private BetaInactiveReason _reason;        // meaningful while inactive
    private long? _localDeadlineMs;            // the synchronous gate
    /// <summary>The current grant's own expiry; it also caps the outage grace.</summary>
    private long? _grantDeadlineMs;
    /// <summary>
    /// The {ActivatedAt, ExpiresAt} pair of the last applied grant; a later grant must move both
    /// forward or it is treated as contradictory.
    /// </summary>
    private (long Start, long End)? _knownWindow;
    /// <summary>Server starts this session has superseded. {start, end} alone cannot tell two different
    /// grants that share a window apart, so a superseded grant never comes back once the window
    /// has moved past it.</summary>
    private readonly HashSet<long> _supersededStarts = [];
    private (BetaAccessGrant Grant, long SentMs)? _lastSuccess;  // bounds stale success
    private bool _inOutage;
    private BetaInactiveReason _outageReason = BetaInactiveReason.ConnectionFailed;
    private string? _retryCode;

    /// <summary>
    /// Incremented under the lock per request, so ids are unique and ordered by send time within
    /// the session.
    /// </summary>
    private int _nextRequestId;
    /// <summary>
    /// Highest id whose response was applied; a response with a lower id arrived late and cannot
    /// overwrite newer state.
    /// </summary>
    private int _lastAppliedRequestId;
    private int _inFlight;
    private bool _started;
    /// <summary>
    /// Once set, every later check-in returns false before any request is sent.
    /// </summary>
    private bool _revoked;                     // confirmed revocation, session-local
    private bool _disposed;
    /// <summary>
    /// Lets Notify raise AccessChanged only on an edge; repeated notifications with the same state
    /// stay silent.
    /// </summary>
    private bool _lastNotifiedActive;

    private CancellationTokenSource? _deadlineCts;
    private CancellationTokenSource? _pollCts;

    private bool _leaseRecheckPending;          // re-check when the deadline elapses, not before
    /// <summary>
    /// Prevents a second post-lapse re-check for the same window start, so a lapse cannot loop into
    /// unbounded requests.
    /// </summary>
    private long? _leaseRecheckedStart;         // which grant the one bounded re-check already covered

    public BetaAccessController(
        BetaCheckInClient client,
        IBetaCredentialStore credentials,
        Func<long> continuousMs,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        bool schedulesTimers = true,
        Func<TimeSpan, CancellationToken, Task>? pollDelay = null) {
        _client = client;
        _credentials = credentials;
        _nowMs = continuousMs;
        _delay = delay ?? Task.Delay;
        _pollDelay = pollDelay ?? _delay;
        _schedulesTimers = schedulesTimers;
    }

    /// <summary>Fired on every activation edge, outside the lock.</summary>
    public event Action<bool>? AccessChanged;

    /// <summary>Fired on every access change and every in-flight change, so status can disable with Busy.</summary>
    public event Action? StatusChanged;

    /// <summary>True while a grant is held and its local deadline has not passed.</summary>
    public bool IsActive { get { lock (_gate) return ActiveLocked(); } }

    /// <summary>True while a check-in request is in flight.</summary>
    public bool IsBusy { get { lock (_gate) return _inFlight > 0; } }

    /// <summary>A snapshot of the current access state.</summary>
    public BetaAccessStatus Status {
        // ActiveLocked is re-evaluated for each field under one lock; the clock can still tick
        // between calls, so a deadline crossing mid-snapshot can give mixed fields.
        get {
            lock (_gate)
                return new BetaAccessStatus(
                    ActiveLocked(),
                    ActiveLocked() ? null : _reason,
                    ActiveLocked() ? _grant?.ExpiresAt : null,
                    ActiveLocked() && _inOutage,
                    _inFlight > 0,
                    // Only an ACTIVE term: a dead grant is not a term worth showing.
                    ActiveLocked() ? _grant?.Term : null);
        }
    }

    /// <summary>Synchronous local gate. Requires a grant and an unexpired local deadline.</summary>
    private bool ActiveLocked()
        => _grant is not null && _localDeadlineMs is { } deadline && _nowMs() < deadline;

    /// <summary>
    /// Check in once at startup with the credential, if one can be loaded.
    /// </summary>
    public async Task StartAsync() {
        lock (_gate) {
            if (_started || _disposed) return;
            _started = true;
        }
        // Without a credential there is nothing to check in with; a load failure has already
        // surfaced CredentialUnavailable.
        var credential = LoadCredential();
        if (credential is null) return;
        await CheckInAsync(code: null).ConfigureAwait(false);
    }

    /// <summary>
    /// Submit a beta access code. Returns true only when this request returns an active grant.
    /// A rejected code leaves the existing credential untouched.
    /// </summary>
    public async Task<bool> RedeemAsync(string code) {
        // A null normalized value is handled like a rejection, even when the normalizer reports
        // success.
        if (!BetaCheckInClient.TryNormalizeCode(code, out var normalized) || normalized is null) {
            // The client's own rules rejected this before any request is built. Keep the credential,
            // and reject the old retry code too, so a later ordinary check-in can never reuse it.
            // Any active grant is cleared.
            lock (_gate) {
                _retryCode = null;
                ForgetLastSuccessLocked();
                SetInactiveLocked(BetaInactiveReason.InvalidCode);
            }
            Notify();
            return false;
        }
        return await CheckInAsync(normalized).ConfigureAwait(false);
    }

    /// <summary>
    /// Retry after a failure. Re-sends the code kept from the last failed request, if any.
    /// </summary>
    public Task<bool> CheckAgainAsync() {
        string? code;
        // Null when the last request did not fail, so the retry becomes an ordinary
        // credential-only check-in.
        lock (_gate) code = _retryCode;
        return CheckInAsync(code);
    }

    /// <summary>
    /// Loads the credential once; the first stored value wins. Load or create failures become one
    /// inactive <see cref="BetaInactiveReason.CredentialUnavailable"/> outcome.
    /// </summary>
    private string? LoadCredential() {
        lock (_gate) {
            if (_credential is not null) return _credential;
            if (_disposed) return null;
        }

        // The store call runs outside the lock because it may do I/O; two concurrent callers can
        // both reach it, and the ??= below keeps whichever finished first.
        string fresh;
        try {
            fresh = _credentials.LoadOrCreateCredential();
        }
        catch (Exception) {
            lock (_gate) SetInactiveLocked(BetaInactiveReason.CredentialUnavailable);
            Notify();
            return null;
        }

        lock (_gate) {
            _credential ??= fresh;
            return _credential;
        }
    }

    // MARK: - Check-in orchestration

    /// <summary>
    /// One request. The lock is released before the network call and no await occurs
    /// while holding it, so events always fire outside the lock.
    /// </summary>
    internal async Task<bool> CheckInAsync(string? code, bool leaseRecheck = false) {
        var credential = LoadCredential();
        if (credential is null) return false;

        int requestId;
        long sentAt;
        lock (_gate) {
            if (_disposed || _revoked) return false;
            // The id and send time are taken together under the lock, so the lease computed from
            // sentAt never begins after the request was numbered.
            requestId = ++_nextRequestId;
            sentAt = _nowMs();
            _inFlight++;
        }
        // Notifying before the network call lets the UI show Busy for the whole request.
        Notify();   // surfaces Busy, and any local gate that closed meanwhile

        var result = await _client.CheckInAsync(credential, code, _lifetime.Token).ConfigureAwait(false);

        bool applied;
        lock (_gate) {
            _inFlight--;
            // After dispose the response is dropped, but _inFlight is still decremented so Busy
            // clears.
            applied = !_disposed && ApplyLocked(result, requestId, sentAt, code, leaseRecheck);
        }
        Notify();
        return applied;
    }

    private bool ApplyLocked(BetaCheckInResult result, int requestId, long sentAt, string? code, bool leaseRecheck) {
        // Once revoked, no response can restore access, including one that was already in flight.
        if (_revoked) return false;

        // A confirmed revocation is final for this session regardless of request order.
        if (result is BetaCheckInResult.Denied revocation && revocation.Denial == BetaAccessDenial.Revoked) {
            _revoked = true;
            _retryCode = null;
            ForgetLastSuccessLocked();
            SetInactiveLocked(BetaInactiveReason.Revoked);
            return false;
        }

        // A response can arrive after a newer one has already been applied. A late denial still
        // ends access; a late grant only reports whether it matches the running window.
        if (requestId < _lastAppliedRequestId) {
            if (result is BetaCheckInResult.Denied lateDenied) {
                _retryCode = null;
                ForgetLastSuccessLocked();
                SetInactiveLocked(ReasonFor(lateDenied.Denial));
                return false;
            }
            if (result is BetaCheckInResult.Active late
                && _knownWindow is { } kw
                && kw.Start == late.Grant.ActivatedAt && kw.End == late.Grant.ExpiresAt
                && ActiveLocked() && !_inOutage) {
                // A matching late grant changes no state; it only reports true when its own
                // remaining time, measured from its own send time, has not run out.
                return _nowMs() < sentAt + late.Grant.RemainingSeconds * 1000;
            }
            // A newer response has already settled the answer: this one must not be mistaken for a
            // failure and start an outage.
            return false;
        }

        // A grant this session has already moved past never comes back.
        if (result is BetaCheckInResult.Active candidate
            && _knownWindow is { } known
            && _supersededStarts.Contains(candidate.Grant.ActivatedAt)
            && candidate.Grant.ActivatedAt < known.Start) {
            return false;
        }
        // Stale responses and superseded grants return before this point, so they never move the
        // applied id forward.
        _lastAppliedRequestId = requestId;
        // Any applied response settles the pending re-check, whatever the outcome.
        _leaseRecheckPending = false;

        switch (result) {
            case BetaCheckInResult.Active active:
                return ApplyActiveLocked(active.Grant, sentAt);
            case BetaCheckInResult.Denied d:
                _retryCode = null;
                ForgetLastSuccessLocked();
                SetInactiveLocked(ReasonFor(d.Denial));
                return false;
            case BetaCheckInResult.Failed f: {
                // Only a failure keeps the code; a denial or a grant clears it, so a rejected or
                // used code is never re-sent.
                _retryCode = code;
                // Only the default failure counts as a connection problem; every other failure
                // kind is reported as an invalid response.
                var reason = f.Failure == default(BetaCheckInFailure)
                    ? BetaInactiveReason.ConnectionFailed
                    : BetaInactiveReason.InvalidResponse;
                if (leaseRecheck) {
                    // The one post-lapse re-check exists to obtain a fresh grant, not to extend the
                    // running lease, so no failure can reach the grace window from it.
                    ForgetLastSuccessLocked();
                    SetInactiveLocked(reason);
                    return false;
                }
                // A request our side got wrong never starts the outage grace.
                if (f.Failure != BetaCheckInFailure.InvalidRequest && TryEnterOutageLocked(reason)) return false;
                SetInactiveLocked(reason);
                return false;
            }
            default:
                return false;
        }
    }

    private bool ApplyActiveLocked(BetaAccessGrant grant, long sentAt) {
        bool superseded = false;
        if (_knownWindow is { } known) {
            // Repeats of the same window are common from the poll; they must not reset the capped
            // deadline or they would extend the lease.
            if (known.Start == grant.ActivatedAt && known.End == grant.ExpiresAt) {
                // Same window: leave _grantDeadlineMs and _supersededStarts exactly as they are.
            }
            else if (grant.ActivatedAt <= known.Start || grant.ExpiresAt <= known.End) {
                // A grant that did not move forward from what the service already granted is
                // contradictory.
                ForgetLastSuccessLocked();
                SetInactiveLocked(BetaInactiveReason.InvalidResponse);
                return false;
            }
            else {
                // Superseded by a forward move: the prior window's stored deadline no longer
                // applies, and the prior start is remembered so its grant never comes back.
                _supersededStarts.Add(known.Start);
                superseded = true;
            }
        }
        _knownWindow = (grant.ActivatedAt, grant.ExpiresAt);
        // Within one window the stored deadline is a fixed cap: a fresh remaining-time measurement
        // can shorten the lease but never extend it.
        long merged = sentAt + grant.RemainingSeconds * 1000L;
        if (superseded)
            _grantDeadlineMs = null;   // re-established from THIS grant below
        // Keeps the earlier of the stored and fresh deadlines: a prior cap of 50000 ms and a new
        // 61000 ms stay at 50000.
        long capped = _grantDeadlineMs is { } prior ? Math.Min(prior, merged) : merged;
        if (_nowMs() >= capped) {
            // The lease lapsed while the request was in flight: the grant is dropped entirely.
            ForgetLastSuccessLocked();
            SetInactiveLocked(TermOutlastsLease(grant) ? BetaInactiveReason.InvalidResponse : BetaInactiveReason.Expired);
            return false;
        }
        _retryCode = null;
        _lastSuccess = (grant, sentAt);
        _grantDeadlineMs = capped;
        _localDeadlineMs = capped;
        _inOutage = false;
        _grant = grant;
        // Called on every applied grant, so the deadline timer always tracks the latest cap.
        ScheduleLocked(capped);
        return true;
    }

    /// <summary>
    /// Enter the bounded stale-success grace window if the current grant is not yet beyond
    /// its own maximum: 15 minutes from the last successful response, capped at the grant's
    /// own expiry. When the grant's own expiry is the cap, the grace ends as expired.
    /// </summary>
    private bool TryEnterOutageLocked(BetaInactiveReason reason) {
        if (_lastSuccess is not { } last || _grantDeadlineMs is not { } grantDeadline) return false;
        // Example: last success sent at 0 ms, grant deadline at 600000 ms; the grace cap is
        // min(900000, 600000) = 600000, so the grant's own expiry governs.
        long cap = Math.Min(last.SentMs + OutageGraceSeconds * 1000, grantDeadline);
        // Equality means the grant expiry is the cap, so the outage ends as Expired rather than
        // with the failure reason.
        bool graceReached = cap == grantDeadline;
        // When the cap is already past and it came from the 15-minute limit, returning false lets
        // the caller mark access inactive with the failure reason.
        if (_nowMs() >= cap) {
            if (graceReached) {
                SetInactiveLocked(reason);
                return true;
            }
            return false;
        }
        // Only the local gate moves; _grantDeadlineMs stays fixed, so repeated outages cannot push
        // past the grant's expiry.
        _localDeadlineMs = cap;
        // The last successful grant stays in force through the grace window.
        _grant = last.Grant;
        _inOutage = true;
        _outageReason = graceReached ? BetaInactiveReason.Expired : reason;
        ScheduleLocked(cap);
        return true;
    }

    private static BetaInactiveReason ReasonFor(BetaAccessDenial denial) => denial switch {
        BetaAccessDenial.NeedsCode => BetaInactiveReason.NeedsCode,
        BetaAccessDenial.InvalidCode => BetaInactiveReason.InvalidCode,
        BetaAccessDenial.Expired => BetaInactiveReason.Expired,
        // Any other denial ends access as a revocation.
        _ => BetaInactiveReason.Revoked
    };

    private void ForgetLastSuccessLocked() => _lastSuccess = null;

    private void SetInactiveLocked(BetaInactiveReason reason) {
        _reason = reason;
        _grant = null;
        _localDeadlineMs = null;
        // Otherwise a lapsed lease's deadline survives and caps the grace of a later grant in the
        // same window.
        _grantDeadlineMs = null;   // or a lapsed lease's deadline survives and governs a LATER grant's grace cap
        _inOutage = false;
        CancelTimersLocked();
        // The grant is gone, so its lease and poll are stopped with it: an inactive
        // controller carries no timers.
    }

    private void CancelTimersLocked() {
        _deadlineCts?.Cancel();
        _deadlineCts = null;
        _pollCts?.Cancel();
        _pollCts = null;
    }

    /// <summary>
    /// One deadline timer. The remaining time is measured from the current monotonic
    /// clock at each (re)scheduling, never accumulated. The poll loop starts once and
    /// keeps running until the timers are cancelled.
    /// </summary>
    private void ScheduleLocked(long deadlineMs) {
        // Dispose stops timers for good; without this check a late response could start tasks
        // after _lifetime was cancelled.
        if (!_schedulesTimers || _disposed) return;
        // A new deadline replaces the previous one.
        _deadlineCts?.Cancel();
        // Linked to _lifetime, so Dispose cancels every outstanding timer through one token.
        var cts = _deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _ = RunDeadlineAsync(deadlineMs, cts.Token);

        // The poll loop is started only once per active period; SetInactiveLocked nulls the
        // source, so the next grant starts a fresh loop.
        if (_pollCts is null) {
            var pollCts = _pollCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _ = RunPollAsync(pollCts.Token);
        }
    }

    private async Task RunDeadlineAsync(long deadlineMs, CancellationToken ct) {
        try {
            // Loops because a delay can return early; the remaining time is re-measured on each
            // pass.
            while (!ct.IsCancellationRequested) {
                long remaining = deadlineMs - _nowMs();
                if (remaining <= 0) break;
                await _delay(TimeSpan.FromMilliseconds(remaining), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) {
            return;
        }
        // A deadline that was replaced or cancelled must not evaluate, or it could deactivate a
        // newer grant.
        if (!ct.IsCancellationRequested) EvaluateDeadline();
    }

    private async Task RunPollAsync(CancellationToken ct) {
        try {
            while (!ct.IsCancellationRequested) {
                await _pollDelay(TimeSpan.FromSeconds(PollSeconds), ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;
                // The gate may have lapsed between timer ticks; settling state here avoids sending
                // a check-in for a dead grant.
                if (!IsActive) {
                    // inactive means no current grant, so settle the state and
                    // exit the loop
                    EvaluateDeadline();
                    return;
                }
                await CheckInAsync(code: null).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    // MARK: - Events

    /// <summary>
    /// Re-evaluate once the local deadline has elapsed. Does nothing while access is still active.
    /// </summary>
    internal void EvaluateDeadline() {
        bool recheck = false;
        lock (_gate) {
            // Being inactive with no grant means there is nothing to evaluate; while the gate is
            // still open, an early timer is a no-op.
            if (_disposed || _grant is null || ActiveLocked()) return;
            var reason = _inOutage ? _outageReason : BetaInactiveReason.Expired;
            // An outage that ends carries its stored reason, and only an expiry earns the
            // re-check.
            if (reason == BetaInactiveReason.Expired && !_revoked
                && _knownWindow is { } known && _leaseRecheckedStart != known.Start) {
                // The stored grant's lease lapsed: go to Checking and make one bounded re-check
                // for this window, which either returns a fresh grant or settles the verdict.
                _leaseRecheckedStart = known.Start;
                SetInactiveLocked(BetaInactiveReason.Checking);
                _leaseRecheckPending = true;
                // Without timers the re-check stays pending for a caller to run through
                // LeaseRecheckAsync.
                recheck = _schedulesTimers;
            }
            else if (reason == BetaInactiveReason.Expired && !_revoked && TermOutlastsLease(_grant)) {
                // A term that outlasts the lease contradicts the lapse, so it is not reported as expiry.
                SetInactiveLocked(BetaInactiveReason.InvalidResponse);
            }
            else
                SetInactiveLocked(reason);
        }
        Notify();
        // Started after the lock and the notify, so Checking is reported before the request goes
        // out; the task is not awaited.
        if (recheck) LeaseRecheckAsync();
    }

    private static bool TermOutlastsLease(BetaAccessGrant grant)
        => grant.Term is { } term && (term.ExpiresAt is not { } end || end > grant.ExpiresAt);

    // The single bounded re-check after a lease lapse.
    // Internal so a test can drive it deterministically, spending no wall time.
    internal async Task LeaseRecheckAsync() {
        lock (_gate) {
            // The state is re-checked because a response may have restored access or another path
            // consumed the pending flag since it was scheduled.
            if (_disposed || _revoked || !_leaseRecheckPending || ActiveLocked()) return;
        }
        await CheckInAsync(code: null, leaseRecheck: true).ConfigureAwait(false);
    }

    /// <summary>One immediate poll-driven check-in, used by tests to exercise the no-retry-code rule deterministically; production drives this from RunPollAsync.</summary>
    internal async Task PollOnceAsync() {
        if (IsActive) await CheckInAsync(code: null).ConfigureAwait(false);
    }

    private void Notify() {
        bool active;
        bool changed;
        lock (_gate) {
            active = ActiveLocked();
            // The initial value is false, so the first activation always raises
            // AccessChanged(true).
            changed = active != _lastNotifiedActive;
            _lastNotifiedActive = active;
        }
        // Both events fire outside the lock, so handlers may read Status or call back into the
        // controller.
        if (changed) AccessChanged?.Invoke(active);
        StatusChanged?.Invoke();
    }

    public void Dispose() {
        lock (_gate) {
            if (_disposed) return;
            _disposed = true;
            _grant = null;
            _localDeadlineMs = null;
            CancelTimersLocked();
        }
        // Cancelled outside the lock; cancellation runs registered callbacks synchronously, and
        // the in-flight client call is aborted through this token.
        _lifetime.Cancel();
    }
}
