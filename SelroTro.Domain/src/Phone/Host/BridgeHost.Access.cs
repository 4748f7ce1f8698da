/*
 * Gates the phone bridge's access, removes paired devices, offers the preset library and reports
 * host status, with every shared field changed under `_gate`. After a change, the host builds an
 * immutable `EligibilityStamp` and publishes it with a volatile write, so `LiveGateHook` can check
 * a live write without taking the lock. Device saves run under `_persistGate` and take `_gate`
 * only briefly, to read the live set and then to swap it. Each preset offer carries one deadline
 * per session; a timeout or an answer can release one queued re-offer. Public entry points call
 * `RaiseStatus` only after releasing `_gate`.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>The one serialized authority over the phone bridge.</summary>
public sealed partial class BridgeHost
{
    /// <summary>
    /// Must run under `_gate` after any change to lifecycle, access, draft or check, tokens,
    /// sessions or devices, because `LiveGateHook` reads only this stamp. The access deadline goes
    /// in only while access is open at publish time, so an expired or unleased host publishes null.
    /// </summary>
    private void PublishStampLocked()
    {
        var running = _lifecycle == HostLifecycle.Running;
        // The draft's account key wins over the check's, and the check's wins over the current
        // account.
        var account = _draft?.AccountKey ?? _check?.AccountKey ?? CurrentAccountKeyLocked();
        var stamp = new EligibilityStamp(
            running,
            AccessOpenLocked() ? _accessLease?.DeadlineMs : null,
            account,
            CurrentGenerationLocked(),
            _draft?.ContextID,
            _draft?.DraftID,
            _check?.CheckID,
            _tokens.Values.Where(t => !t.Revoked).Select(t => t.Token).ToHashSet(StringComparer.Ordinal),
            _sessions.Values.Where(s => s.Authenticated).Select(s => s.Id).ToHashSet(StringComparer.Ordinal),
            _devices.Keys.Where(IsTrustedLocked).ToHashSet(StringComparer.Ordinal));
        // Published with a release store after the fields it describes.
        Volatile.Write(ref _stamp, stamp);
    }

    /// <summary>
    /// A device that is awaiting removal stops counting as trusted at once, even though it is still
    /// in `_devices` until the save succeeds.
    /// </summary>
    private bool IsTrustedLocked(string deviceID) =>
        _devices.ContainsKey(deviceID) && !_removalPending.Contains(deviceID);

    /// <summary>Removes a device on this PC: closes its connections, revokes its tokens, and persists
    /// the removal.</summary>
    public DeviceAdministrationError? RemoveDevice(string deviceID)
    {
        DeviceAdministrationError? refusal = null;
        lock (_gate)
        {
            if (!_devices.ContainsKey(deviceID))
                return DeviceAdministrationError.UnknownDevice;
            // Marking the device first withdraws trust from the stamp and from every protected
            // send, even if the later save fails.
            _removalPending.Add(deviceID);
            // The matching sessions are copied to a list because the loop removes entries from
            // `_sessions`.
            foreach (var session in _sessions.Values.Where(s => s.DeviceID == deviceID).ToList())
            {
                // The closing message goes out before the sink is closed, so the phone can receive
                // the reason.
                session.Sink.Send(new HostMessage.ClosingMessage(
                    new Closing("This phone was removed on this PC.")));
                session.Sink.Close("This phone was removed on this PC.");
                _sessions.Remove(session.Id);
                DropSessionLocked(session);
            }
            foreach (var token in _tokens.Values.Where(t => t.DeviceID == deviceID).ToList())
                RevokeTokenLocked(token, null);
            _presetDevices.Remove(deviceID);
            // Published while `_gate` is still held, so the withdrawal is visible to the live gate
            // before the slow save starts.
            PublishStampLocked();
        }
        // `SaveDevicesWith` takes `_persistGate` and then `_gate`, so it is called after `_gate`
        // is released to keep that order across threads.
        if (!SaveDevicesWith(d => d.Where(x => x.DeviceID != deviceID).ToList(), out var problem))
        {
            // On failure the device stays listed and pending removal, so it remains untrusted and
            // shows as pending in status.
            refusal = DeviceAdministrationError.PersistenceFailed(problem ?? "unknown error");
        }
        else
        {
            // Preset receipts are discarded only once the removal is stored.
            RemovePresetReceiptsFor(deviceID);
        }
        RaiseStatus();
        return refusal;
    }

    /// <summary>Replaces the local write preferences and revokes every outstanding token.</summary>
    public void SetPreferences(LiveActionPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        lock (_gate)
        {
            // Every outstanding token is revoked, so no token issued under the old preferences
            // stays usable.
            _authority.SetPreferences(preferences);
            RevokeAllTokensLocked(null);
            PublishStampLocked();
            PushSnapshotsLocked();
        }
        RaiseStatus();
    }

    /// <summary>Publishes the parent process evidence behind the live-write gate. A non-null state
    /// closes every admission path without changing the local preferences.</summary>
    public void SetExternalBlock(string? reason)
    {
        lock (_gate)
        {
            _authority.SetExternalBlock(reason);
            // Only a non-null block revokes tokens; clearing the block does not bring any back.
            if (reason is not null) RevokeAllTokensLocked(null);
            PublishStampLocked();
            PushSnapshotsLocked();
        }
        RaiseStatus();
    }

    /// <summary>
    /// Holding `_persistGate` for the whole call serializes saves, so two proposals can't
    /// interleave between reading `_devices` and swapping it.
    /// </summary>
    private bool SaveDevicesWith(Func<IReadOnlyList<DeviceRecord>, IReadOnlyList<DeviceRecord>> change,
        out string? problem)
    {
        lock (_persistGate)
        {
            // Propose from the live set, but persist before swapping it: a denied save leaves the
            // in-memory set equal to the stored one, so no admitted turn can outrun it.
            IReadOnlyList<DeviceRecord> proposed;
            // `change` receives a copy of the live records and returns the full proposed set, not
            // a delta.
            lock (_gate) proposed = change(_devices.Values.ToList());
            try
            {
                _persistence.SaveDevices(proposed);
            }
            catch (HostPersistenceException error)
            {
                problem = error.Detail;
                // The in-memory set is left as it was, and the detail is kept for status.
                lock (_gate) _storeProblem = error.Detail;
                return false;
            }
            lock (_gate)
            {
                // The whole set is replaced by the proposal; if two records share a DeviceID, the
                // later one wins.
                _devices.Clear();
                foreach (var device in proposed) _devices[device.DeviceID] = device;
                // A removal the plan abandoned (the name survived) stops holding the account back.
                foreach (var id in _removalPending.Where(id => !_devices.ContainsKey(id)).ToList())
                    _removalPending.Remove(id);
                PublishStampLocked();
            }
            problem = null;
            return true;
        }
    }

    /// <summary>
    /// HMAC-SHA256 keyed by `_saltBytes` over "account|" plus the stable ID, truncated to its first
    /// 16 of 32 bytes. The prefix keeps an account key apart from a context key: stable ID "a"
    /// hashes "account|a" while `ContextKey("a")` hashes "ctx|a".
    /// </summary>
    private string AccountKey(AccountIdentity account) =>
        ProtocolBytes.Base64Url(ProtocolBytes.HmacSha256(_saltBytes,
            Encoding.UTF8.GetBytes("account|" + account.StableID)).AsSpan(0, 16));

    /// <summary>
    /// Same construction as `AccountKey`, but over the parts joined with "|" behind a "ctx|"
    /// prefix.
    /// </summary>
    private string ContextKey(params string[] parts) =>
        ProtocolBytes.Base64Url(ProtocolBytes.HmacSha256(_saltBytes,
            Encoding.UTF8.GetBytes("ctx|" + string.Join("|", parts))).AsSpan(0, 16));

    /// <summary>Records a unit's task; returns false once the host has stopped.</summary>
    private bool Track(Func<Task> work)
    {
        Task task;
        // The lifecycle check, the start and the record share one lock, so once the lifecycle is
        // Stopped no new task is started or added.
        lock (_gate)
        {
            if (_lifecycle == HostLifecycle.Stopped) return false;
            task = Task.Run(work);
            _tasks.Add(task);
        }
        // The continuation drops the finished task from `_tasks` and refreshes status.
        task.ContinueWith(t =>
        {
            lock (_gate) _tasks.Remove(t);
            RaiseStatus();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return true;
    }

    /// <summary>
    /// The status is computed under `_gate` and the handler runs without it. Handler exceptions are
    /// swallowed so a failing subscriber can't fail the host call that raised it.
    /// </summary>
    private void RaiseStatus()
    {
        if (_statusChanged is null) return;
        HostStatus status;
        lock (_gate) status = StatusLocked();
        try { _statusChanged(status); } catch { }
    }

    /// <summary>Re-reads the preset library and offers it to each connection that takes preset sync.
    /// The provider runs without this host's lock held.</summary>
    public void ReloadPresetLibrary()
    {
        if (_presetProvider is null) return;
        // The provider is read before `_gate` is taken. The offers use `explicitRetry: false`, so
        // a session that already holds or refused this exact library is skipped.
        RefreshPresetLibrary();
        lock (_gate)
        {
            foreach (var session in _sessions.Values.Where(s => s.OffersPresetSync)
                         .OrderBy(s => s.Ordinal).ToList())
            {
                SendPresetLibraryLocked(session, explicitRetry: false);
            }
        }
        RaiseStatus();
    }

    /// <summary>Clears non-success preset answers for one phone or every phone and repeats each
    /// protected connection's offer from the current library.</summary>
    public void RetryPresetSync(string? deviceID = null)
    {
        if (_presetProvider is null) return;
        // Receipts are read again only if an earlier load failed, because a successful load sets
        // `_presetReceiptsLoaded`.
        lock (_persistGate) LoadPresetAcks();
        RefreshPresetLibrary();
        lock (_gate)
        {
            foreach (var session in _sessions.Values
                         .Where(s => s.OffersPresetSync
                             && (deviceID is null || s.DeviceID == deviceID))
                         .OrderBy(s => s.Ordinal).ToList())
            {
                string? sessionDeviceID = session.DeviceID;
                // Clearing the device's issue and the session's refusal memory, then offering as
                // an explicit retry, re-sends even an identical library. A session still waiting
                // on a deadline only gets marked pending.
                if (sessionDeviceID is not null) _presetDevices.Remove(sessionDeviceID);
                session.PresetRefused.Clear();
                SendPresetLibraryLocked(session, explicitRetry: true);
            }
        }
        RaiseStatus();
    }

    /// <summary>Loads the stored preset receipts once; a failed read is kept as the receipt
    /// problem.</summary>
    private void LoadPresetAcks()
    {
        if (_presetAcks is null) return;
        // The loaded flag is checked under `_gate`, but the store is read outside it.
        lock (_gate) if (_presetReceiptsLoaded) return;
        try
        {
            // A null result counts as a read failure, like a thrown persistence error.
            var loaded = _presetAcks.Load()
                ?? throw new HostPersistenceException(
                    "This PC couldn't read its preset receipts.");
            var byDevice = new Dictionary<string, PresetAckRecord>(StringComparer.Ordinal);
            foreach (var record in loaded)
            {
                // Null records are skipped; for a repeated DeviceID the later record wins.
                if (record is not null) byDevice[record.DeviceID] = record;
            }
            lock (_gate)
            {
                _presetReceipts = byDevice;
                _presetReceiptsLoaded = true;
                _presetReceiptProblem = null;
            }
        }
        catch (HostPersistenceException error)
        {
            // `_presetReceiptsLoaded` stays false on failure, so the next retry reads the store
            // again.
            lock (_gate) _presetReceiptProblem = error.Detail;
        }
        catch (Exception)
        {
            lock (_gate) _presetReceiptProblem =
                "This PC couldn't read its preset receipts.";
        }
    }

    private void RefreshPresetLibrary()
    {
        if (_presetProvider is null) return;
        PresetLibrarySnapshot? snapshot = null;
        string? problem = null;
        try
        {
            var current = _presetProvider.CurrentLibrary()
                ?? throw new InvalidOperationException();
            // The encoding is done only to check the library; a library that fails to encode is
            // dropped and its codec error becomes the problem.
            _ = PresetSyncCodec.EncodeSnapshotEnvelope(current);
            snapshot = current;
        }
        catch (PresetSyncException error)
        {
            problem = "This PC's preset library can't be sent: "
                + error.Error.Description;
        }
        catch (Exception)
        {
            problem = "This PC couldn't read the preset library.";
        }
        // Both fields are always overwritten, so a good read clears an old problem and a bad read
        // clears the old library.
        lock (_gate)
        {
            _presetLibrary = snapshot;
            _presetLibraryProblem = problem;
        }
    }

    private void SendPresetLibraryLocked(Session session) =>
        SendPresetLibraryLocked(session, explicitRetry: false);

    /// <summary>One offer may exist per protected connection. A different non-accepted source keeps
    /// trying; the exact same source stays quiet after success, refusal, mutation, or deadline.</summary>
    private void SendPresetLibraryLocked(Session session, bool explicitRetry)
    {
        if (!session.OffersPresetSync) return;
        if (session.DeviceID is not { } device || !CanSendProtectedLocked(session)) return;
        if (session.PresetDeadlineMs is not null)
        {
            session.PresetPending = true;
            return;
        }
        var library = _presetLibrary;
        if (library is null) return;
        var triple = library.Triple;
        if (!explicitRetry && (session.SentTriple == triple
                || session.PresetRefused.Contains(triple)))
            return;
        // With no trusted time, or a deadline that `HostClock.Add` can't produce, nothing is sent
        // and no state changes.
        if (!_clock.TryNow(out var now)
            || HostClock.Add(now, PresetReceiptTimeoutMs) is not { } deadline)
            return;
        // Sending clears the device's previous issue and resets the answer flags for this offer.
        _presetDevices.Remove(device);
        session.SentTriple = triple;
        session.PresetDeadlineMs = deadline;
        session.PresetAnswered = false;
        session.PresetPending = false;
        session.Sink.Send(new HostMessage.PresetLibrary(new PresetLibraryFrame(library)));
    }

    /// <summary>
    /// A deadline counts as reached when now equals it: deadline 1000 at now 1000 expires. A
    /// timeout is treated as a refusal, so the same library isn't re-offered automatically.
    /// </summary>
    private void CheckPresetDeadlinesLocked()
    {
        if (!_clock.TryNow(out var now)) return;
        foreach (var session in _sessions.Values.OrderBy(s => s.Ordinal).ToList())
        {
            if (session.PresetDeadlineMs is not { } deadline || now < deadline) continue;
            session.PresetDeadlineMs = null;
            session.PresetAnswered = true;
            if (session.SentTriple is { } triple) RememberRefused(session, triple);
            if (session.DeviceID is { } device)
                _presetDevices[device] = new PresetIssue(PresetDeviceSyncState.TimedOut,
                    "The phone didn't confirm the presets in time. Retry when ready.");
            ContinueAfterPresetAnswerLocked(session);
        }
    }

    private void ContinueAfterPresetAnswerLocked(Session session)
    {
        // Re-sends only when an offer was queued while the previous one was outstanding.
        if (!session.PresetPending) return;
        session.PresetPending = false;
        SendPresetLibraryLocked(session, explicitRetry: false);
    }

    public void CloseAuthority(string reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        lock (_gate)
        {
            // Closes the authority and revokes all tokens, then publishes the stamp and pushes
            // snapshots.
            _authority.Close(reason);
            RevokeAllTokensLocked(null);
            PublishStampLocked();
            PushSnapshotsLocked();
        }
        RaiseStatus();
    }

    /// <summary>
    /// Commit, spell and rune resources have their own texts; every other resource falls back to
    /// the authority's generic text.
    /// </summary>
    private static string UnresolvedTextFor(ResourceKey resource) => resource switch
    {
        ResourceKey.DraftAction => UnresolvedCommitText,
        ResourceKey.Spells => UnresolvedSpellsText,
        ResourceKey.Runes => UnresolvedRunesText,
        _ => LiveWriteAuthority.UnresolvedText,
    };

    private HostStatus StatusLocked()
    {
        // Authenticated sessions are taken to carry a DeviceID.
        var connected = _sessions.Values.Where(s => s.Authenticated).Select(s => s.DeviceID!)
            .ToHashSet(StringComparer.Ordinal);
        // A device is reported as trusted only if it is paired, not pending removal, and an
        // account key is present.
        var devices = _devices.Values.OrderBy(d => d.PairedAt).Select(d =>
            new DeviceStatus(d.DeviceID, d.Name, d.PairedAt,
                connected.Contains(d.DeviceID),
                IsTrustedLocked(d.DeviceID) && _accountKey is not null,
                _removalPending.Contains(d.DeviceID))).ToList();
        var intents = (_ledger?.Intents ?? Array.Empty<RecoveryIntent>()).Select(i =>
            new IntentStatus(i.Id, IntentTitleLocked(i), i.Note ?? UnresolvedTextFor(i.Resource))).ToList();
        // Only rune ownerships with a latch appear; an entry is flagged as current when its key
        // equals `_accountKey`.
        var latches = (_ledger?.RuneOwnershipByAccount ?? new Dictionary<string, RuneOwnership>())
            .Where(entry => entry.Value.Latched is not null)
            .Select(entry => new RuneLatchStatus(entry.Key, LatchText(entry.Value.Latched!.Value),
                entry.Value.PageID, entry.Key == _accountKey))
            .ToList();
        // Of the store, ledger and identity problems, the first that is set is reported.
        return new HostStatus(_lifecycle, StatusSummaryLocked(), devices, intents,
            _authority.UnresolvedOperationIDs.ToList(), latches,
            AccessOpenLocked() && connected.Count > 0, PairingStatusLocked(),
            HostAccessStatusLocked(), PresetSyncStatusLocked(),
            _storeProblem ?? _ledgerProblem ?? _identityProblem, HasUnconfirmedRuneChangeLocked());
    }

    public HostStatus Status() { lock (_gate) return StatusLocked(); }

    /// <summary>
    /// Runs without `_gate`, against the last published stamp. A stopped host refuses first, then
    /// the access deadline, then the external gate. With deadline 5000, now 4999 reaches
    /// `_externalLiveGate`, while now 5000 is refused as revoked.
    /// </summary>
    private LiveWriteRefusal? LiveGateHook(CommandKind kind)
    {
        var stamp = Volatile.Read(ref _stamp);
        if (!stamp.Running)
            return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, StoppedRefusalText);
        // The durable paid-access deadline gates every family before anyone else's policy.
        if (stamp.AccessDeadlineMs is not { } deadline || !_clock.TryNow(out var now) || now >= deadline)
            return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked, AccessLockedRefusalText);
        return _externalLiveGate(kind);
    }

    /// <summary>Applies one subscription decision, exactly once per monotone generation. A cycle
    /// that could not be evaluated must be reported as unavailable, never as permission to renew.</summary>
    public void SetHostAccess(HostAccessDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        lock (_gate)
        {
            // Only a strictly newer generation applies: replaying generation 7 after 7 changes
            // nothing.
            if (decision.Generation <= _accessGeneration) return;
            _accessGeneration = decision.Generation;
            switch (decision)
            {
                case HostAccessDecision.Granted g:
                    // A faulted clock turns any grant into a clock fault instead of a lease.
                    if (_clock.IsFaulted) { ClockFaultLocked(); break; }
                    if (_clock.Lease(g.DeadlineMs) is not { } lease)
                    {
                        LockAccessLocked(HostAccessReason.Expired);
                        break;
                    }
                    _accessLease = lease;
                    // While the lease is open, `LockReasonLocked` returns Checking regardless of
                    // this field.
                    _accessReason = HostAccessReason.Checking;
                    // A host that isn't running only publishes the new stamp; sessions are opened
                    // later, when `UnlockAccessLocked` runs.
                    if (_lifecycle == HostLifecycle.Running) UnlockAccessLocked();
                    else PublishStampLocked();
                    break;
                case HostAccessDecision.Denied d:
                    LockAccessLocked(d.Reason);
                    break;
            }
        }
        RaiseStatus();
    }

    /// <summary>True while the paid deadline is in the future on a trustworthy clock.</summary>
    private bool AccessOpenLocked() =>
        _lifecycle == HostLifecycle.Running && _accessLease is { } lease
        && _clock.TryNow(out var now) && now < lease.DeadlineMs;

    /// <summary>Locks when the current card has expired, whether or not a later check arrived, and
    /// wherever that is observed first.</summary>
    private void ExpireAccessIfNeededLocked()
    {
        // On a faulted clock the fault handling is re-applied unless the authority is already
        // closed and no lease remains, which stops it from repeating.
        if (_clock.IsFaulted)
        {
            if (_authority.ClosedReason is null || _accessLease is not null) ClockFaultLocked();
            return;
        }
        if (_accessLease is { } lease && !lease.IsOpen(_clock))
            LockAccessLocked(HostAccessReason.Expired);
    }

    /// <summary>Out-of-order clock evidence is uncorrectable: cancel in-flight work, expire the card,
    /// and keep the host locked until this process starts again.</summary>
    private void ClockFaultLocked()
    {
        _authority.Close(ClockFaultText);
        LockAccessLocked(HostAccessReason.Unavailable);
    }

    /// <summary>
    /// Revisions only grow, and all sessions share one counter.
    /// </summary>
    private ulong NextAccessRevisionLocked() => ++_accessRevision;

    /// <summary>
    /// Checking while open; Expired when a lease exists but has passed; otherwise the last stored
    /// reason.
    /// </summary>
    private HostAccessReason LockReasonLocked() =>
        AccessOpenLocked() ? HostAccessReason.Checking
        : _accessLease is not null ? HostAccessReason.Expired
        : _accessReason;

    private void LockAccessLocked(HostAccessReason reason)
    {
        // Idempotent: a repeated denial or expiry is the existing published state, including its
        // published revision. Only a different reason publishes a new snapshot with a fresh one.
        var samePublishedState = _accessLease is null && _accessReason == reason;
        // Tokens are revoked and the stamp republished even when the state is unchanged.
        _accessLease = null;
        _accessReason = reason;
        _authority.SetAccessBlock(SubscriptionPhoneAccessText.LockDetail(reason));
        RevokeAllTokensLocked(null);
        PublishStampLocked();
        // Per-session Locked messages are skipped only if nothing changed and no session still has
        // protected access open.
        if (samePublishedState && !_sessions.Values.Any(s => s.ProtectedOpen)) return;
        foreach (var session in _sessions.Values.Where(s => s.Authenticated)
                     .OrderBy(s => s.Ordinal).ToList())
        {
            session.ProtectedOpen = false;
            CancelCandidateLocked(session);
            // Clearing the sent library and its deadline lets a full offer go out again after
            // unlock.
            session.SentTriple = null;
            session.PresetDeadlineMs = null;
            // Each session receives its own fresh revision.
            session.Sink.Send(new HostMessage.HostAccess(
                HostAccessState.Locked(NextAccessRevisionLocked(), reason)));
        }
    }

    private void UnlockAccessLocked()
    {
        // If access isn't actually open, expiry is re-checked instead of unlocking.
        if (!AccessOpenLocked()) { ExpireAccessIfNeededLocked(); return; }
        _authority.SetAccessBlock(null);
        PublishStampLocked();
        foreach (var session in _sessions.Values.Where(s => s.Authenticated && !s.ProtectedOpen)
                     .OrderBy(s => s.Ordinal).ToList())
            OpenProtectedLocked(session);
    }

    /// <summary>
    /// The session must be authenticated, from a trusted device, with access open. Access is marked
    /// open before the snapshot and preset sends, because both check `CanSendProtectedLocked`.
    /// </summary>
    private void OpenProtectedLocked(Session session)
    {
        if (!session.Authenticated || session.DeviceID is not { } device || !IsTrustedLocked(device)
            || !AccessOpenLocked())
            return;
        _authority.SetAccessBlock(null);
        session.ProtectedOpen = true;
        session.Sink.Send(new HostMessage.HostAccess(HostAccessState.Available(NextAccessRevisionLocked())));
        SendSnapshotLocked(session);
        SendPresetLibraryLocked(session);
    }

    /// <summary>Every protected image is checked at its own synchronous send boundary.</summary>
    private bool CanSendProtectedLocked(Session session) =>
        session.Authenticated && session.ProtectedOpen && session.DeviceID is { } device
        && IsTrustedLocked(device) && AccessOpenLocked();

    /// <summary>
    /// The lock reason and detail are reported only while access is closed.
    /// </summary>
    private HostAccessStatus HostAccessStatusLocked()
    {
        var open = AccessOpenLocked();
        var reason = LockReasonLocked();
        return new HostAccessStatus(open, open ? null : reason, _accessRevision,
            "iPhone subscription", open ? null : SubscriptionPhoneAccessText.LockDetail(reason));
    }

    /// <summary>
    /// Removing and then re-adding moves the library to the end, so the oldest refusal is trimmed
    /// first. With a cap of 2 and [A,B], refusing A gives [B,A], and then refusing C gives [A,C].
    /// </summary>
    private static void RememberRefused(Session session, PresetSyncTriple triple)
    {
        session.PresetRefused.Remove(triple);
        session.PresetRefused.Add(triple);
        while (session.PresetRefused.Count > MaxRefusedPresetTriples) session.PresetRefused.RemoveAt(0);
    }
}
