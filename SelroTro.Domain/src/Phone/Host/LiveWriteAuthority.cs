using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// The one serialized gate the live actions pass through, no matter which doorway asks.
///
/// <list type="number">
/// <item>Everything that might change the PC is serialized through one gate.</item>
/// <item>A write authority is opened for one device and one secure-link epoch; closing it revokes it.</item>
/// <item>A request with a lease is refused once its lease has expired.</item>
/// <item>A request preserves client → host order while its operation is outstanding.</item>
/// <item>State-changing requests use explicit operation identities and durable in-flight records.</item>
/// <item>A restart finds the outstanding operation instead of sending twice — and an operation that never got
/// prepared never touches the machine.</item>
/// <item>Every action re-checks its capability at the moment it changes the PC, and a stop takes effect at
/// once.</item>
/// </list>
///
/// It admits or refuses; it doesn't watch the notice channel or make writes ordered with screen observations.
///
/// Hopeful — the normal case. A request is checked, recorded, run, and finished, one after another.
///
/// Unhappy — the shared safety record can't be read at startup, recording a request can't be saved,
/// the session ends partway through, the person withdraws their permission, or a last check refuses.
/// Each of those stops further ones — and a request found in flight is reported and never sent a
/// second time.
/// </summary>
public sealed class LiveWriteAuthority
{
    public const string UnresolvedText = "An earlier iPhone action on this PC isn't confirmed yet. Review it on this PC; nothing was sent.";
    public const string UnsupportedText = "This action isn't available from the iPhone.";
    public const string JournalNotLoadedText = "This PC hasn't opened its shared safety record yet; nothing was sent.";
    public const string NotRecordedText = "This action wasn't recorded in this PC's safety record; nothing was sent.";
    public const string PrepareFailedText = "This PC couldn't record this action in its shared safety record; nothing was sent.";
    public const string JournalFullText = "This PC's shared safety record is full. Review earlier iPhone actions on this PC; nothing was sent.";
    public const string BusyText = "This request is already being processed; nothing was sent.";
    public const string GateFailedText = "This PC couldn't confirm this action is still allowed; nothing was sent.";
    public const string RevokedText = "Authorization ended; nothing was sent.";
    public const string AlreadyBegunText = "This authorization was already used; nothing more was sent.";

    private readonly HostClock _clock;
    private readonly ILiveWriteJournal _journal;
    private readonly Func<CommandKind, LiveWriteRefusal?> _liveGate;
    private LiveActionPreferences _preferences;
    private string? _closedReason;
    private string? _accessBlock;
    private string? _externalBlock;
    private JournalHealth _journalHealth = JournalHealth.NotLoaded;
    private string? _journalDetail;
    private long _epoch;

    private readonly object _gate = new();
    // An operation waiting for its initial durable marker.
    private readonly Dictionary<string, CommandKind> _preparing = new(StringComparer.Ordinal);
    // An operation durably recorded as actively owning the one write gate. (It restarts as unresolved.)
    private readonly Dictionary<string, CommandKind> _inFlight = new(StringComparer.Ordinal);
    // Recovered, restarted-unknown or otherwise unsettled. They still occupy the gate.
    private readonly Dictionary<string, CommandKind> _unresolved = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LiveWriteClearance> _deferredClears = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<LiveWritePermit>> _permits = new(StringComparer.Ordinal);

    public LiveWriteAuthority(HostClock clock, ILiveWriteJournal journal, Func<CommandKind, LiveWriteRefusal?> liveGate, LiveActionPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(liveGate);
        ArgumentNullException.ThrowIfNull(preferences);
        _clock = clock;
        _journal = journal;
        _liveGate = liveGate;
        _preferences = preferences;
    }

    /// <summary>The durable identity for one admitted state-changing command.</summary>
    public static string OperationID(OperationRef operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The ID depends only on device, epoch and command ID, so the same command replayed in the
        // same epoch maps to the same operation and hits the Busy check. The first 24 bytes of the
        // hash give 32 Base64Url characters after the "op-" prefix.
        var bytes = ProtocolBytes.Sha256(Encoding.UTF8.GetBytes(
            $"rift.live-op|{operation.DeviceID}|{operation.Epoch}|{operation.CommandID}"));
        return "op-" + ProtocolBytes.Base64Url(bytes.AsSpan(0, 24));
    }

