namespace SelroTro.Domain.Account;

/// <summary>
/// The backend's account and subscription controller. The whole entry point
/// is whether the phone may be used, not whether a person is logged in.
/// Account entry can be closed permanently; entitlement checks, server
/// leases and the access fence keep running until disposal.
/// </summary>
public sealed class RcAccountController : IDisposable
{
    public const long
        AccessRefreshMarginMs = 60_000,
        ViewRefreshIntervalMs = 30_000,
        ActivationRefreshIntervalMs = 10_000,
        LeaseLimitMs = 120_000,
        LeaseRefreshIntervalMs = 60_000,
        PassiveMinimumIntervalMs = 15_000,
        LeaseIdleFloorMs = 1_000;
    public const int DefaultRetryAfterSeconds = 60;

    // Generous ceiling for clock-overflow arithmetic, not a calendar deadline.
    internal const long MaxClockMs = 2_305_843_009_213_693_951;

    private readonly RcAuthClient _auth;
    private readonly RcBillingClient _billing;
    private readonly RcSessionStore _store;
    private readonly IRcRestoreGate _restoreGate;
    private readonly Func<long> _clock;
    private readonly IRcDelay _delay;
    private readonly IRcBrowser _browser;
    private readonly Func<bool> _hostingSupported;
    private readonly Func<string> _makeVerifier;
    // Observable state mutates only under this lock; StateChanged fires off it.
    private readonly object _gate = new();

    private RcSessionState _session = RcSessionState.SignedOut;
    private RcPhoneAccess _phoneAccess = new RcPhoneAccess.Locked(RcPhoneLockReason.SignedOut);
    private RcPendingFlow? _pendingFlow;
    private bool _isSigningIn;
    private RcSignInNotice? _signInNotice;
    private RcSessionNotice? _sessionNotice;
    private RcStorageProblem? _storageProblem;
    private RcPhoneSubscriptionAnswer? _entitlement;
    private bool _isCheckingEntitlement;
    private RcBillingHandoff? _billingHandoff;
    private RcBillingNotice? _billingNotice;
    private bool _isBillingBusy;
    private bool _clockFaulted;
    private bool _dirty;

    // Credential work is fenced by a single logical generation. The entry may
    // be dismissed, but entitlement checks and the phone-access heartbeat keep
    // running until the whole controller is disposed.
    private int _generation;
    private int _flowSerial;
    // The verifier is held here and handed back only to the flow that created it.
    private string? _verifier;
    private AccessToken? _access;
    private string? _refreshToken;
    private Task<string?>? _refreshTask;
    private int _refreshSerial;
    private Task? _entitlementTask;
    private int _entitlementSerial;
    // Monotonic, per this instance.
    private long? _lastEntitlementAttempt;
    private long? _lastEntitlementSuccess;
    private sealed record AccessToken(string Token, long ExpiresAtMs);
    private long? _billingBlockedUntil;
    private long? _refreshBlockedUntil;
    private int _phoneAccessSerial;
    private CancellationTokenSource? _expiryCts;
    private CancellationTokenSource? _leaseCts;
    private int _leaseGeneration = -1;
    private int _authorityEpoch;
    private bool _authoritySuspended;
    private bool _restoreStarted;
    // High-water of every observed reading. Never resets at a login or sign-out
    // boundary, so switching session state cannot legalise moving the clock back.
    private long _clockHighWater;
    private bool _disposed;
    private int _closing;
    private int _activeOperations;
    private readonly List<Task> _background = [];
    private readonly TaskCompletionSource _operationsDrained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _closeCleanupDone = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private RcPhoneAccessFence _fence = new(0, null);

