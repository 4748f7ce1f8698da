using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    /// <summary>
    /// Handles a phone's answer to a preset library sync: a refusal or a storage failure is
    /// recorded against the device, and an acceptance is recorded as the phone's receipt.
    /// </summary>
    private void HandlePresetAck(string sessionID, PresetAckFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        string deviceID;
        PresetSyncTriple answered;
        Session owner;
        lock (_gate)
        {
            if (!TryAuthenticatedSessionLocked(sessionID, out var session))
            {
                return;
            }

            if (!session.OffersPresetSync || session.DeviceID is not { } id)
            {
                return;
            }

            deviceID = id;
            owner = session;
            var triple = frame.Header;
            // A missing header, a triple other than the one sent or a second answer is ignored, so
            // each offer resolves at most once.
            if (triple is null || triple != session.SentTriple || session.PresetAnswered)
            {
                // A malformed answer mid-sync resolves the sync instead of hanging it: the
                // deadline still decides if the answer above was the whole delivery.
                if (frame.Header is null && session.PresetDeadlineMs is not null)
                {
                    _presetDevices[deviceID] = new PresetIssue(
                        PresetDeviceSyncState.Rejected, PresetReceiptUnreadableText);
                }
                return;
            }

            // The sync resolves exactly once per offer: after this returns, the phone's
            // deliveries fail the single-answer check above and the deadline clears.
            session.PresetDeadlineMs = null;
            session.PresetAnswered = true;

            var ackResult = frame.Ack;
            // An ack with a header but no result still spends the single answer, so a resend of
            // the same frame cannot count as acceptance.
            if (ackResult is null)
            {
                RememberRefused(session, triple);
                _presetDevices[deviceID] = new PresetIssue(
                    PresetDeviceSyncState.Rejected, PresetReceiptUnreadableText);
                ContinueAfterPresetAnswerLocked(session);
                return;
            }

            switch (ackResult.Result)
            {
                case PresetAckResult.Invalid:
                    RememberRefused(session, triple);
                    _presetDevices[deviceID] = new PresetIssue(
                        PresetDeviceSyncState.Rejected,
                        WithDetail("The phone refused this preset library. Edit it or retry.", ackResult.Detail));
                    ContinueAfterPresetAnswerLocked(session);
                    return;

                case PresetAckResult.StorageFailed:
                    RememberRefused(session, triple);
                    _presetDevices[deviceID] = new PresetIssue(
                        PresetDeviceSyncState.PhoneStorageFailed,
                        WithDetail("The phone couldn't save the presets. Retry when ready.", ackResult.Detail));
                    ContinueAfterPresetAnswerLocked(session);
                    return;
            }

            answered = ackResult.Triple;
            // Lock acquisition order: PersistGate is always taken before _gate when both
            // are needed, never the reverse. The save and the in-memory receipt update
            // stay in one PersistGate section so concurrent applies cannot reorder, and
            // nothing acquires PersistGate from inside Gate.
        }

        // Runs outside _gate because RecordPresetReceipt takes _persistGate first, then _gate.
        var receipt = RecordPresetReceipt(deviceID, answered);

        lock (_gate)
        {
            // The session may have been replaced or dropped while the receipt was saved; only the
            // same session object is updated, so a newer connection's state is left alone.
            if (_sessions.TryGetValue(sessionID, out var current) && ReferenceEquals(current, owner))
            {
                if (receipt is null)
                {
                    current.PresetConfirmed = answered;
                    // A clean receipt clears any earlier per-device problem, so the status falls
                    // through to the triple comparison.
                    _presetDevices.Remove(deviceID);
                }
                else
                {
                    // The phone's save stands on its side, so resending the same library
                    // makes no sense; but keeping the later change than this PC has stored
                    // would re-send exactly that every time the phone reconnects, so this
                    // is reported rather than treated as clean.
                    _presetDevices[deviceID] = new PresetIssue(
                        PresetDeviceSyncState.ReceiptNotSaved,
                        "The phone saved the presets, but this PC couldn't record that. (" + receipt + ")");
                }
                // A valid receipt can finish the sync with the heartbeat answer already
                // missed; the session must not idle until something else arrives.
                ContinueAfterPresetAnswerLocked(current);
            }
        }

        // Raised outside _gate and for every outcome after the save, including when the owning
        // session is gone.
        RaiseStatus();
    }

    /// <summary>
    /// An empty or null detail adds nothing; otherwise the text becomes "text (detail)".
    /// </summary>
    private static string WithDetail(string text, string? detail) =>
        string.IsNullOrEmpty(detail) ? text : text + " (" + detail + ")";

    /// <summary>
    /// Records a phone's confirmed preset receipt. Returns <c>null</c> on success, or why the
    /// receipt could not be remembered.
    ///
    /// Returned rather than thrown so the caller can send the session on to its next command
    /// regardless — a failed write here must not strand the connection at the sync step.
    /// </summary>
    /// <remarks>
    /// Serialized by <see cref="_persistGate"/> so a plain write cannot
    /// recreate a device that was revoked or forgotten while a write was in flight.
    ///
    /// A receipt that cannot be remembered is surfaced rather than treated as confirmed: the
    /// phone will only resend its whole library on a later change, so an unremembered receipt
    /// means an idle re-sync every time that phone reconnects.
    /// </remarks>
    private string? RecordPresetReceipt(string deviceID, PresetSyncTriple triple)
    {
        // No store means a receipt can never be remembered, reported as a problem rather than
        // silently ignored.
        if (_presetAcks is null)
        {
            return "no receipt store on this PC";
        }

        lock (_persistGate)
        {
            Dictionary<string, PresetAckRecord> snapshot;
            lock (_gate)
            {
                // A failed load reports its own problem; saving over a store that could not be
                // read would discard what it holds.
                if (_presetReceiptProblem is { } loadProblem)
                {
                    return loadProblem;
                }
                if (!_presetReceiptsLoaded)
                {
                    // Nothing acquires _persistGate for a read, and the preload reassigns
                    // _presetReceipts without it, so a dictionary an in-flight save is still
                    // formatting can be replaced mid-write. Refuse while that preload is
                    // underway instead of saving a rebuilt map that reflects only this
                    // phone's receipt and would wipe the rest on disk.
                    return "This PC couldn't read its preset receipts.";
                }
                // The device may have been revoked or forgotten between the caller's check
                // and this lock; saving now would resurrect a receipt nothing holds (the
                // host only accepts a phone with a trust record), and re-pairing that phone
                // reuses the same device id.
                if (!IsTrustedLocked(deviceID))
                {
                    return "This phone was removed on this PC.";
                }

                // Built as a new dictionary, so readers holding the old _presetReceipts never see
                // it change mid-iteration.
                snapshot = _presetReceipts
                    .Where(kv => _devices.ContainsKey(kv.Key)) // never persist trustless entries
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                snapshot[deviceID] = new PresetAckRecord(
                    deviceID, triple.LibraryID, triple.Revision, triple.Digest, _wallClock());
            }

            try
            {
                // Saves outside _gate so a slow write never blocks the host; _persistGate alone
                // keeps writes ordered.
                _presetAcks.Save(snapshot.Values.ToList());
            }
            catch (HostPersistenceException failure)
            {
                return failure.Detail;
            }
            catch (Exception)
            {
                return "the receipt couldn't be saved";
            }

            // Only after the disk accepted it: an in-memory copy nothing holds would keep
            // declining to resend across restarts while resending across reconnects.
            lock (_gate)
            {
                _presetReceipts = snapshot;
            }
            return null;
        }
    }

    /// <summary>
    /// Drops a removed device's stored receipt so a later pairing starts unsynced.
    /// </summary>
    /// <remarks>
    /// Under <see cref="_persistGate"/> for the same compare-and-write reason as
    /// <see cref="RecordPresetReceipt"/>. Best-effort: if the store is unreadable there is
    /// nothing here to resurrect, and the removal itself still stands.
    /// </remarks>
    private void RemovePresetReceiptsFor(string deviceID)
    {
        if (_presetAcks is null)
        {
            return;
        }

        lock (_persistGate)
        {
            Dictionary<string, PresetAckRecord> snapshot;
            lock (_gate)
            {
                _presetDevices.Remove(deviceID);
                // With an unreadable or unloaded store, or no receipt for this device, there is
                // nothing to drop; the per-device problem is cleared either way.
                if (_presetReceiptProblem is not null || !_presetReceiptsLoaded || !_presetReceipts.ContainsKey(deviceID))
                {
                    return;
                }
                snapshot = new Dictionary<string, PresetAckRecord>(_presetReceipts, StringComparer.Ordinal);
                snapshot.Remove(deviceID);
                // Memory is updated before the save, so a failed write still leaves this device
                // out of the status shown.
                _presetReceipts = snapshot; // replace, never mutate in place (readers iterate snapshots)
            }

            try
            {
                _presetAcks.Save(snapshot.Values.ToList());
            }
            catch (Exception)
            {
                // Left on disk on failure above; at worst a later pairing under this exact
                // device id inherits "current" for a library it never received, until
                // either side next changes.
            }
        }
    }

    private PresetSyncStatus PresetSyncStatusLocked()
    {
        var current = _presetLibrary?.Triple;
        var available = _presetProvider is not null && _presetLibrary is not null;
        // Ordered by pairing time so the device list stays in a stable order between refreshes.
        var devices = _devices.Values
            .OrderBy(d => d.PairedAt)
            .Select(d =>
            {
                var acked = _presetReceipts.TryGetValue(d.DeviceID, out var ack) ? ack : null;
                var session = _sessions.Values.FirstOrDefault(s => s.Authenticated && s.DeviceID == d.DeviceID);
                PresetDeviceSyncState state;
                string? text = null;
                // A per-device problem outranks everything but "nothing to sync", so an answered
                // refusal does not disappear while the phone reconnects.
                if (!available)
                {
                    state = PresetDeviceSyncState.Unavailable;
                }
                else if (_presetDevices.TryGetValue(d.DeviceID, out var issue))
                {
                    state = issue.State;
                    text = issue.Text;
                }
                else if (acked is not null && acked.Triple == current)
                {
                    state = PresetDeviceSyncState.Synced;
                }
                else if (session is null)
                {
                    state = PresetDeviceSyncState.NotConnected;
                }
                else if (!session.OffersPresetSync)
                {
                    state = PresetDeviceSyncState.UpdateRequired;
                }
                else
                {
                    // Connected and able to receive: either an offer is in flight, or none can be
                    // sent right now (for example while phone access is locked).
                    state = session.PresetDeadlineMs is not null
                        ? PresetDeviceSyncState.Sending
                        : PresetDeviceSyncState.Unavailable;
                }
                return new PresetDeviceSyncStatus(d.DeviceID, state, text ?? PresetSyncHostText.Text(state), acked?.Triple);
            })
            .ToList();
        return new PresetSyncStatus(
            _presetProvider is not null && _presetLibrary is not null,
            current,
            _presetLibrary?.Entries.Count ?? 0,
            _presetLibraryProblem,
            _presetReceiptProblem,
            devices);
    }
    private static ResourceKey ReadyCheckResource(ReadyCheckContext context) =>
        new ResourceKey.ReadyCheck(context.AccountKey, context.Generation, context.LifecycleID);

    // ----- acknowledgement bookkeeping (caller holds _gate) -----
    private (ReadyCheckAcceptance Acceptance, string? Reason) ReadyCheckAcceptanceLocked(
        ReadyCheckState state,
        ReadyCheckContext? context) {
        // An answer League already shows wins over every other state, so the phone never offers a
        // second response.
        if (state.Read.PlayerResponse != ReadyCheckResponse.None) {
            return (ReadyCheckAcceptance.Responded, "League already shows your answer.");
        }
        if (context is null) {
            if (state.Continuity == ReadyCheckContinuity.Unverifiable && state.UnverifiableReason is { } unverifiable) {
                return (ReadyCheckAcceptance.Unverifiable, unverifiable);
            }
            if (state.IsSuperseded) {
                return (ReadyCheckAcceptance.Unverifiable, "This PC got an older reading of this match after a newer one, so it can't use it.");
            }
            return (ReadyCheckAcceptance.Unverifiable, "This PC can't tell this match apart from another one.");
        }
        // The order matters: an accept in flight reports Sending before the ledger or consumed
        // check would report Unconfirmed for the same match.
        if (_sendingReadyChecks.Contains(context.LifecycleID)) {
            return (ReadyCheckAcceptance.Sending, "Your answer is being sent to League.");
        }
        // A recorded intent or a consumed lifecycle means an answer may have been sent with no
        // confirmation seen, so it is shown as Unconfirmed rather than Available.
        if (_ledger?.IntentFor(ReadyCheckResource(context)) != null || _consumedReadyChecks.IsConsumed(context.LifecycleID)) {
            return (ReadyCheckAcceptance.Unconfirmed, ReadyCheckUnconfirmedText);
        }
        if (state.Read.State != ReadyCheckClientState.InProgress) {
            return (ReadyCheckAcceptance.Ending, "This ready check is finishing.");
        }
        if (_ledger == null) {
            // Without a ledger there is no place to record a write's intent, so nothing can
            // be sent; saying "nothing was sent" here is the truth.
            return (ReadyCheckAcceptance.ApprovalRequired, RecordUnsafeText);
        }
        if (!_contracts.TryGetValue(CommandKind.AcceptReadyCheck, out var contract) || !contract.ApprovedForWrites) {
            return (ReadyCheckAcceptance.ApprovalRequired,
                _contracts.TryGetValue(CommandKind.AcceptReadyCheck, out var c) && c.Reason is { } reason ? reason : ReadyCheckNotAllowedText);
        }

        // Only Stable continuity yields Available; any continuity value not listed falls to the
        // superseded-reading text.
        return state.Continuity switch {
            ReadyCheckContinuity.Stable => (ReadyCheckAcceptance.Available, null),
            ReadyCheckContinuity.Verifying => (ReadyCheckAcceptance.Verifying, "Confirming this match on this PC…"),
            ReadyCheckContinuity.Unverifiable => (ReadyCheckAcceptance.Unverifiable,
                state.UnverifiableReason ?? "This PC lost track of this match, so it can't safely accept it."),
            _ => (ReadyCheckAcceptance.Unverifiable, "This PC got an older reading of this match after a newer one, so it can't use it."),
        };
    }

    private ReadyCheckProjection ReadyCheckProjectionLocked(Session session, ClientObservation.ReadyCheck observation, long now) {
        var state = observation.State;
        var context = ReadyCheckContextFor(observation);
        var (acceptance, reason) = ReadyCheckAcceptanceLocked(state, context);

        ActionAuthorization? authorization = null;
        // A token is minted only when the accept is offered and the state is actionable, so a
        // projection never hands out authorization for a check it shows as unavailable.
        if (acceptance == ReadyCheckAcceptance.Available && context is not null && state.IsActionable) {
            authorization = AuthorizeReadyCheckLocked(session, context, now);
        }

        var view = new ReadyCheckView(context?.CheckID, state.Read.State.Progress(), state.Read.PlayerResponse, acceptance, authorization);
        var affordance = new CapabilityStatus(CommandKind.AcceptReadyCheck, acceptance == ReadyCheckAcceptance.Available, reason);
        // Only Unconfirmed carries an unresolved effect, so the phone keeps warning about a
        // possibly sent answer until that state clears.
        var unresolved = acceptance != ReadyCheckAcceptance.Unconfirmed
            ? Array.Empty<UnresolvedEffect>()
            :
                [new UnresolvedEffect(CommandKind.AcceptReadyCheck, ReadyCheckUnconfirmedText)];
        return new ReadyCheckProjection(view, affordance, unresolved);
    }

    /// <summary>
    /// Remints only when the cached authorization leaves less than <see cref="HostConfiguration.TokenRenewBeforeMs"/>
    /// of life: routine refreshes hand back the *same* unused authorization so its
    /// remaining lifetime stays one thing rather than being reset into a fresh chain on each
    /// screen refresh.
    /// </summary>
    private ActionAuthorization? AuthorizeReadyCheckLocked(Session session, ReadyCheckContext context, long now) {
        // No authorization outside a running host or for an untrusted or unbound session; null
        // leaves the view without a token rather than failing the projection.
        if (_lifecycle != HostLifecycle.Running || session.DeviceID is not { } deviceID || !IsTrustedLocked(deviceID)) {
            return null;
        }
        // An Accept action token authorizes one client effect for one
        // LifecycleID, so it may only be minted from a strict read that is recent enough.
        if (_lastStrictReadAtMs is not { } readAtMs || now - readAtMs > _config.MaxAuthorizingReadAgeMs) {
            return null;
        }
        if (!AccessOpenLocked() || _accessLease is not { } lease) {
            return null;
        }
        // Reuse is scoped to the same session and check id, so a reconnect or a new match always
        // mints its own token.
        var reusable = _tokens.Values.FirstOrDefault(t =>
            !t.Revoked
            && t.Kind == TokenKind.ReadyCheck
            && t.SessionID == session.Id
            && t.ContextID == context.CheckID
            && t.ExpiresAtMs - now > _config.TokenRenewBeforeMs);
        if (reusable is not null) {
            // The reported lifetime is capped at 10000 ms; a token with 25000 ms left is shown as
            // 10000, and one with 4000 ms left as 4000.
            return new ActionAuthorization(reusable.Token, context.CheckID, Math.Min(reusable.ExpiresAtMs - now, 10000L));
        }

        // The token never outlives the access lease: with now 1000, lifetime 30000 and lease
        // deadline 21000, it expires at 21000.
        var expiresAt = Math.Min(now + _config.TokenLifetimeMs, lease.DeadlineMs);
        // A token cut too short by the lease is not minted at all, so the phone is never handed
        // one that would expire before it could be used.
        if (expiresAt - now < _config.MinimumTokenMs) {
            return null;
        }

        var issued = IssueTokenLocked(TokenKind.ReadyCheck, session, context.AccountKey, context.Generation, context.CheckID, expiresAt, null, context);
        // The stamp is republished so ReadyCheckOperationCheck sees the new token among the valid
        // ones.
        PublishStampLocked();
        return new ActionAuthorization(issued.Token, context.CheckID, Math.Min(expiresAt - now, 10000L));
    }

    private void CloseReadyCheckGatesForTokenLocked(string token, string text) {
        // ToList copies the matches first so closing a gate cannot disturb the enumeration of
        // _readyCheckGates.
        foreach (var entry in _readyCheckGates.Values.Where(entry => entry.Token == token).ToList()) {
            entry.Gate.Close(text);
        }
    }

    private void CloseAllReadyCheckGatesLocked(string text) {
        foreach (var entry in _readyCheckGates.Values.ToList()) {
            entry.Gate.Close(text);
        }
    }

    private void CloseStaleReadyCheckGatesLocked(ReadyCheckContext? actionable, string text) {
        foreach (var entry in _readyCheckGates.Values.ToList()) {
            // A gate survives only when account, generation and lifecycle all match the actionable
            // check; no actionable check closes every gate.
            if (actionable is null
                || actionable.AccountKey != entry.Context.AccountKey
                || actionable.Generation != entry.Context.Generation
                || actionable.LifecycleID != entry.Context.LifecycleID) {
                entry.Gate.Close(text);
            }
        }
    }

    private CommandOutcome? ReadyCheckAuthorizationRefusalLocked(TokenRecord token, string deviceID, long now) {
        // A stop in progress is caught through the cancellation source even while _lifecycle still
        // reads Running.
        if (_lifecycle != HostLifecycle.Running || _stopCts.IsCancellationRequested) {
            return CommandOutcome.NotSubmitted(RefusalCode.AuthorizationRevoked, StoppedRefusalText);
        }
        if (!IsTrustedLocked(deviceID)) {
            return CommandOutcome.NotSubmitted(RefusalCode.AuthorizationRevoked, NotPairedRefusalText);
        }
        if (!AccessOpenLocked()) {
            return CommandOutcome.NotSubmitted(RefusalCode.AuthorizationRevoked, AccessLockedRefusalText);
        }
        // Compares the current account against the one the token was issued for; a switch of
        // account between mint and send refuses with AccountChanged.
        if (_accountKey != token.AccountKey) {
            return CommandOutcome.NotSubmitted(RefusalCode.AccountChanged, "The League account changed; nothing was sent.");
        }
        // An expiry exactly at now counts as expired: a token with ExpiresAtMs 5000 is refused at
        // now 5000.
        if (now >= token.ExpiresAtMs) {
            return CommandOutcome.NotSubmitted(RefusalCode.TokenExpired, "Authorization expired before sending; nothing was sent.");
        }
        return null;
    }

    private LiveWriteRefusal? ReadyCheckOperationCheck(TokenRecord token, string deviceID, string sessionID) {
        // Read without _gate from the published stamp, so this check can run during the send path;
        // each field is compared against the token that was minted, not against live host state.
        var stamp = Volatile.Read(ref _stamp);
        if (!stamp.Running) {
            return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, StoppedRefusalText);
        }
        if (!stamp.ValidTokens.Contains(token.Token) || !stamp.AuthenticatedSessions.Contains(sessionID)) {
            return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, "Authorization ended; nothing was sent.");
        }
        if (!stamp.TrustedDevices.Contains(deviceID)) {
            return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, NotPairedRefusalText);
        }
        if (stamp.AccountKey != token.AccountKey || stamp.ClientGeneration != token.Generation) {
            return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, AccountChangedClosedText);
        }
        if (stamp.ReadyCheckID != token.ContextID) {
            return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, MatchChangedClosedText);
        }
        // A missing lease, an unreadable clock or a lease already past its deadline all refuse the
        // same way, so a clock fault never lets a write through.
        if (stamp.AccessDeadlineMs is not { } lease || !_clock.TryNow(out var maintenanceNow) || maintenanceNow >= lease) {
            return new LiveWriteRefusal(RefusalCode.RevokedBeforeSubmission, AccessLockedRefusalText);
        }
        return null;
    }

    private async Task<CommandOutcome> ExecuteReadyCheckAcceptAsync(
        CommandEnvelope envelope,
        string checkID,
        string deviceID,
        string sessionID,
        OperationRef operation) {
        TokenRecord token;
        AdapterContract contract;
        AccountIdentity accountIdentity;
        ReadyCheckContext context;
        // Every check and the serialization slot are taken under one gate, so two acceptances
        // can never both be sent for the same match.
        lock (_gate) {
            // Every refusal below returns before any shared slot is taken, so no cleanup is owed
            // on these paths; only the adds at the end of this block are undone by the outer
            // finally.
            if (!_clock.TryNow(out var now)) {
                return CommandOutcome.NotSubmitted(RefusalCode.AuthorizationRevoked, ClockFaultText);
            }
            if (!_sessions.TryGetValue(sessionID, out var session) || session.DeviceID != deviceID) {
                return CommandOutcome.NotSubmitted(RefusalCode.TokenSessionMismatch, "Accept match only works from the connection that showed the match.");
            }
            if (!_tokens.TryGetValue(envelope.ActionContextToken, out token) || token.Revoked) {
                return CommandOutcome.NotSubmitted(RefusalCode.TokenUnknown, "Authorization is unknown or expired; nothing was sent.");
            }
            if (token.Kind != TokenKind.ReadyCheck || token.Check is null) {
                return CommandOutcome.NotSubmitted(RefusalCode.TokenUnknown, "This authorization isn't for a ready check.");
            }
            if (token.DeviceID != deviceID) {
                return CommandOutcome.NotSubmitted(RefusalCode.TokenDeviceMismatch, "This authorization belongs to another device.");
            }
            if (token.SessionID != sessionID) {
                return CommandOutcome.NotSubmitted(RefusalCode.TokenSessionMismatch, "This authorization belongs to an earlier connection; nothing was sent.");
            }
            if (ReadyCheckAuthorizationRefusalLocked(token, deviceID, now) is { } tokenRefusal) {
                return tokenRefusal;
            }
            context = token.Check;
            if (!string.Equals(checkID, context.CheckID, StringComparison.Ordinal)) {
                return CommandOutcome.NotSubmitted(RefusalCode.ContextChanged, "This is a different match now; nothing was sent.");
            }

            if (_authority.AvailabilityRefusal(CommandKind.AcceptReadyCheck) is { } availabilityRefusal) {
                return CommandOutcome.NotSubmitted(availabilityRefusal.Code, availabilityRefusal.Message);
            }
            if (!_contracts.TryGetValue(CommandKind.AcceptReadyCheck, out contract) || !contract.ApprovedForWrites) {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.CapabilityUnavailable,
                    _contracts.TryGetValue(CommandKind.AcceptReadyCheck, out var c) && c.Reason is { } reason
                        ? reason : ReadyCheckNotAllowedText);
            }
            // The token alone is not enough: the latest observation must still be the same
            // account, client generation and lifecycle, and still actionable, or the match the
            // phone saw is gone.
            if (_lastObservation is not ClientObservation.ReadyCheck ready
                || AccountKey(ready.AccountID) != context.AccountKey
                || ready.ClientGenerationID != context.Generation
                || ready.State.LifecycleID != context.LifecycleID
                || !ready.State.IsActionable) {
                return CommandOutcome.NotSubmitted(RefusalCode.ContextChanged, "The match changed or ended; nothing was sent.");
            }
            if (LedgerRefusalLocked() is { } integrityRefusal) {
                return integrityRefusal;
            }
            // Consumed, in-flight and ledger-recorded intent are all treated as "already sent":
            // any of them means an answer may have reached the client, so the accept is refused
            // rather than risk a second one.
            if (_consumedReadyChecks.IsConsumed(context.LifecycleID)
                || _sendingReadyChecks.Contains(context.LifecycleID)
                || _ledger!.IntentFor(ReadyCheckResource(context)) is not null) {
                return CommandOutcome.NotSubmitted(RefusalCode.PendingUnknown, "An answer for this match was already sent from a phone. It won't be sent again.");
            }
            // The account slot is taken before the lifecycle slot and both are released together
            // in the outer finally; a second accept for the same account returns Busy here without
            // touching _sendingReadyChecks, so its cleanup cannot clear the first caller's
            // entries.
            if (!_executingAccounts.Add(context.AccountKey)) {
                return CommandOutcome.NotSubmitted(RefusalCode.Busy, "Another change for this account is in progress; nothing was sent.");
            }
            _sendingReadyChecks.Add(context.LifecycleID);
            accountIdentity = ready.AccountID;
        }

        // Reserve runs outside _gate; the two slots added above keep a concurrent accept out while
        // the reservation and send are in flight.
        try {
            var (reservation, reservationRefusal) = Reserve(
                ReadyCheckResource(context),
                new IntendedEffect.AcceptReadyCheck(context.GameID),
                operation,
                "Accept match");
            if (reservationRefusal is not null) {
                return reservationRefusal;
            }
            var reserved = reservation!;
            try {
                return await SendReadyCheckAcceptAsync(reserved, token, context, contract, accountIdentity, deviceID, sessionID).ConfigureAwait(false);
            }
            finally {
                // FinishOperation runs only for a reservation that succeeded; a refused
                // reservation returns before this try is entered.
                _authority.FinishOperation(reserved.OperationID);
            }
        }
        finally {
            // Both slots are cleared whatever the send returned or threw, so a failed send never
            // leaves the account Busy or the match stuck in Sending.
            lock (_gate) {
                _executingAccounts.Remove(context.AccountKey);
                _sendingReadyChecks.Remove(context.LifecycleID);
            }
        }
    }
}