    public bool LoadJournal()
    {
        // A quick path for callers after a successful load. The journal read itself runs outside
        // the lock, so each later block checks Loaded again in case another thread finished first.
        lock (_gate) if (_journalHealth == JournalHealth.Loaded) return true;
        IReadOnlyList<LiveWriteMarker> pending;
        try
        {
            pending = _journal.LoadPending() ?? throw new LiveWriteJournalException(
                LiveWriteJournalErrorKind.Unavailable, "The shared safety record returned nothing.");
        }
        catch (Exception failure)
        {
            lock (_gate)
            {
                // A concurrent load that already succeeded wins. A late failure must not downgrade
                // Loaded to Unreadable.
                if (_journalHealth == JournalHealth.Loaded) return true;
                _journalHealth = JournalHealth.Unreadable;
                _journalDetail = failure is LiveWriteJournalException journalFailure ? journalFailure.Detail : "The shared safety record couldn't be read.";
            }
            return false;
        }
        lock (_gate)
        {
            if (_journalHealth == JournalHealth.Loaded) return true;
            foreach (var marker in pending)
            {
                if (marker is null) continue;
                // Every pending marker from an earlier run comes back as unresolved, never as in
                // flight, so a restart reports it and never resends it. A duplicate ID keeps the
                // last kind read.
                _unresolved[marker.OperationID] = marker.Kind;
            }
            _journalHealth = JournalHealth.Loaded;
            _journalDetail = null;
        }
        return true;
    }

    public bool IsJournalLoaded { get { lock (_gate) return _journalHealth == JournalHealth.Loaded; } }
    public string? JournalUnreadableDetail { get { lock (_gate) return _journalHealth == JournalHealth.Unreadable ? _journalDetail : null; } }
    public LiveActionPreferences Preferences { get { lock (_gate) return _preferences; } }
    public string? ClosedReason { get { lock (_gate) return _closedReason; } }
    public string? AccessBlock { get { lock (_gate) return _accessBlock; } }
    public string? ExternalBlock { get { lock (_gate) return _externalBlock; } }

    /// <summary>The operation IDs recorded as still occupying the gate.</summary>
    public IReadOnlySet<string> UnresolvedOperationIDs
    { get { lock (_gate) return new HashSet<string>(_unresolved.Keys, StringComparer.Ordinal); } }
    /// <summary>The operation IDs recorded as actively owning the gate.</summary>
    public IReadOnlySet<string> InFlightOperationIDs
    { get { lock (_gate) return new HashSet<string>(_inFlight.Keys, StringComparer.Ordinal); } }

    /// <summary>True while a start that changes this PC's rune state may be, or is, unconfirmed — an unopened safety
    /// record, a request being prepared or in flight, or one recorded as unresolved.</summary>
    public bool HasUnconfirmedRuneChange
    {
        get
        {
            lock (_gate)
            {
                // If the record isn't open yet, an outstanding rune change can't be ruled out, so
                // this reports true.
                if (_journalHealth != JournalHealth.Loaded) return true;
                return _preparing.ContainsValue(CommandKind.ApplyRunes) || _inFlight.ContainsValue(CommandKind.ApplyRunes) || _unresolved.ContainsValue(CommandKind.ApplyRunes);
            }
        }
    }

    /// <summary>Whether it is possible to start this action on the PC at all right now, or the reason it is not —
    /// decided before the device's own form asks what to change.</summary>
    public LiveWriteRefusal? AvailabilityRefusal(CommandKind kind)
    {
        lock (_gate) return RefusalUnderLock(kind);
    }