    public RcAccountController(
        RcAccountConfig config,
        IRcHttpTransport transport,
        IRcSessionStorage storage,
        IRcRestoreGate restoreGate,
        Func<long> monotonicMilliseconds,
        IRcDelay delay,
        IRcBrowser browser,
        Func<bool> hostingSupported,
        bool phoneAccessLease = true,
        Func<string>? makeVerifier = null)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(storage);
        _restoreGate = restoreGate ?? throw new ArgumentNullException(nameof(restoreGate));
        _clock = monotonicMilliseconds ?? throw new ArgumentNullException(nameof(monotonicMilliseconds));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        _browser = browser ?? throw new ArgumentNullException(nameof(browser));
        _hostingSupported = hostingSupported ?? throw new ArgumentNullException(nameof(hostingSupported));
        _makeVerifier = makeVerifier ?? RcPkce.MakeVerifier;
        // Test seam: treat entitlement as a per-view read instead of a lease.
        PhoneAccessLease = phoneAccessLease;
        _auth = new RcAuthClient(config, transport);
        _billing = new RcBillingClient(config, transport);
        _store = new RcSessionStore(storage, config.EnvironmentKey);
    }

    public RcAccountConfig Config { get; }
    /// <summary>
    /// Whether an active answer opens a <see cref="RcPhoneAccess.Granted"/>
    /// window with an expiry that must be kept fresh.
    /// </summary>
    public bool PhoneAccessLease { get; }
    public event EventHandler? StateChanged;
    public RcAccountSnapshot Snapshot { get { try { lock (_gate) return new RcAccountSnapshot(
        _session, _pendingFlow, _isSigningIn, _signInNotice, _sessionNotice, _storageProblem,
        _entitlement, _isCheckingEntitlement, _billingHandoff, _billingNotice, _isBillingBusy,
        CurrentPhoneAccessLocked(), _clockFaulted, HostingSupported()); } finally { Publish(); } } }
    public bool IsVerified
    {
        get
        {
            lock (_gate)
                return _session.Kind == RcSessionKind.SignedIn;
        }
    }
    public int SecondsUntilResend() { try { lock (_gate) {
        var f = _pendingFlow; return f is null ? 0 : CeilSeconds(f.ResendAtMs - Now()); } } finally { Publish(); } }

    public void Restore()
    {
        if (!TryEnterOperation()) return;
        try
        {
            lock (_gate)
            {
                if (Closing || _restoreStarted) return;
                _restoreStarted = true;
                if (_session.Kind != RcSessionKind.SignedOut ||
                    _pendingFlow is not null) return;
                if (GateIsInhibited())
                {
                    // Credentials must never be presented under an inhibited
                    // gate, and an inhibited process must not keep reading
                    // whatever a previous process left behind either, which is
                    // exactly how a credential would survive a failed sign-out.
                    if (_store.Clear() == RcSessionClearResult.Failed)
                        Set(ref _storageProblem, RcStorageProblem.ClearFailed);
                    return;
                }

                var loaded = _store.Load();
                switch (loaded.Kind)
                {
                    case RcSessionLoadKind.Unreadable:
                        Set(ref _storageProblem, RcStorageProblem.Unreadable);
                        return;
                    // Only a loaded session starts anything; a missing one leaves the controller
                    // signed out.
                    case RcSessionLoadKind.Session when loaded.Session is { } restored:
                        _refreshToken = restored.RefreshToken;
                        SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Checking));
                        Set(ref _session, RcSessionState.Checking(restored.Account));
                        // Lease on before the silent check, so a restored
                        // session that fails validation still stays on
                        // the keep-fresh loop rather than falling off it.
                        StartPhoneAccessLease();
                        // The entitlement answers whether the phone may be
                        // used; getting that answer is what establishes the
                        // login as good.
                        Track(async () =>
                        {
                            // A failed validation returns quietly; the refresh has already set the
                            // session notice or unconfirmed state.
                            if (await ValidAccessTokenAsync().ConfigureAwait(false) is null) return;
                            if (!PhoneAccessLease)
                                await RefreshEntitlementAsync(RcRefreshTrigger.View).ConfigureAwait(false);
                        });
                        break;
                    default:
                        break;
                }
            }
        }
        finally
        {
            Publish();
            ExitOperation();
        }
    }

    public Task RetryConfirmAsync() => OperationAsync(RetryConfirmCoreAsync);
    private async Task RetryConfirmCoreAsync()
    {
        lock (_gate)
        {
            if (Closing || _session.Kind != RcSessionKind.Unconfirmed) return;
        }
        if (await ValidAccessTokenAsync().ConfigureAwait(false) is null) return;
        await RefreshEntitlementAsync(RcRefreshTrigger.Explicit).ConfigureAwait(false);
    }

    public Task BeginSignInAsync(string email) => OperationAsync(() => BeginSignInCoreAsync(email));
    private async Task BeginSignInCoreAsync(string email)
    {
        string normalized;
        string fresh;
        int serial, gen;
        long sentAt;
        try
        {
            lock (_gate)
            {
                if (Closing || _session.Kind != RcSessionKind.SignedOut) return;
                var checkedEmail = RcAuthClient.NormalizedEmail(email);
                if (checkedEmail is null)
                {
                    Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.InvalidEmail));
                    return;
                }
                normalized = checkedEmail;
                // A new serial makes the result of any earlier start or redemption drop itself
                // when it returns.
                _flowSerial++;
                serial = _flowSerial;
                gen = _generation;
                Set(ref _pendingFlow, null);
                _verifier = null;
                string? made;
                // A verifier maker that throws or returns a malformed value ends the attempt with
                // a generic notice, and no request is sent.
                try { made = _makeVerifier(); } catch (Exception) { made = null; }
                if (!RcPkce.IsValidVerifier(made))
                {
                    Set(ref _isSigningIn, false);
                    Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.Unexpected));
                    return;
                }
                fresh = made!;
                Set(ref _isSigningIn, true);
                Set(ref _signInNotice, null);
                Set(ref _sessionNotice, null);
                // The code's expiry is counted from before the request was sent, so network delay
                // cannot lengthen it. For example, sentAt 5_000 with ExpiresIn 600 gives 605_000.
                sentAt = Now();
            }
        }
        finally { Publish(); }

        var started = await _auth.StartAsync(normalized, RcPkce.Challenge(fresh)).ConfigureAwait(false);

        try
        {
            lock (_gate)
            {
                if (Closing || serial != _flowSerial || gen != _generation) return;
                Set(ref _isSigningIn, false);
                if (started.Value is { } ok)
                {
                    // The verifier is stored only after the server accepted the flow, so a failed
                    // start leaves no verifier behind.
                    _verifier = fresh;
                    Set(ref _pendingFlow, new RcPendingFlow(
                        normalized, ok.FlowId, sentAt + ok.ExpiresIn * 1_000L,
                        Now() + ok.ResendAfter * 1_000L));
                }
                else
                {
                    Set(ref _signInNotice, Notice(started.Failure ?? new RcAuthFailure(RcAuthFailureKind.UnexpectedStatus)));
                }
            }
        }
        finally { Publish(); }
    }

    public Task ResendAsync() => OperationAsync(ResendCoreAsync);
    private async Task ResendCoreAsync()
    {
        string address;
        try
        {
            lock (_gate)
            {
                if (Closing) return;
                var flow = _pendingFlow;
                // Resend is refused while a request is running or before the server's resend time.
                if (flow is null || _isSigningIn || Now() < flow.ResendAtMs) return;
                address = flow.Email;
            }
        }
        finally { Publish(); }
        await BeginSignInAsync(address).ConfigureAwait(false);
    }

    public Task SubmitAsync(string code) => OperationAsync(() => SubmitCoreAsync(code));
    private async Task SubmitCoreAsync(string code)
    {
        RcPendingFlow flow;
        RcGrant grant;
        int serial, gen;
        try
        {
            lock (_gate)
            {
                if (Closing) return;
                var current = _pendingFlow;
                if (current is null || _isSigningIn || _verifier is not { } verifier) return;
                var normalized = RcAuthClient.NormalizedCode(code);
                if (normalized is null)
                {
                    Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.InvalidCodeFormat));
                    return;
                }
                // An expired code is refused locally without contacting the server.
                if (Now() >= current.ExpiresAtMs)
                {
                    Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.ExpiredCode));
                    return;
                }
                (serial, gen) = ReserveRedemption();
                flow = current;
                grant = new RcGrant.EmailCode(current.FlowId, normalized, verifier);
            }
        }
        finally { Publish(); }
        await RedeemAsync(grant, flow, serial, gen).ConfigureAwait(false);
    }

    public void CancelSignIn() { try { lock (_gate)
    {
        _flowSerial++;
        Set(ref _pendingFlow, null);
        _verifier = null;
        Set(ref _isSigningIn, false);
        Set(ref _signInNotice, null);
    } } finally { Publish(); } }
    public void DismissSignInNotice() { try { lock (_gate) Set(ref _signInNotice, null); } finally { Publish(); } }

    // The caller holds the lock.
    private (int Serial, int Gen) ReserveRedemption()
    {
        Set(ref _isSigningIn, true);
        Set(ref _signInNotice, null);
        return (_flowSerial, _generation);
    }

    private bool RedemptionCurrent(RcPendingFlow flow, int serial, int gen) =>
        serial == _flowSerial && gen == _generation
        && Equals(_pendingFlow, flow) && _session.Kind == RcSessionKind.SignedOut;

    private async Task RedeemAsync(RcGrant grant, RcPendingFlow flow, int serial, int gen)
    {
        long sentAt;
        try
        {
            lock (_gate)
            {
                // The redemption may have been cancelled or replaced while waiting to start.
                if (Closing || !RedemptionCurrent(flow, serial, gen)) return;
                // The access token's lifetime is counted from before the redeem request, as with
                // the code expiry.
                sentAt = Now();
            }
        }
        finally { Publish(); }

        var result = await _auth.RedeemAsync(grant).ConfigureAwait(false);

        try
        {
            lock (_gate)
            {
                if (Closing) return;
                if (!RedemptionCurrent(flow, serial, gen))
                {
                    // The flow was cancelled, or another session won the race.
                    // An unused verified grant revokes itself rather than
                    // sitting alive and unattended.
                    if (result.Value is { } stale) RevokeInBackground(stale.RefreshToken);
                    return;
                }
                Set(ref _isSigningIn, false);
                if (result.Value is { } granted)
                {
                    // A code is only ever of the account it was issued to.
                    if (granted.Account.Email != flow.Email)
                    {
                        RevokeInBackground(granted.RefreshToken);
                        EndFlow();
                        Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.Unexpected));
                        return;
                    }

                    // A granted verification that produces no working
                    // credential is useless, and a verified grant that
                    // cannot be kept must not be left alive.
                    try
                    {
                        // Storage is written before any in-memory state changes, so a failed save
                        // leaves the controller signed out with the grant revoked.
                        _store.Save(new RcStoredSession(Config.EnvironmentKey, granted.Account, granted.RefreshToken));
                    }
                    catch (Exception)
                    {
                        RevokeInBackground(granted.RefreshToken);
                        EndFlow();
                        if (_storageProblem != RcStorageProblem.ClearFailed)
                            Set(ref _storageProblem, RcStorageProblem.SaveFailed);
                        Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.SaveFailed));
                        return;
                    }

                    // A successful login releases the restore gate that the previous sign-out
                    // inhibited.
                    GateRelease();
                    EndFlow();
                    // Any Restore already running may have read the gate
                    // before it opened and chosen the no-session branch.
                    // This login has authority, so that older pass stops
                    // instead of replacing it with a "Checking" session
                    // that nothing else is coming to finish.
                    _restoreStarted = true;
                    if (_storageProblem != RcStorageProblem.ClearFailed)
                        Set(ref _storageProblem, null);
                    Set(ref _sessionNotice, null);
                    _refreshToken = granted.RefreshToken;
                    _access = new AccessToken(granted.AccessToken, sentAt + granted.ExpiresIn * 1_000L);
                    SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Checking));
                    Set(ref _session, RcSessionState.SignedIn(granted.Account));
                    if (PhoneAccessLease)
                        // First entitlement fetch is the same request the
                        // loop would issue for this idle state anyway.
                        StartPhoneAccessLease();
                    else
                        Track(() => RefreshEntitlementAsync(RcRefreshTrigger.View));
                    return;
                }
                // A rejected grant ends the flow.
                var failure = result.Failure ?? new RcAuthFailure(RcAuthFailureKind.UnexpectedStatus);
                // An invalid grant ends the flow; other failures keep it so the user can try the
                // code again.
                if (failure.Kind == RcAuthFailureKind.InvalidGrant)
                {
                    EndFlow();
                    Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.FlowRejected));
                    return;
                }
                Set(ref _signInNotice, Notice(failure));
            }
        }
        finally { Publish(); }
    }

    private void EndFlow()
    {
        _flowSerial++;
        Set(ref _pendingFlow, null);
        _verifier = null;
    }

    /// <summary>
    /// Every signing-in outcome, each with a distinct wording at the call site.
    /// A wrong code and an expired one are never the same sentence, and the
    /// timing and enumeration distinctions the server deliberately flattened
    /// out are deliberately not reintroduced here.
    /// </summary>
    internal static RcSignInNotice Notice(RcAuthFailure failure) => failure.Kind switch
    {
        RcAuthFailureKind.InvalidCode => new RcSignInNotice(RcSignInNoticeKind.WrongCode, failure.Value),
        RcAuthFailureKind.ExpiredCode => new RcSignInNotice(RcSignInNoticeKind.ExpiredCode),
        RcAuthFailureKind.TooManyAttempts => new RcSignInNotice(RcSignInNoticeKind.TooManyAttempts, failure.Value),
        RcAuthFailureKind.InvalidGrant => new RcSignInNotice(RcSignInNoticeKind.FlowRejected),
        RcAuthFailureKind.RateLimited => new RcSignInNotice(RcSignInNoticeKind.Wait, failure.Value),
        RcAuthFailureKind.InvalidRequest => new RcSignInNotice(RcSignInNoticeKind.InvalidEmail),
        RcAuthFailureKind.Unavailable => new RcSignInNotice(RcSignInNoticeKind.ServiceUnavailable),
        RcAuthFailureKind.NotSent or RcAuthFailureKind.Network => new RcSignInNotice(RcSignInNoticeKind.Offline),
        _ => new RcSignInNotice(RcSignInNoticeKind.Unexpected),
    };

    public bool HandleCallback(string? url)
    {
        switch (RcCallback.TryParse(url))
        {
            case RcCallback.AuthLink link:
                HandleLink(link);
                return true;
            case RcCallback.BillingReturn:
                BillingReturned();
                return true;
            default:
                return false;
        }
    }

    public bool HandleCallback(Uri? url) => HandleCallback(url?.OriginalString);

    private void HandleLink(RcCallback.AuthLink link)
    {
        RcGrant.EmailLink grant;
        RcPendingFlow flow;
        int serial, gen;
        try
        {
            lock (_gate)
            {
                if (Closing || _session.Kind != RcSessionKind.SignedOut) return;
                flow = _pendingFlow;
                // A link whose flow is not the pending one, or with no verifier held, was opened
                // somewhere else or after the flow ended.
                if (flow is null || _verifier is not { } verifier || flow.FlowId != link.FlowId)
                {
                    Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.LinkNotForThisMac));
                    return;
                }
                // A link arriving while another redemption runs is ignored without a notice.
                if (_isSigningIn) return;
                if (Now() >= flow.ExpiresAtMs)
                {
                    Set(ref _signInNotice, new RcSignInNotice(RcSignInNoticeKind.ExpiredCode));
                    return;
                }
                (serial, gen) = ReserveRedemption();
                grant = new RcGrant.EmailLink(link.FlowId, link.LinkToken, verifier);
                Track(() => RedeemAsync(grant, flow, serial, gen));
            }
        }
        finally { Publish(); }
    }

    private void BillingReturned()
    {
        // Returning from billing may be the first thing this process sees after a relaunch, so
        // stored credentials are restored first.
        Restore();
        lock (_gate)
        {
            if (Closing || _session.Identity is null) return;
            Track(() => RefreshEntitlementAsync(RcRefreshTrigger.Callback));
        }
    }

    public Task SignOutAsync() => OperationAsync(SignOutCoreAsync);
    private async Task SignOutCoreAsync()
    {
        string? refresh;
        try
        {
            lock (_gate)
            {
                if (Closing) return;
                Set(ref _sessionNotice, null);
                refresh = EndSession();
            }
        }
        finally { Publish(); }
        // Shutdown may begin between the lock and here; the revocation is then skipped.
        if (refresh is null || Closing) return;
        await _auth.RevokeAsync(refresh).ConfigureAwait(false);
    }

    /// <summary>
    /// A single idempotent boundary. Generation moves before the session state
    /// is published, so any operation that captured the old generation cannot
    /// attach its result into the new session. The token is taken out under
    /// the lock and revoked by core, never at a view's edge.
    /// </summary>
    private string? EndSession()
    {
        // Bumping the generation first makes every in-flight result captured under the old value
        // drop itself on return.
        _generation++;
        SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.SignedOut));
        _leaseCts?.Cancel();
        _leaseCts = null;
        _lastEntitlementSuccess = null;
        _refreshBlockedUntil = null;
        var token = _refreshToken;
        _refreshToken = null;
        _access = null;
        _refreshTask = null;
        _entitlementTask = null;
        EndFlow();
        Set(ref _isSigningIn, false);
        Set(ref _signInNotice, null);
        Set(ref _entitlement, null);
        Set(ref _isCheckingEntitlement, false);
        Set(ref _billingHandoff, null);
        Set(ref _billingNotice, null);
        Set(ref _isBillingBusy, false);
        _lastEntitlementAttempt = null;
        Set(ref _session, RcSessionState.SignedOut);
        // The restore gate is inhibited before storage is cleared, so if the clear fails a later
        // process still refuses to load what remains.
        GateInhibit();
        var cleared = _store.Clear();
        if (cleared is RcSessionClearResult.Removed or RcSessionClearResult.Tombstoned)
        {
            if (_storageProblem == RcStorageProblem.ClearFailed)
                Set(ref _storageProblem, null);
        }
        else
        {
            // A failed clear is recorded and kept until a later clear succeeds; saves do not
            // remove it.
            Set(ref _storageProblem, RcStorageProblem.ClearFailed);
        }
        return token;
    }

    /// <summary>
    /// A loss of authority that cannot be closed out as a plain transport
    /// failure: fail closed, then revoke — best effort, because nothing
    /// may wait on the server to make that moment safe.
    /// </summary>
    private void FailClosed(RcSessionNotice notice, string? revoking)
    {
        EndSession();
        Set(ref _sessionNotice, notice);
        if (revoking is not null) RevokeInBackground(revoking);
    }

    /// <summary>
    /// The account access for an API call. Returns null, leaving the caller to
    /// read the resulting notice, when there is no login or it could not be
    /// confirmed. The generation is captured before the call is made and the
    /// result is discarded if it has changed, so a request started under one
    /// session cannot complete into another.
    /// </summary>
    public async Task<string?> ValidAccessTokenAsync(bool forceRefresh = false)
    {
        if (!TryEnterOperation()) return null;
        try { return await ValidAccessTokenCoreAsync(forceRefresh).ConfigureAwait(false); }
        finally { ExitOperation(); }
    }
    private async Task<string?> ValidAccessTokenCoreAsync(bool forceRefresh)
    {
        int gen;
        Task<string?>? work;
        try
        {
            lock (_gate)
            {
                gen = _generation;
                if (Closing || _session.Identity is null) return null;
                // A cached token is reused only while more than a minute remains; for example, one
                // expiring at 600_000 is refreshed from 540_000 on.
                if (!forceRefresh && _access is { } cached && Now() < cached.ExpiresAtMs - AccessRefreshMarginMs)
                    return cached.Token;
                work = RefreshedAccess();
            }
        }
        finally { Publish(); }
        if (work is null) return null;
        var token = await work.ConfigureAwait(false);
        // A token obtained for a session that has since ended is never handed out.
        lock (_gate)
            return gen == _generation && !Closing ? token : null;
    }

    /// <summary>
    /// At most one refresh is in flight. Concurrent readers share one
    /// exchange instead of each spending the refresh token; the
    /// wrapping task always completes, so a request that finds nothing is
    /// never left waiting on an unfinished refresh.
    /// </summary>
    private Task<string?>? RefreshedAccess()
    {
        // Joins a running refresh, even one begun under an older generation; the caller's own
        // generation check then discards its result.
        if (_refreshTask is { } inFlight) return inFlight;
        if (_refreshToken is not { } old || _session.Identity is not { } identity) return null;
        // The refresh counts as an operation of its own, so a shutdown waits for it even if every
        // caller has stopped waiting.
        if (!TryEnterOperation()) return null;
        var gen = _generation;
        _refreshSerial++;
        var serial = _refreshSerial;
        var task = Task.Run(async () =>
        {
            try
            {
                var value = await PerformRefreshAsync(old, identity, gen).ConfigureAwait(false);
                lock (_gate)
                {
                    // Only the refresh that still owns the slot clears it; a session end may
                    // already have replaced it.
                    if (_refreshSerial == serial) _refreshTask = null;
                }
                return value;
            }
            finally { ExitOperation(); }
        });
        _refreshTask = task;
        return task;
    }

    private async Task<string?> PerformRefreshAsync(string old, RcAccountIdentity identity, int gen)
    {
        long sentAt;
        try
        {
            lock (_gate)
            {
                if (Closing) return null;
                // An unconfirmed session shows as Checking while a new refresh runs.
                if (_session.Kind == RcSessionKind.Unconfirmed)
                    Set(ref _session, RcSessionState.Checking(identity));
                sentAt = Now();
            }
        }
        finally { Publish(); }

        var result = await _auth.RedeemAsync(new RcGrant.Refresh(old)).ConfigureAwait(false);

        try
        {
            lock (_gate)
            {
                if (Closing) return null;
                // A refresh granted after the session ended belongs to no one; its new token is
                // revoked in the background.
                if (gen != _generation)
                {
                    // The session ended while this was in flight. A token that
                    // nothing will ever keep is revoked rather than forgotten.
                    if (result.Value is { } stale) RevokeInBackground(stale.RefreshToken);
                    return null;
                }
                if (result.Value is { } granted)
                {
                    // A refresh that returns a different account ends the session and revokes the
                    // token it received.
                    if (granted.Account.Id != identity.Id)
                    {
                        FailClosed(RcSessionNotice.CouldNotConfirm, granted.RefreshToken);
                        return null;
                    }

                    try
                    {
                        _store.Save(new RcStoredSession(Config.EnvironmentKey, granted.Account, granted.RefreshToken));
                    }
                    catch (Exception)
                    {
                        // A rotated token that cannot be persisted is not kept.
                        FailClosed(RcSessionNotice.CouldNotConfirm, granted.RefreshToken);
                        if (_storageProblem != RcStorageProblem.ClearFailed)
                            Set(ref _storageProblem, RcStorageProblem.SaveFailed);
                        return null;
                    }
                    // A successful save shows storage is working again, but a failed clear is
                    // kept, because a credential may still be left on disk.
                    if (_storageProblem is RcStorageProblem.Unreadable or RcStorageProblem.SaveFailed)
                        Set(ref _storageProblem, null);
                    _refreshToken = granted.RefreshToken;
                    _access = new AccessToken(granted.AccessToken, sentAt + granted.ExpiresIn * 1_000L);
                    Set(ref _session, RcSessionState.SignedIn(granted.Account));
                    Set(ref _sessionNotice, null);
                    return granted.AccessToken;
                }

                // No weakening on an uncertain answer. The refresh token is
                // never retried, because rotation turns a replay into a
                // recorded theft of the session.
                var failure = result.Failure ?? new RcAuthFailure(RcAuthFailureKind.UnexpectedStatus);
                switch (failure.Kind)
                {
                    case RcAuthFailureKind.InvalidGrant:
                        // Nothing transient rejects the token: the answer fails
                        // closed and definitively, wherever it is shown.
                        FailClosed(RcSessionNotice.SessionEnded, revoking: null);
                        return null;
                    case RcAuthFailureKind.RateLimited:
                    case RcAuthFailureKind.Unavailable:
                    case RcAuthFailureKind.NotSent:
                        // A throttled refresh blocks further refreshes for the server's
                        // Retry-After seconds, or sixty by default; the lease loop waits past it.
                        // For example, at 100_000 with Retry-After 30 the block ends at 130_000.
                        if (failure.Kind == RcAuthFailureKind.RateLimited)
                            _refreshBlockedUntil = Now() + (failure.Value ?? DefaultRetryAfterSeconds) * 1_000L;
                        // The access token is dropped and the session marked unconfirmed, but the
                        // refresh token is kept, since these answers do not prove the login is
                        // gone.
                        _access = null;
                        Set(ref _session, RcSessionState.Unconfirmed(identity));
                        return null;
                    default:
                        // A credential that cannot be confirmed is the same as
                        // one that failed: the page and the request never stop
                        // meaning the same thing.
                        FailClosed(RcSessionNotice.CouldNotConfirm, old);
                        return null;
                }
            }
        }
        finally { Publish(); }
    }

    public Task RefreshEntitlementAsync(RcRefreshTrigger trigger = RcRefreshTrigger.Explicit)
        => OperationAsync(() => RefreshEntitlementCoreAsync(trigger));
    private async Task RefreshEntitlementCoreAsync(RcRefreshTrigger trigger)
    {
        var joinedAnother = false;
        while (true)
        {
            Task? existing = null;
            Task? delegated = null;
            try
            {
                lock (_gate)
                {
                    if (_authoritySuspended || Closing) return;
                    if (!joinedAnother)
                    {
                        if (_session.Identity is null) return;
                        if (trigger == RcRefreshTrigger.Activation && _billingHandoff is null) return;
                        if (trigger == RcRefreshTrigger.Lease)
                        {
                            var now = Now();
                            // A lease tick that arrives before the due time does nothing, which
                            // happens when another trigger refreshed in the meantime.
                            if (!PhoneAccessLease || now < LeaseDue(now)) return;
                        }
                        if (_lastEntitlementAttempt is { } previous)
                        {
                            var elapsed = Now() - previous;
                            if (trigger == RcRefreshTrigger.View && elapsed < ViewRefreshIntervalMs) return;
                            if (trigger == RcRefreshTrigger.Activation && elapsed < ActivationRefreshIntervalMs) return;
                            // With a lease running, passive view and activation triggers are
                            // spaced at least fifteen seconds apart, on top of their own
                            // intervals, since the loop already keeps the answer fresh.
                            if (PhoneAccessLease && trigger is RcRefreshTrigger.View or RcRefreshTrigger.Activation
                                && elapsed < PassiveMinimumIntervalMs) return;
                        }
                        // A running request is joined instead of starting a second one; after it
                        // ends the loop runs again with joinedAnother set.
                        existing = _entitlementTask;
                    }
                    else if (trigger != RcRefreshTrigger.Callback || _entitlementTask is not null
                        || _session.Identity is null) return;
                    if (existing is null)
                    {
                        // A throttle only shows a notice for triggers the user caused; background
                        // triggers stay quiet.
                        if (_billingBlockedUntil is { } blocked && Now() < blocked)
                        {
                            if (trigger is RcRefreshTrigger.Explicit or RcRefreshTrigger.Callback)
                                Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Wait, CeilSeconds(blocked - Now())));
                            return;
                        }
                        _entitlementSerial++;
                        var serial = _entitlementSerial;
                        delegated = Task.Run(async () =>
                        {
                            await PerformEntitlementAsync(trigger).ConfigureAwait(false);
                            // Clears the slot only if no newer request or authority boundary
                            // replaced it, so a late finisher cannot erase a newer task.
                            lock (_gate) { if (_entitlementSerial == serial) _entitlementTask = null; }
                        });
                        _entitlementTask = delegated;
                    }
                }
            }
            finally { Publish(); }
            if (delegated is not null)
            {
                await delegated.ConfigureAwait(false);
                return;
            }
            await existing!.ConfigureAwait(false);
            joinedAnother = true;
        }
    }

    private async Task PerformEntitlementAsync(RcRefreshTrigger trigger)
    {
        RcAccountIdentity identity;
        int gen, epoch;
        long sentAt;
        try
        {
            lock (_gate)
            {
                if (Closing || _session.Identity is not { } current || _authoritySuspended) return;
                identity = current;
                gen = _generation;
                epoch = _authorityEpoch;
                sentAt = Now();
                // The attempt time is stamped before the request, so a failing request still
                // spaces out the next one.
                _lastEntitlementAttempt = sentAt;
                Set(ref _isCheckingEntitlement, true);
            }
        }
        finally { Publish(); }

        RcBillingResult<RcPhoneSubscriptionAnswer>? result;
        result = await AuthorizedBillingAsync(token => _billing.EntitlementAsync(token)).ConfigureAwait(false);

        try
        {
            lock (_gate)
            {
                if (Closing || gen != _generation) return;
                // An answer from before a suspend or resume must not change access, but a throttle
                // it reports still extends the billing block so the next request respects it.
                if (epoch != _authorityEpoch)
                {
                    // Extending never shortens an existing block; the later of the two ends wins.
                    if (result?.Failure is { Kind: RcBillingFailureKind.RateLimited } limited)
                        ExtendBillingBlock(limited.Value);
                    return;
                }
                Set(ref _isCheckingEntitlement, false);
                // Null means the session or generation changed, or the controller is closing,
                // during the call, so there is nothing to apply.
                if (result is null) return;
                if (result.Value is { } answer)
                {
                    // An answer for another account clears the entitlement and locks the phone
                    // rather than granting to the wrong login.
                    if (answer.AccountId != identity.Id)
                    {
                        Set(ref _entitlement, null);
                        Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Unexpected));
                        SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Unavailable));
                        return;
                    }
                    Set(ref _entitlement, answer);
                    Set(ref _billingNotice, null);
                    _lastEntitlementSuccess = sentAt;
                    ApplyPhoneAccess(answer, sentAt, identity);
                    // A billing-return callback always ends the handoff; otherwise a checkout
                    // handoff ends only once the subscription shows as active, so a page still
                    // open keeps waiting.
                    if (trigger == RcRefreshTrigger.Callback ||
                        (_billingHandoff == RcBillingHandoff.Checkout && answer.HasActiveSubscription))
                        Set(ref _billingHandoff, null);
                    return;
                }
                var failure = result.Failure ?? new RcBillingFailure(RcBillingFailureKind.MalformedResponse);
                ApplyBillingFailure(failure);
                ApplyPhoneAccessFailure(failure);
            }
        }
        finally { Publish(); }
    }

    /// <summary>
    /// Called before the service loses authority over this phone. It closes
    /// both the published state and the fence synchronously.
    /// </summary>
    public void SuspendPhoneAccess()
    {
        // The epoch bump makes any entitlement answer already in flight discard itself instead of
        // reopening access.
        try { lock (_gate) { BeginAuthorityBoundary(); _authoritySuspended = true; } }
        finally { Publish(); }
    }

    /// <summary>
    /// Called when this process has just become the sole live owner of the
    /// phone. There is no old expiry to resume; the account must prove the
    /// entitlement/lease again before any phone action is reopened.
    /// </summary>
    public void ResumePhoneAccess()
    {
        try
        {
            lock (_gate)
            {
                BeginAuthorityBoundary();
                _authoritySuspended = false;
                // Lease and refresh restart only when there is a session; otherwise access stays
                // locked until a login.
                if (_session.Identity is null || _disposed || Closing) return;
                StartPhoneAccessLease();
                Track(() => RefreshEntitlementAsync(RcRefreshTrigger.Explicit));
            }
        }
        finally { Publish(); }
    }

    /// <summary>The caller holds the lock.</summary>
    private void BeginAuthorityBoundary()
    {
        // Resetting the lease generation to -1 lets StartPhoneAccessLease start a fresh loop even
        // within the same session generation.
        _authorityEpoch++;
        SetPhoneAccess(new RcPhoneAccess.Locked(
            _session.Identity is null ? RcPhoneLockReason.SignedOut : RcPhoneLockReason.Checking));
        _leaseCts?.Cancel();
        _leaseCts = null;
        _leaseGeneration = -1;
        _entitlementSerial++;
        _entitlementTask = null;
        Set(ref _isCheckingEntitlement, false);
        // Clearing the last success makes the lease due at once, so the next tick asks the server
        // again.
        _lastEntitlementSuccess = null;
    }

    public RcPhoneAccess CurrentPhoneAccess() { try { lock (_gate) return CurrentPhoneAccessLocked(); } finally { Publish(); } }
    /// <summary>The caller holds the lock.</summary>
    private RcPhoneAccess CurrentPhoneAccessLocked()
    {
        var now = Now();
        // Expiry is enforced on read as well as by the timer, so a late or lost timer cannot make
        // an expired grant visible.
        if (_phoneAccess is RcPhoneAccess.Granted granted && (_clockFaulted || now >= granted.DeadlineMs))
            return new RcPhoneAccess.Locked(RcPhoneLockReason.Expired);
        return _phoneAccess;
    }
    /// <summary>The caller holds the lock.</summary>
    private void ApplyPhoneAccess(RcPhoneSubscriptionAnswer value, long sentAt, RcAccountIdentity identity)
    {
        // An answer that arrives after the session moved to Unconfirmed or Checking, or belongs to
        // another account, is not allowed to grant; it is treated like a transient failure,
        // keeping only a still-valid window.
        if (_session.Kind != RcSessionKind.SignedIn || _session.Identity?.Id != identity.Id)
        {
            KeepPhoneAccessForTransientFailure();
            return;
        }
        switch (value.Access)
        {
            // Only the two lease sources open a window. An Active answer from any other source
            // falls to the default branch and locks as NotSubscribed.
            case RcPhoneAccessAnswer.Active active when value.Source is RcPhoneAccessSource.Subscription or RcPhoneAccessSource.Operator:
                var start = sentAt;
                // The lease starts at the moment the request was sent, not when the answer came
                // back, so network time is counted against it. For example, sentAt 10_000 with
                // LeaseSeconds 300 gives min(120_000, 300_000) added, a deadline of 130_000; a
                // server asking for more than two minutes is capped.
                var deadline = start + Math.Min(LeaseLimitMs, active.LeaseSeconds * 1_000L);
                var now = Now();
                // A slow response can arrive after its own deadline; it is then recorded as
                // Expired rather than granting a window that is already over.
                if (_clockFaulted || now >= deadline)
                {
                    SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Expired));
                    return;
                }
                SetPhoneAccess(new RcPhoneAccess.Granted(deadline, active.ValidUntil, value.Source));
                break;
            case RcPhoneAccessAnswer.Expired:
                SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Expired));
                break;
            default:
                SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.NotSubscribed));
                break;
        }
    }
    /// <summary>The caller holds the lock.</summary>
    private void ApplyPhoneAccessFailure(RcBillingFailure failure)
    {
        switch (failure.Kind)
        {
            // A confirmed logout is authoritative. No other transport,
            // server, serialization, or throttling error can substitute for it.
            case RcBillingFailureKind.Unauthorized:
                SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.SignedOut));
                break;
            case RcBillingFailureKind.Unavailable:
                SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Unavailable));
                break;
            case RcBillingFailureKind.RateLimited or RcBillingFailureKind.Network:
                KeepPhoneAccessForTransientFailure();
                break;
            // Only 500 to 599 counts as an outage; any other unexpected status falls to the
            // default branch and locks.
            case RcBillingFailureKind.UnexpectedStatus when failure.Value is >= 500 and <= 599:
                KeepPhoneAccessForTransientFailure();
                break;
            default:
                // Truncation, rejected TLS, a 4xx other than authentication,
                // a wrong account, or invalid JSON do not prove service outage.
                // Only a throttle or 5xx is tolerated as a brief continuation
                // of an already trusted Granted window.
                SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Unavailable));
                break;
        }
    }
    /// <summary>
    /// Preserve an active answer through one uncertain refresh while the
    /// trusted lease is not yet expired/faulted; otherwise fail closed.
    /// The caller holds the lock.
    /// </summary>
    private void KeepPhoneAccessForTransientFailure()
    {
        var current = CurrentPhoneAccessLocked();
        // A still-valid Granted is kept unchanged, so its original deadline still applies and an
        // outage cannot extend it.
        if (current.IsGranted) return; // value already carries its deadline
        // A Granted whose deadline passed is written back as Locked Expired so the stored state
        // matches what readers were already shown.
        if (current.LockReason is RcPhoneLockReason.Expired && _phoneAccess.IsGranted)
        {
            SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Expired));
            return;
        }
        // Never downgrade to SignedOut: an outage proves neither
        // logout nor a clock movement.
        SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Unavailable));
    }
    /// <summary>The caller holds the lock.</summary>
    private void SetPhoneAccess(RcPhoneAccess value)
    {
        // Any pending expiry timer belongs to the old value; bumping the serial makes a timer that
        // already fired find a mismatch in Expire and do nothing.
        _expiryCts?.Cancel();
        _expiryCts = null;
        _phoneAccessSerial++;
        // Once the clock has faulted, every Granted is turned into Expired here, so no caller can
        // open access after a fault, whatever it computed.
        if (_clockFaulted && value is RcPhoneAccess.Granted)
            value = new RcPhoneAccess.Locked(RcPhoneLockReason.Expired);
        Set(ref _phoneAccess, value);
        // Read by another thread with no lock, so the expiry reaches it through
        // the atomic slot and nowhere else.
        Interlocked.Exchange(ref _fence, new RcPhoneAccessFence(_phoneAccessSerial,
            value is RcPhoneAccess.Granted granted ? granted.DeadlineMs : null));
        // A close that ran before this write would leave the fence behind it.
        if (Closing) Interlocked.Exchange(ref _fence, RcPhoneAccessFence.Closed);
        if (value is RcPhoneAccess.Granted g)
            ScheduleExpiry(g.DeadlineMs, _phoneAccessSerial);
    }
    private void ScheduleExpiry(long deadline, int serial)
    {
        var current = Now();
        // The clock is read before the serial check, so a fault raised by this reading can relock
        // access and bump the serial; the check then stops a timer being armed for a grant that no
        // longer exists.
        if (serial != _phoneAccessSerial || _disposed) return;
        var wait = Math.Max(0, deadline - current);
        var cts = new CancellationTokenSource();
        _expiryCts = cts;
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            if (wait > 0)
            {
                try { await _delay.DelayAsync(wait, token).ConfigureAwait(false); }
                catch (Exception) { return; }
            }
            // A delay that returns normally after cancellation still must not expire a newer
            // value, so the token is checked again here.
            if (token.IsCancellationRequested) return;
            try { lock (_gate) Expire(serial); }
            finally { Publish(); }
        });
    }
    private void Expire(int serial)
    {
        if (serial != _phoneAccessSerial || _phoneAccess is not RcPhoneAccess.Granted granted) return;
        var now = Now();
        if (_clockFaulted || now >= granted.DeadlineMs)
        {
            SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Expired));
            return;
        }
        // The delay may wake early relative to this clock, for example if the injected delay and
        // the clock drift apart; rescheduling waits out the remainder rather than expiring too
        // soon or never.
        ScheduleExpiry(granted.DeadlineMs, serial);
    }

    /// <summary>
    /// The lease is due at the latest of: one refresh interval after the last success, a minimum
    /// gap after the last attempt, and the end of any billing or refresh throttle. For example,
    /// success at 0, attempt at 50_000 while signed in, no throttles: max(now, 60_000, 65_000)
    /// gives 65_000.
    /// </summary>
    private long LeaseDue(long current)
    {
        var due = current;
        if (_lastEntitlementSuccess is { } success) due = Math.Max(due, success + LeaseRefreshIntervalMs);
        if (_lastEntitlementAttempt is { } attempt)
        {
            // While the session is unconfirmed, attempts are spaced by the full refresh interval
            // instead of the shorter passive one, so a failing backend is not polled every fifteen
            // seconds.
            var minimum = _session.Kind == RcSessionKind.Unconfirmed
                ? LeaseRefreshIntervalMs : PassiveMinimumIntervalMs;
            due = Math.Max(due, attempt + minimum);
        }
        if (_billingBlockedUntil is { } blocked) due = Math.Max(due, blocked);
        if (_refreshBlockedUntil is { } refreshBlocked) due = Math.Max(due, refreshBlocked);
        return due;
    }

    private void StartPhoneAccessLease()
    {
        if (!PhoneAccessLease || _session.Identity is null || _disposed || _authoritySuspended || Closing) return;
        // A loop for the current generation is already running; a second one would double the
        // requests.
        if (_leaseCts is not null && _leaseGeneration == _generation) return;
        _leaseCts?.Cancel();
        var gen = _generation;
        _leaseGeneration = gen;
        var cts = new CancellationTokenSource();
        _leaseCts = cts;
        var token = cts.Token;
        _ = Task.Run(() => LeaseLoopAsync(gen, token));
    }

    private async Task LeaseLoopAsync(int gen, CancellationToken token)
    {
        var idle = false;
        while (!token.IsCancellationRequested)
        {
            long? wait;
            try { lock (_gate) wait = LeaseWait(gen, idle); }
            finally { Publish(); }
            long duration;
            if (wait is { } value) duration = value;
            else return;
            if (duration > 0)
            {
                try { await _delay.DelayAsync(duration, token).ConfigureAwait(false); }
                catch (Exception) { break; }
            }
            if (token.IsCancellationRequested) return;
            bool? performed;
            if (await LeaseTickAsync(gen, token).ConfigureAwait(false) is { } result) performed = result;
            else return;
            idle = !performed.Value;
        }
    }

    private long? LeaseWait(int gen, bool idle)
    {
        // Returning null ends the loop for good once the generation moves, the session is gone,
        // authority is suspended or shutdown begins; a later login or resume starts a new loop.
        if (gen != _generation || _session.Identity is null || _disposed || _authoritySuspended || Closing) return null;
        var current = Now();
        var wait = LeaseDue(current) - current;
        // After a tick that issued no request, the wait is held to at least one second, so a due
        // time that is already past cannot spin the loop without delay.
        return idle ? Math.Max(wait, LeaseIdleFloorMs) : wait;
    }

    private async Task<bool?> LeaseTickAsync(int gen, CancellationToken token)
    {
        int before;
        lock (_gate)
        {
            if (gen != _generation || _session.Identity is null || token.IsCancellationRequested) return null;
            // Captured under the lock so the comparison after the refresh sees only changes made
            // since this tick.
            before = _entitlementSerial;
        }
        await RefreshEntitlementAsync(RcRefreshTrigger.Lease).ConfigureAwait(false);
        lock (_gate)
        {
            if (gen != _generation) return null;
            // The serial changes only if this tick actually started a new entitlement request or
            // an authority boundary ran, which is how the loop knows whether it was idle.
            return _entitlementSerial != before;
        }
    }

    /// <summary>
    /// Opens a hosted checkout only when the current entitlement offers a
    /// subscription, none is active yet, and hosting is supported.
    /// </summary>
    public Task OpenTestCheckoutAsync() => OperationAsync(async () =>
    {
        lock (_gate)
        {
            // Checkout opens only when the account may subscribe, has no active subscription, and
            // hosted pages are supported.
            if (Closing || _entitlement is not { CanSubscribe: true, HasActiveSubscription: false } || !HostingSupported())
                return;
        }
        await OpenHostedAsync(RcBillingHandoff.Checkout).ConfigureAwait(false);
    });

    public Task OpenBillingPortalAsync() => OperationAsync(async () =>
    {
        lock (_gate)
        {
            if (Closing || _entitlement is not { CanManage: true }) return;
        }
        await OpenHostedAsync(RcBillingHandoff.Portal).ConfigureAwait(false);
    });
    public void StopWaiting() { try { lock (_gate) Set(ref _billingHandoff, null); } finally { Publish(); } }

    public void AppBecameActive()
    {
        lock (_gate)
        {
            if (Closing || _billingHandoff is null || _session.Kind != RcSessionKind.SignedIn) return;
            Track(() => RefreshEntitlementAsync(RcRefreshTrigger.Activation));
        }
    }

    private async Task OpenHostedAsync(RcBillingHandoff kind)
    {
        int gen;
        try
        {
            lock (_gate)
            {
                // One hosted-page request at a time; a second tap while busy is ignored.
                if (Closing || _session.Kind != RcSessionKind.SignedIn || _isBillingBusy) return;
                if (_billingBlockedUntil is { } blocked && Now() < blocked)
                {
                    Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Wait, CeilSeconds(blocked - Now())));
                    return;
                }
                gen = _generation;
                Set(ref _isBillingBusy, true);
                Set(ref _billingNotice, null);
            }
        }
        finally { Publish(); }

        var result = await AuthorizedBillingAsync(token =>
            kind == RcBillingHandoff.Checkout ? _billing.CheckoutAsync(token) : _billing.PortalAsync(token)).ConfigureAwait(false);

        var subscriptionExists = false;
        try
        {
            lock (_gate)
            {
                if (Closing || gen != _generation) return;
                Set(ref _isBillingBusy, false);
                if (result is null) return;
                if (result.Value is { } value)
                {
                    // The returned link is accepted only for the expected host, so a checkout
                    // request cannot open a billing-portal link or any other site.
                    var host = kind == RcBillingHandoff.Checkout ? "checkout.stripe.com" : "billing.stripe.com";
                    if (_session.Kind != RcSessionKind.SignedIn ||
                        RcBillingClient.HostedUrl(value.AbsoluteUri, host) is not { } url)
                    {
                        Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Unexpected));
                        return;
                    }
                    bool opened;
                    // A browser that throws is treated like one that refused to open.
                    try { opened = _browser.Open(url); }
                    catch (Exception) { opened = false; }
                    if (opened) Set(ref _billingHandoff, kind);
                    else Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.CouldNotOpen));
                    return;
                }
                var failure = result.Failure ?? new RcBillingFailure(RcBillingFailureKind.MalformedResponse);
                ApplyBillingFailure(failure);
                // A duplicate-subscription refusal is followed by an entitlement refresh, outside
                // the lock.
                subscriptionExists = failure.Kind == RcBillingFailureKind.SubscriptionExists;
            }
        }
        finally { Publish(); }
        // The entitlement is the source of truth, so the same request that was
        // refused as a duplicate also fills in what the account already holds.
        if (subscriptionExists)
            await RefreshEntitlementAsync(RcRefreshTrigger.Explicit).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the session changed or shutdown began, so callers drop the result. On an
    /// Unauthorized answer the access token is forced fresh once and the call is retried exactly
    /// once.
    /// </summary>
    private async Task<RcBillingResult<T>?> AuthorizedBillingAsync<T>(Func<string, Task<RcBillingResult<T>>> call) where T : class
    {
        int gen;
        lock (_gate) gen = _generation;
        var token = await ValidAccessTokenAsync().ConfigureAwait(false);
        if (token is null) return NoToken<T>(gen);
        lock (_gate)
        {
            if (gen != _generation || Closing) return null;
        }

        var result = await call(token).ConfigureAwait(false);

        lock (_gate)
        {
            if (gen != _generation || Closing) return null;
            if (!result.IsFailure(RcBillingFailureKind.Unauthorized)) return result;
            // The cache is cleared only if it still holds the token that was refused, so a token
            // another caller just refreshed is not thrown away.
            if (_access?.Token == token) _access = null;
        }
        var fresh = await ValidAccessTokenAsync(forceRefresh: true).ConfigureAwait(false);
        if (fresh is null) return NoToken<T>(gen);
        lock (_gate)
        {
            if (gen != _generation || Closing) return null;
        }
        var retried = await call(fresh).ConfigureAwait(false);
        lock (_gate)
            return gen == _generation && !Closing ? retried : null;
    }

    /// <summary>
    /// With a session still present, a missing token is reported as a network failure so access is
    /// kept through a transient refresh problem; without a session the result is dropped.
    /// </summary>
    private RcBillingResult<T>? NoToken<T>(int gen) where T : class
    {
        lock (_gate)
            return _generation == gen && !Closing && _session.Identity is not null
                ? RcBillingResult<T>.Failed(new RcBillingFailure(RcBillingFailureKind.Network))
                : null;
    }

    private void ApplyBillingFailure(RcBillingFailure failure)
    {
        int seconds;
        switch (failure.Kind)
        {
            case RcBillingFailureKind.NotReady: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.NotEligible)); break;
            case RcBillingFailureKind.CheckoutPending: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.CheckoutPending)); break;
            case RcBillingFailureKind.SubscriptionExists: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.SubscriptionExists)); break;
            case RcBillingFailureKind.Busy: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Busy)); break;
            case RcBillingFailureKind.NoBillingAccount: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.NoBillingAccount)); break;
            case RcBillingFailureKind.RateLimited:
                seconds = failure.Value ?? DefaultRetryAfterSeconds;
                _billingBlockedUntil = Now() + seconds * 1_000L;
                Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Wait, seconds));
                break;
            case RcBillingFailureKind.Unavailable: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Unavailable)); break;
            case RcBillingFailureKind.Network: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Offline)); break;
            // Expired login is handled by the common refresh-and-retry boundary.
            case RcBillingFailureKind.Unauthorized: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.SessionRejected)); break;
            default: Set(ref _billingNotice, new RcBillingNotice(RcBillingNoticeKind.Unexpected)); break;
        }
    }
    private void ExtendBillingBlock(int? retryAfterSeconds)
    {
        var candidate = Now() + (retryAfterSeconds ?? DefaultRetryAfterSeconds) * 1_000L;
        // Only a later end time replaces the block, never an earlier one.
        if (_billingBlockedUntil is not { } current || candidate > current) _billingBlockedUntil = candidate;
    }

    /// <summary>
    /// One reading of the monotonic clock, and the only one anything in this
    /// class may use.
    ///
    /// An injected clock that throws, returns a negative or absurd value, or
    /// runs backwards is all the same situation here: no trustworthy reading
    /// exists. What no reading can do is move the user's access forward, so
    /// every failure mode collapses to one rule and to exactly one publication.
    ///
    /// A backwards reading cannot restore any granted duration that had already
    /// been constructed as expired. A clock that cannot be trusted forecloses
    /// access from then on rather than admitting a deadline computed from a
    /// reading that may have been tampered with.
    ///
    /// Concurrency ordering is deliberately not asserted, because the provider
    /// legitimately gives no cross-thread guarantee.
    /// </summary>
    private long Now()
    {
        long current;
        try { current = _clock(); }
        catch (Exception)
        {
            // A clock that throws is a clock that is not working, and is handled
            // exactly like one that returns nothing credible.
            return ClockFault();
        }
        // A reading below the high-water mark counts as a fault even when it is only one
        // millisecond back, so a clock that merely repeats a value passes but one that steps back
        // does not. The fault returns the high-water mark, never the bad reading, so no later
        // arithmetic sees a smaller or negative time.
        if (current < 0 || current > MaxClockMs || current < _clockHighWater)
            return ClockFault();
        _clockHighWater = current;
        return current;
    }

    /// <summary>
    /// The single place a fault is recorded and published, so the observable
    /// (<c>CurrentPhoneAccess</c>) and the cross-thread fence can never disagree
    /// about it. They cannot both be asked: the fence is read with no lock.
    /// </summary>
    private long ClockFault()
    {
        // Only the first fault publishes and relocks; later faults just return the high-water
        // mark. Once set, the flag is never cleared in this class, so access stays foreclosed for
        // the life of the instance.
        if (!_clockFaulted)
        {
            _clockFaulted = true;
            _dirty = true;
            if (_phoneAccess is RcPhoneAccess.Granted)
                SetPhoneAccess(new RcPhoneAccess.Locked(RcPhoneLockReason.Expired));
        }
        return _clockHighWater;
    }

    // Everything below the controller reaches this through an injected closure,
    // and a throwing one must not leave it in a state the rest of it disbelieves.
    private bool HostingSupported() { try { return _hostingSupported(); } catch (Exception) { return false; } }
    private bool GateIsInhibited() { try { return _restoreGate.IsInhibited; } catch (Exception) { return true; } }
    private void GateInhibit() { try { _restoreGate.Inhibit(); } catch (Exception) { } }
    private void GateRelease() { try { _restoreGate.Release(); } catch (Exception) { } }

    /// <summary>
    /// Close-out for a grant whose session is already gone. These revocations
    /// are mutually independent rather than serialized behind one another.
    /// </summary>
    private void RevokeInBackground(string token) => Track(async () =>
    {
        if (Closing) return;
        await _auth.RevokeAsync(token).ConfigureAwait(false);
    });

    /// <summary>
    /// The work continues to completion far enough for core's own truth to be
    /// consistent whichever view is showing.
    /// </summary>
    private void Track(Func<Task> work)
    {
        if (!TryEnterOperation()) return;
        // Finished tasks are dropped on each add, so the list grows only with work still running.
        _background.RemoveAll(t => t.IsCompleted);
        _background.Add(Task.Run(async () =>
        {
            try { await work().ConfigureAwait(false); }
            finally { ExitOperation(); }
        }));
    }

    /// <summary>
    /// Loops until no known background action remains active, including actions
    /// that a currently-running action had just made pending. A single snapshot
    /// would miss exactly that case.
    /// </summary>
    internal async Task WaitForBackgroundWorkAsync()
    {
        while (true)
        {
            Task[] active;
            lock (_gate)
                active = [.. _background.Where(t => !t.IsCompleted)];
            if (active.Length == 0) return;
            // New work may be tracked while waiting, so the list is read again until a pass finds
            // nothing running.
            await Task.WhenAll(active).ConfigureAwait(false);
        }
    }

    private void Set<T>(ref T field, T value)
    {
        // Writes of an equal value do not mark the state changed, so a Publish after them raises
        // no event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        _dirty = true;
    }

    private void Publish()
    {
        bool dirty;
        lock (_gate)
        {
            dirty = _dirty;
            _dirty = false;
        }
        // The event is raised outside the lock so a handler may read Snapshot without deadlocking.
        if (dirty) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether shutdown has begun.</summary>
    public bool IsClosing => Closing;
    /// <summary>A cross-thread reading of whether a granted phone access has run out.</summary>
    public RcPhoneAccessFence PhoneAccessFence => Closing ? RcPhoneAccessFence.Closed : Volatile.Read(ref _fence);

    /// <summary>
    /// Starts the shutdown sequence and reports whether every operation has
    /// finished within <paramref name="bound"/>. Pass <see cref="TimeSpan.Zero"/>
    /// to learn whether it already has, without waiting.
    ///
    /// After a clean drain the caller may dispose this controller. After
    /// <c>false</c>, leave it reachable: an operation that did not finish
    /// may still touch its state, and nothing will wait for it to stop.
    /// </summary>
    public async Task<bool> CloseAsync(TimeSpan bound)
    {
        // Only the first call starts shutdown; later calls just wait on the same two signals.
        if (Interlocked.Exchange(ref _closing, 1) == 0)
        {
            // New phone commands see this immediately. Authority is not dropped
            // here: no sign-out, no storage clear, no entitlement change.
            Interlocked.Exchange(ref _fence, RcPhoneAccessFence.Closed);
            // If nothing is running, the drain signal would otherwise never be set, because only
            // ExitOperation sets it.
            if (Volatile.Read(ref _activeOperations) == 0)
                _operationsDrained.TrySetResult();
            _ = Task.Run(CloseUnderLock);
        }
        var done = Task.WhenAll(_operationsDrained.Task, _closeCleanupDone.Task);
        if (done.IsCompleted) return true;
        if (bound <= TimeSpan.Zero) return false;
        // Task.Delay rejects waits above int.MaxValue milliseconds, so the bound is capped just
        // below it.
        var wait = Task.Delay(TimeSpan.FromMilliseconds(Math.Min(bound.TotalMilliseconds, 2_147_483_646)));
        // True only if both drain and cleanup finished before the bound.
        return await Task.WhenAny(done, wait).ConfigureAwait(false) == done;
    }

    /// <summary>
    /// Invalidates future authority changes.
    /// </summary>
    private void CloseUnderLock()
    {
        try
        {
            try
            {
                lock (_gate)
                {
                    // Marking disposed stops new lease loops and expiry timers from being started
                    // after close.
                    _disposed = true;
                    _generation++;
                    BeginAuthorityBoundary();
                    _refreshTask = null;
                    _expiryCts?.Cancel();
                    _expiryCts = null;
                }
            }
            finally { Publish(); }
        }
        catch (Exception) { }
        finally
        {
            _closeCleanupDone.TrySetResult();
        }
    }

    private bool TryEnterOperation()
    {
        // Counting before checking the flag closes the race with CloseAsync: either this sees
        // Closing and backs out, or CloseAsync sees the count and waits.
        Interlocked.Increment(ref _activeOperations);
        if (!Closing) return true;
        ExitOperation();
        return false;
    }

    private void ExitOperation()
    {
        // The last operation to finish after shutdown began completes the drain.
        if (Interlocked.Decrement(ref _activeOperations) == 0 && Closing)
            _operationsDrained.TrySetResult();
    }

    private async Task OperationAsync(Func<Task> work)
    {
        if (!TryEnterOperation()) return;
        try { await work().ConfigureAwait(false); }
        finally { ExitOperation(); }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Disposal stops timers and the lease loop but leaves the session and storage
            // untouched.
            _disposed = true;
            _leaseCts?.Cancel();
            _leaseCts = null;
            _expiryCts?.Cancel();
            _expiryCts = null;
        }
    }

    private bool Closing => Volatile.Read(ref _closing) != 0;

    /// <summary>Ceiling, not a credible countdown.</summary>
    internal static int CeilSeconds(long milliseconds) =>
        milliseconds <= 0 ? 0 : (int)Math.Min((milliseconds + 999) / 1_000, int.MaxValue);
}