    private LiveWriteRefusal? RefusalUnderLock(CommandKind kind)
    {
        // The order sets which reason is shown: unsupported, then closed, then journal not loaded,
        // then access block, then external block, then disabled preference, then pending unknown.
        if (!LiveActionPreferences.IsSupported(kind))
            return new LiveWriteRefusal(RefusalCode.CapabilityUnavailable, UnsupportedText);
        if (_closedReason is not null) return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked, _closedReason);
        if (_journalHealth != JournalHealth.Loaded) return new LiveWriteRefusal(RefusalCode.RecoveryStoreUnavailable, JournalNotLoadedText);
        if (_accessBlock is not null) return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked, _accessBlock);
        if (_externalBlock is not null) return new LiveWriteRefusal(RefusalCode.CapabilityUnavailable, _externalBlock);
        if (!_preferences.IsEnabled(kind))
            return new LiveWriteRefusal(RefusalCode.CapabilityUnavailable, LiveActionPreferences.Title(kind) + " is turned off on this PC; nothing was sent.");
        // Any unresolved operation blocks every kind of action, not just the one of its own kind.
        if (_unresolved.Count > 0)
            return new LiveWriteRefusal(RefusalCode.PendingUnknown, UnresolvedText);
        return null;
    }

    /// <summary>
    /// Re-validates under the gate and records the operation before its request may be sent. A journal full/failure
    /// refuses without starting.
    /// </summary>
    public LiveWriteRefusal? BeginOperation(LiveWriteMarker marker)
    {
        ArgumentNullException.ThrowIfNull(marker);
        lock (_gate)
        {
            var revalidation = RefusalUnderLock(marker.Kind);
            if (revalidation is not null) return revalidation;
            // Any operation being prepared or in flight occupies the one write gate, and the same
            // operation ID is refused while unresolved, so one command never gets two durable markers.
            if (_preparing.Count > 0 || _inFlight.Count > 0
                || _unresolved.ContainsKey(marker.OperationID)) return new LiveWriteRefusal(RefusalCode.Busy, BusyText);
            // The ID is reserved in _preparing under the lock before the journal write. A
            // concurrent BeginOperation with the same ID gets Busy while the write is running
            // outside the lock.
            _preparing[marker.OperationID] = marker.Kind;
        }
        // The durable write runs outside the lock, so slow journal I/O doesn't block other
        // readers. The operation moves to _inFlight only after this call succeeds.
        try { _journal.PreparePending(marker); }
        catch (Exception failure)
        {
            // A failed prepare drops the reservation, so nothing stays in the gate for an
            // operation the journal never recorded. Only a Full journal error maps to
            // RecoveryStoreFull; any other failure maps to RecoveryStoreUnavailable.
            lock (_gate) _preparing.Remove(marker.OperationID);
            return failure is LiveWriteJournalException journalFailure && journalFailure.Kind == LiveWriteJournalErrorKind.Full
                ? new LiveWriteRefusal(RefusalCode.RecoveryStoreFull, JournalFullText)
                : new LiveWriteRefusal(RefusalCode.RecoveryStoreUnavailable, PrepareFailedText);
        }
        lock (_gate)
        {
            _preparing.Remove(marker.OperationID);
            _inFlight[marker.OperationID] = marker.Kind;
        }
        return null;
    }

    public LiveWritePermit Permit(
        string operationID, CommandKind kind, HostLease? lease,
        string? clientGeneration = null, Func<LiveWriteRefusal?>? operationCheck = null)
    {
        ArgumentNullException.ThrowIfNull(operationID);
        lock (_gate)
        {
            var created = new LiveWritePermit(this, operationID, kind, lease, clientGeneration, _epoch, operationCheck);
            // A permit made after close or an access block comes back already Closed and is never
            // attached, so later revokes don't need to track it. An external block isn't checked
            // here; BeginPermit catches it through RefusalUnderLock.
            var closedReason = _closedReason ?? _accessBlock;
            if (closedReason is not null)
            {
                created.StateUnderLock = LiveWritePermitState.Closed;
                created.ClosedReasonUnderLock = closedReason;
                return created;
            }
            if (!_permits.TryGetValue(operationID, out var attachedPermits)) _permits[operationID] = attachedPermits = new();
            attachedPermits.Add(created);
            return created;
        }
    }

    /// <summary>Closes any attached request permit and moves the operation from in flight to unresolved.</summary>
    public void FinishOperation(string operationID)
    {
        ArgumentNullException.ThrowIfNull(operationID);
        lock (_gate)
        {
            if (_permits.Remove(operationID, out var permits))
                foreach (var permit in permits) CloseUnderLock(permit, RevokedText);
            // The operation moves to _unresolved, not away. Because RefusalUnderLock refuses while
            // _unresolved has any entry, every new action is blocked until Clear succeeds.
            if (_inFlight.Remove(operationID, out var kind)) _unresolved[operationID] = kind;
        }
    }
    /// <summary>
    /// Writes the resolving marker, then removes the operation from the active set. A journal failure keeps it and
    /// defers the clear for a later retry.
    /// </summary>
    public bool Clear(string operationID, LiveWriteClearance clearance)
    {
        ArgumentNullException.ThrowIfNull(operationID);
        ArgumentNullException.ThrowIfNull(clearance);
        try
        {
            // The resolving marker is written durably before any in-memory state is dropped. A
            // crash in between leaves the operation pending, and the next load reports it as
            // unresolved instead of losing it.
            _journal.Resolve(operationID, clearance);
        }
        catch (LiveWriteJournalException resolveFailure) when (resolveFailure.Kind == LiveWriteJournalErrorKind.UnknownOperation)
        {
            // The safety record no longer holds this operation; it is cleared here as well.
        }
        catch (Exception)
        {
            // Any other failure keeps the operation in _inFlight or _unresolved, so the gate stays
            // occupied. The clearance is stored for RetryDeferredClears; a later failure for the
            // same ID overwrites it.
            lock (_gate) _deferredClears[operationID] = clearance;
            return false;
        }
        lock (_gate)
        {
            if (_permits.Remove(operationID, out var permits))
                foreach (var permit in permits) CloseUnderLock(permit, RevokedText);
            _inFlight.Remove(operationID);
            _unresolved.Remove(operationID);
            _deferredClears.Remove(operationID);
        }

        return true;
    }

    public void RetryDeferredClears()
    {
        KeyValuePair<string, LiveWriteClearance>[] deferred;
        // The deferred clears are copied under the lock, in ordinal ID order, because Clear writes
        // to the journal outside the lock and changes _deferredClears while running.
        lock (_gate) deferred = _deferredClears.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
        foreach (var (operationID, clearance) in deferred) Clear(operationID, clearance);
    }

    public void SetPreferences(LiveActionPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        lock (_gate)
        {
            _preferences = preferences;
            // Only permits whose kind was turned off are closed. CloseUnderLock skips permits that
            // were already begun, expired or closed.
            foreach (var permit in _permits.Values.SelectMany(p => p))
                if (!preferences.IsEnabled(permit.Kind))
                    CloseUnderLock(permit, LiveActionPreferences.Title(permit.Kind) + " was turned off on this PC; nothing was sent.");
        }
    }

    public void SetAccessBlock(string? reason)
    {
        lock (_gate)
        {
            _accessBlock = reason;
            // Clearing the block with null leaves already-closed permits closed and the epoch
            // unchanged; only new permits are affected.
            if (reason is not null) RevokeAllUnderLock(reason);
        }
    }

    public void SetExternalBlock(string? reason)
    {
        lock (_gate)
        {
            _externalBlock = reason;
            if (reason is not null) RevokeAllUnderLock(reason);
        }
    }

    /// <summary>Closes authority and invalidates every outstanding permit. It doesn't erase the safety record.</summary>
    public void Close(string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        lock (_gate)
        {
            // The first close reason is kept. Later calls still bump the epoch again and sweep
            // permits made since then.
            _closedReason ??= reason;
            RevokeAllUnderLock(_closedReason);
        }
    }

    private void RevokeAllUnderLock(string reason)
    {
        _epoch++;
        foreach (var permit in _permits.Values.SelectMany(p => p)) CloseUnderLock(permit, reason);
    }

    private static bool CloseUnderLock(LiveWritePermit permit, string reason)
    {
        // Only an Open permit can be closed. A Begun permit keeps its state, so revoking never
        // cancels a request that was already started.
        if (permit.StateUnderLock != LiveWritePermitState.Open) return false;
        permit.StateUnderLock = LiveWritePermitState.Closed;
        permit.ClosedReasonUnderLock = reason;
        return true;
    }

    internal (LiveWritePermitState State, string? Reason) PermitState(LiveWritePermit permit)
    { lock (_gate) return permit.StateUnderLock == LiveWritePermitState.Closed ? (LiveWritePermitState.Closed, permit.ClosedReasonUnderLock)
        : permit.StateUnderLock == LiveWritePermitState.Expired ? (LiveWritePermitState.Expired, "Authorization expired before sending; nothing was sent.") : (permit.StateUnderLock, null); }

    internal bool ClosePermit(LiveWritePermit permit, string reason) { lock (_gate) return CloseUnderLock(permit, reason); }

    internal LiveWriteStart<T> BeginPermit<T>(LiveWritePermit permit, Func<Task<T>> start, Func<LiveWriteRefusal?>? adapterCheck)
    {
        lock (_gate)
        {
            if (permit.StateUnderLock == LiveWritePermitState.Begun) return new LiveWriteStart<T>.NotStarted(RefusalCode.RevokedBeforeSubmission, AlreadyBegunText);
            if (permit.StateUnderLock == LiveWritePermitState.Expired) return new LiveWriteStart<T>.NotStarted(RefusalCode.TokenExpired, "Authorization expired before sending; nothing was sent.");
            if (permit.StateUnderLock == LiveWritePermitState.Closed) return new LiveWriteStart<T>.NotStarted(RefusalCode.RevokedBeforeSubmission, permit.ClosedReasonUnderLock ?? RevokedText);
            if (permit.Lease is { } requestLease && _clock.HasReached(requestLease.DeadlineMs))
            { permit.StateUnderLock = LiveWritePermitState.Expired; return new LiveWriteStart<T>.NotStarted(RefusalCode.TokenExpired, "Authorization expired before sending; nothing was sent."); }
            var refusal = RefusalUnderLock(permit.Kind);
            // Sending requires a durable in-flight record. An operation that was never prepared,
            // or was already finished or cleared, is refused here, so nothing reaches the PC
            // without a marker in the safety record.
            if (refusal is null && !_inFlight.ContainsKey(permit.OperationID)) refusal = new LiveWriteRefusal(RefusalCode.RecoveryStoreUnavailable, NotRecordedText);
            // Every revoke, block or close bumps _epoch. A permit issued before that bump carries
            // a stale epoch and is refused, even if it was never attached to _permits and so was
            // never closed directly.
            if (refusal is null && permit.Epoch != _epoch) refusal = new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, RevokedText);
            // These checks run in order: live gate, then operation check, then adapter check. The
            // first refusal wins, and a check that throws becomes GateFailedText instead of
            // escaping while the lock is held.
            refusal ??= Evaluate(() => _liveGate(permit.Kind));
            refusal ??= permit.OperationCheck is { } operationCheck ? Evaluate(operationCheck) : null;
            refusal ??= adapterCheck is null ? null : Evaluate(adapterCheck);
            if (refusal is not null) { permit.StateUnderLock = LiveWritePermitState.Closed; permit.ClosedReasonUnderLock = refusal.Message; return new LiveWriteStart<T>.NotStarted(RefusalCode.RevokedBeforeSubmission, refusal.Message); }
            // The permit is marked Begun before start() runs, so a second BeginPermit on the same
            // permit refuses with AlreadyBegunText even if the factory throws.
            permit.StateUnderLock = LiveWritePermitState.Begun;
            // Once marked Begun, the result is always Started. A null task or a synchronous throw
            // is wrapped as a faulted task, so the caller sees the failure through the task and
            // not as a refusal.
            try { return new LiveWriteStart<T>.Started(start() ?? Task.FromException<T>(new InvalidOperationException("The request factory returned no task."))); } catch (Exception failure) { return new LiveWriteStart<T>.Started(Task.FromException<T>(failure)); }
        }
    }

    private static LiveWriteRefusal? Evaluate(Func<LiveWriteRefusal?> check)
    {
        try { return check(); }
        catch (Exception) { return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, GateFailedText); }
    }

    private enum JournalHealth { NotLoaded, Loaded, Unreadable }
}

/// <summary>The last acknowledged rune-preset target status for a saved device.</summary>
/// <param name="DeviceID">The saved device this status is for.</param>
/// <param name="State">The sync state the host last reported.</param>
/// <param name="Text">The bare wording the device shows instead of the original refusal.</param>
/// <param name="AckedTriple">The target triple this status belongs to.</param>
public sealed record PresetDeviceSyncStatus(
    string DeviceID, PresetDeviceSyncState State, string Text, PresetSyncTriple? AckedTriple);
