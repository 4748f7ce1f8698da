/*
 * Admits draft commands from a paired device and supplies the checks and recovery-record steps
 * around each live write. ExecuteDraftAsync validates the token and takes a per-account slot under
 * _gate, then hands the payload to its executor outside the lock. After an await,
 * AuthorizationRefusalLocked with afterAwait and FreshStateAsync require a new timed read to still
 * match the token's draft. DraftOperationCheck repeats the key checks against a volatile _stamp
 * snapshot without the lock. Reserve records an intent in the recovery ledger and a marker in
 * _authority before a write; Settle and the Release helpers remove the intent and then clear the
 * marker, with CommitLedger saving each ledger before publishing it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host
{
    public sealed partial class BridgeHost
    {
        /// <summary>
        /// Returns why a token can no longer authorize a draft write, or null when it still can;
        /// callers hold _gate. Host-wide conditions are checked first (stopped, device untrusted,
        /// access locked), then the token itself (account, revoked, expired). With afterAwait set,
        /// revocation-style refusals use RevokedBeforeSubmission and the live observation must also
        /// still match the token.
        /// </summary>
        private CommandOutcome AuthorizationRefusalLocked(TokenRecord token,
            string deviceID, bool afterAwait, long now)
        {
            // The code tells the device whether authorization was lost at admission or only while
            // the command was already under way.
            var revokedCode = afterAwait
                ? RefusalCode.RevokedBeforeSubmission
                : RefusalCode.AuthorizationRevoked;

            // Either signal is enough to refuse, so a stop already requested on _stopCts refuses
            // even while _lifecycle still reads Running.
            if (_lifecycle != HostLifecycle.Running || _stopCts.IsCancellationRequested)
            {
                return CommandOutcome.NotSubmitted(revokedCode, StoppedRefusalText);
            }

            if (!IsTrustedLocked(deviceID))
            {
                return CommandOutcome.NotSubmitted(
                    revokedCode, NotPairedRefusalText);
            }

            if (!AccessOpenLocked())
            {
                return CommandOutcome.NotSubmitted(
                    revokedCode, AccessLockedRefusalText);
            }

            // The token carries the account key current at issue; a different _accountKey refuses
            // as AccountChanged whatever afterAwait is.
            if (_accountKey != token.AccountKey)
            {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.AccountChanged,
                    "The League account changed; nothing was sent.");
            }

            if (token.Revoked)
            {
                // A post-await failure prefers the current account/data refusal
                // when that is truthful; otherwise the revocation is stated
                // plainly instead of being mislabeled.
                if (afterAwait)
                {
                    // Null here means the live context still matches, so the code falls through to
                    // the plain revocation message.
                    var truth = CurrentContextRefusalLocked(token);
                    if (truth != null) return truth;
                }

                return CommandOutcome.NotSubmitted(
                    revokedCode, "Authorization ended; nothing was sent.");
            }

            // Expiry is inclusive: with ExpiresAtMs 10000, a now of 10000 already refuses. The
            // caller supplies now, so every check in one call uses the same clock reading.
            if (now >= token.ExpiresAtMs)
            {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.TokenExpired,
                    "Authorization expired before sending; try again.");
            }

            // ---- post-await-only checks past this point.
            if (!afterAwait) return null;
            // Only after an await must the live observation also still match; a null result means
            // every check passed.
            return CurrentContextRefusalLocked(token);
        }

        /// <summary>
        /// Why the live scan cannot be trusted as this token's context, or
        /// null when it still can. Called under the lock.
        /// </summary>
        private CommandOutcome CurrentContextRefusalLocked(TokenRecord token)
        {
            // A failed or unclassified live read is never treated as "still
            // the same".
            if (!(_lastObservation is ClientObservation.ChampSelect current))
            {
                // NoAccount, OutsideDraft and ReadyCheck count as the draft having ended
                // (ContextChanged). Any other non-draft observation, such as a source error,
                // becomes SourceUnavailable. FreshStateAsync, by contrast, reports NoAccount as
                // AccountChanged.
                return _lastObservation is ClientObservation.NoAccount
                    || _lastObservation is ClientObservation.OutsideDraft
                    || _lastObservation is ClientObservation.ReadyCheck
                    ? CommandOutcome.NotSubmitted(
                        RefusalCode.ContextChanged,
                        "Champion select ended; nothing was sent.")
                    : CommandOutcome.NotSubmitted(
                        RefusalCode.SourceUnavailable,
                        "This PC's latest League read failed; nothing was sent.");
            }

            // The observed account ID is turned into a key with AccountKey before it is compared
            // with the key stored on the token.
            if (AccountKey(current.AccountID) != token.AccountKey)
            {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.AccountChanged,
                    "The League account changed; nothing was sent.");
            }

            var currentDraft = DraftContextFor(current);
            // When DraftContextFor yields no context for this observation, nothing more is refused
            // here; otherwise ContextRefusal compares context IDs.
            return currentDraft == null ? null : ContextRefusal(currentDraft, token);
        }

        /// <summary>
        /// Why a re-observed draft isn't the one a token was issued for, or
        /// null when it matches. Context IDs already bind the account, client
        /// generation, game, and cell, so a matching ID is identity enough;
        /// the wording just gets closer when the pick specifically changed.
        /// </summary>
        private static CommandOutcome ContextRefusal(
            DraftContext current, TokenRecord token)
        {
            // A matching ContextID alone admits the token; the comparisons below only choose the
            // refusal's code and wording.
            if (current.ContextID == token.ContextID) return null;

            if (current.AccountKey != token.AccountKey)
            {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.AccountChanged,
                    "The League account changed; nothing was sent.");
            }

            var issued = token.Draft;
            // The action ID and type still match the issued draft, but the context ID does not, so
            // the wording says the selection changed. A token without Draft, or any other
            // difference, gets the general text below.
            if (issued != null &&
                current.ActionID == issued.ActionID &&
                current.ActionType == issued.ActionType)
            {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.ContextChanged,
                    "Your selection changed in League; nothing was sent. " +
                    "Choose again.");
            }

            return CommandOutcome.NotSubmitted(
                RefusalCode.ContextChanged,
                "The draft changed since this was authorized; nothing was sent.");
        }

        /// <summary>
        /// The last check before an actuator is handed a side.
        /// </summary>
        private LiveWriteRefusal DraftOperationCheck(TokenRecord token, string deviceID)
        {
            // Every check below reads this one local snapshot, so they all judge the same stamp
            // even if _stamp is replaced concurrently. Each refusal uses RevokedBeforeSubmission.
            var stamp = Volatile.Read(ref _stamp);
            if (!stamp.Running)
            {
                return new LiveWriteRefusal(
                    RefusalCode.RevokedBeforeSubmission, StoppedRefusalText);
            }

            // The token string and the session it belongs to must both still be listed in the
            // stamp; dropping either one from the stamp stops the write.
            if (!stamp.ValidTokens.Contains(token.Token) ||
                !stamp.AuthenticatedSessions.Contains(token.SessionID))
            {
                return new LiveWriteRefusal(
                    RefusalCode.RevokedBeforeSubmission,
                    "Authorization ended; nothing was sent.");
            }

            if (!stamp.TrustedDevices.Contains(deviceID))
            {
                return new LiveWriteRefusal(
                    RefusalCode.RevokedBeforeSubmission, NotPairedRefusalText);
            }

            // The client generation is compared as well, so the same account on a different
            // generation still refuses.
            if (stamp.AccountKey != token.AccountKey ||
                stamp.ClientGeneration != token.Generation)
            {
                return new LiveWriteRefusal(
                    RefusalCode.RevokedBeforeSubmission, AccountChangedClosedText);
            }

            if (stamp.ContextID != token.ContextID)
            {
                return new LiveWriteRefusal(
                    RefusalCode.RevokedBeforeSubmission, DraftChangedClosedText);
            }

            // Access lock and clock fault checked after context.
            if (!stamp.AccessDeadlineMs.HasValue ||
                !_clock.TryNow(out var now) || now >= stamp.AccessDeadlineMs.Value)
            {
                // A missing deadline, a failed clock read, or a now at or past the deadline all
                // refuse with the access-locked text.
                return new LiveWriteRefusal(
                    RefusalCode.RevokedBeforeSubmission, AccessLockedRefusalText);
            }

            // Null means the actuator may be handed the side.
            return null;
        }

        /// <summary>
        /// Admits a draft command under _gate and then runs the payload's executor outside the
        /// lock. Admission goes in this order: clock, token lookup, device match,
        /// AuthorizationRefusalLocked, the authority's availability check, an approved adapter
        /// contract, and finally the account slot in _executingAccounts. While one command holds
        /// the slot, a second command for the same account key is refused here as Busy.
        /// </summary>
        private async Task<CommandOutcome> ExecuteDraftAsync(
            CommandEnvelope envelope, string deviceID, OperationRef operation)
        {
            AdapterContract contract;
            TokenRecord? token;
            lock (_gate)
            {
                // A clock fault refuses before anything else; hostNow is the one time used for the
                // expiry check in AuthorizationRefusalLocked.
                if (!_clock.TryNow(out var hostNow))
                {
                    return CommandOutcome.NotSubmitted(
                        RefusalCode.AuthorizationRevoked, ClockFaultText);
                }

                // Revoked tokens, non-draft tokens and tokens without Draft get the same
                // TokenUnknown answer as missing ones.
                if (!_tokens.TryGetValue(envelope.ActionContextToken, out token) ||
                    token.Revoked || token.Kind != TokenKind.Draft ||
                    token.Draft == null)
                {
                    return CommandOutcome.NotSubmitted(
                        RefusalCode.TokenUnknown,
                        "Authorization is unknown or expired; wait for a fresh update.");
                }

                if (token.DeviceID != deviceID)
                {
                    return CommandOutcome.NotSubmitted(
                        RefusalCode.TokenDeviceMismatch,
                        "This authorization belongs to another device.");
                }

                var refused = AuthorizationRefusalLocked(
                    token, deviceID, false, hostNow);
                if (refused != null) return refused;

                var kind = envelope.Payload.Kind;

                // _authority can refuse a payload kind before the contract table is consulted.
                var localRefusal = _authority.AvailabilityRefusal(kind);
                if (localRefusal != null)
                {
                    return CommandOutcome.NotSubmitted(
                        localRefusal.Code, localRefusal.Message);
                }

                // A missing contract and an unapproved one both refuse as CapabilityUnavailable;
                // the message uses the contract's Reason when it has one and the generic text
                // otherwise.
                if (!_contracts.TryGetValue(kind, out contract) ||
                    !contract.ApprovedForWrites)
                {
                    return CommandOutcome.NotSubmitted(
                        RefusalCode.CapabilityUnavailable,
                        _contracts.TryGetValue(kind, out var c) ? c.Reason ??
                            "This action isn't available on this PC."
                        : "This action isn't available on this PC.");
                }

                // A failed Add means the account key is already held, and nothing has been taken
                // that would need releasing.
                if (!_executingAccounts.Add(token.AccountKey))
                {
                    return CommandOutcome.NotSubmitted(
                        RefusalCode.Busy,
                        "Another change for this account is in progress; nothing was sent.");
                }
            }

            // The try begins only after the slot is held, so the finally releases only a slot this
            // call took; returns inside the lock never reach it.
            try
            {
                switch (envelope.Payload)
                {
                    case CommandPayload.CommitAction commit:
                        return await ExecuteCommitAsync(
                            token, deviceID, operation, contract, commit)
                            .ConfigureAwait(false);
                    case CommandPayload.SetSpells spells:
                        return await ExecuteSpellsAsync(
                            token, deviceID, operation, contract, spells)
                            .ConfigureAwait(false);
                    case CommandPayload.ApplyRunes runes:
                        return await ExecuteRunesAsync(
                            token, deviceID, operation, contract,
                            runes.Page).ConfigureAwait(false);
                    // A payload kind with no executor here is refused as TokenUnknown.
                    default:
                        return CommandOutcome.NotSubmitted(
                            RefusalCode.TokenUnknown,
                            "This authorization isn't for a ready check.");
                }
            }
            finally
            {
                // Released under _gate whether the executor returned, refused or threw.
                lock (_gate) { _executingAccounts.Remove(token.AccountKey); }
            }
        }

        /// <summary>
        /// Takes a timed observation bound to _stopCts. A cancellation becomes a SourceError
        /// observation with no sample time, so callers handle a stop as a failed read rather than
        /// an exception.
        /// </summary>
        private async Task<(ClientObservation Observation, long? Sampled)>
            CommandReadAsync()
        {
            try
            {
                return await ObserveAndIngestTimedAsync(_stopCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (new ClientObservation.SourceError(StoppedText), null);
            }
        }

        /// <summary>
        /// A fresh timed read, required to end on this exact draft, account,
        /// and client. A failed or differently-classified read is treated as a
        /// source failure, never as "still the same draft".
        /// </summary>
        private async Task<(FreshRead Read, CommandOutcome Refusal)>
            FreshStateAsync(TokenRecord token)
        {
            // The read runs outside _gate; every comparison against the token happens afterwards
            // under the lock.
            var (observation, sampled) = await CommandReadAsync().ConfigureAwait(false);

            lock (_gate)
            {
                if (observation is ClientObservation.NoAccount)
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.AccountChanged,
                        "No League account is signed in; nothing was sent."));
                }

                if (observation is ClientObservation.OutsideDraft ||
                    observation is ClientObservation.ReadyCheck)
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.ContextChanged,
                        "Champion select ended; nothing was sent."));
                }

                if (!(observation is ClientObservation.ChampSelect current))
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.SourceUnavailable,
                        "This PC couldn't read League; nothing was sent."));
                }

                // Draft is assumed non-null here; ExecuteDraftAsync admits only tokens that have
                // it.
                var issued = token.Draft!;
                if (AccountKey(current.AccountID) != token.AccountKey)
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.AccountChanged,
                        "The League account changed; noth" + "ing was sent."));
                }

                var state = current.State;
                // Generation, game and local cell are compared directly, so an entirely different
                // draft gets this message before ContextRefusal is consulted.
                if (current.ClientGenerationID != token.Generation ||
                    state.GameID != issued.GameID ||
                    state.LocalCellID != issued.LocalCellID)
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.ContextChanged,
                        "This is a different draft now; nothing was sent."));
                }

                var currentDraft = DraftContextFor(current);
                if (currentDraft != null)
                {
                    var contextRefusal = ContextRefusal(currentDraft, token);
                    if (contextRefusal != null)
                    {
                        return (null, contextRefusal);
                    }
                }

                // The read must be younger than MaxAuthorizingReadAgeMs: sampled 5000, now 5800
                // and a maximum of 500 give 800 > 500, which refuses. A missing sample time or a
                // failed clock read also refuses.
                if (sampled == null ||
                    _clock.TryNow(out var now) == false ||
                    now - sampled.Value > _config.MaxAuthorizingReadAgeMs)
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.SourceUnavailable,
                        "League answered too slowly to be sure of the draft; " +
                        "nothing was sent."));
                }

                return (new FreshRead(state, current.AccountID, sampled.Value), null);
            }
        }

        /// <summary>
        /// Gives the absolute time by which a write must be done in this phase: StartedAt +
        /// remaining - TokenSafetyMarginMs. For example, StartedAt 100000, remaining 30000 and a
        /// margin of 2000 give 128000. The result is null for an infinite phase or for a missing or
        /// out-of-range timer, and PermitLeaseLocked then uses only the token and access deadlines.
        /// </summary>
        private long? PhaseDeadline(FreshRead read)
        {
            if (read.State.IsInfinite ||
                read.State.RemainingMs is not long remaining ||
                !WireLimits.IsValid(
                    remaining, WireLimits.MaxPhaseMs))
            {
                return null;
            }

            return read.StartedAt + remaining -
                _config.TokenSafetyMarginMs;
        }

        /// <summary>
        /// Called with the lock held immediately before a live-write actuator
        /// runs. Rules out reserving one turn into a pick that had only a
        /// second left when the reservation was taken.
        /// </summary>
        private CommandOutcome PhaseDeadlineRefusalLocked(FreshRead read)
        {
            // An infinite phase is never refused by timer.
            if (read.State.IsInfinite) return null;

            // Unlike PhaseDeadline, which treats this as unbounded, a missing or out-of-range
            // timer refuses here.
            if (read.State.RemainingMs is not long remaining ||
                !WireLimits.IsValid(
                    remaining, WireLimits.MaxPhaseMs))
            {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.SourceUnavailable,
                    "League didn't report a usable timer; nothing was sent.");
            }

            var deadline = read.StartedAt + remaining - _config.TokenSafetyMarginMs;
            // With the PhaseDeadline example, a now of 128000 or later, or a failed clock read,
            // refuses as TokenExpired.
            if (!_clock.TryNow(out var now) || now >= deadline)
            {
                return CommandOutcome.NotSubmitted(
                    RefusalCode.TokenExpired,
                    "The draft timer ran out before sending; nothing was sent.");
            }

            return null;
        }

        /// <summary>
        /// Reserving requires a readable ledger.
        /// </summary>
        private CommandOutcome LedgerRefusalLocked()
        {
            // A null _ledger means the recovery record couldn't be read, and no reservation may be
            // taken without it.
            if (_ledger != null) return null;

            return CommandOutcome.NotSubmitted(
                RefusalCode.RecoveryStoreUnavailable, RecordUnsafeText);
        }

        /// <summary>
        /// Persists a changed ledger, then publishes it unless the ledger
        /// changed meanwhile.
        /// </summary>
        private bool CommitLedger(Func<RecoveryLedger, RecoveryLedger> change, out string problem)
        {
            // _persistGate lets only one commit run at a time, so saves go to storage in order.
            // _gate is held only while reading the ledger and while publishing it, never during
            // SaveLedger. The change function runs under _gate; an ArgumentException or a null
            // result refuses without saving anything.
            lock (_persistGate)
            {
                RecoveryLedger committed;
                RecoveryLedger next;
                lock (_gate)
                {
                    if (_ledger == null)
                    {
                        problem = _ledgerProblem ?? "the recovery record isn't readable";
                        return false;
                    }

                    committed = _ledger;
                    try
                    {
                        next = change(committed);
                    }
                    catch (ArgumentException failure)
                    {
                        problem = failure.Message;
                        return false;
                    }

                    if (next == null)
                    {
                        problem = "the recovery record can't hold this change";
                        return false;
                    }
                }

                // Returning the same instance means there is nothing to save, so the commit
                // succeeds without touching storage.
                if (ReferenceEquals(next, committed))
                {
                    problem = null;
                    return true;
                }

                // Persist before publishing.
                try
                {
                    // Saving first means the in-memory ledger never shows a state that isn't on
                    // disk.
                    _persistence.SaveLedger(next);
                }
                catch (HostPersistenceException failure)
                {
                    // The save failure's detail is also kept in _storeProblem.
                    lock (_gate) { _storeProblem = failure.Detail; }
                    problem = failure.Detail;
                    return false;
                }

                lock (_gate)
                {
                    // If another writer replaced _ledger after the snapshot, this commit reports
                    // failure and keeps that writer's ledger in memory, even though next was
                    // already saved.
                    if (!ReferenceEquals(_ledger, committed))
                    {
                        problem = "the recovery record changed meanwhile";
                        return false;
                    }

                    _ledger = next;
                }

                problem = null;
                return true;
            }
        }

        private bool CommitLedger(Func<RecoveryLedger, RecoveryLedger> change)
            => CommitLedger(change, out _);

        /// <summary>
        /// Reserves a resource for one live write in three steps. Under _gate it checks that the
        /// ledger is readable, that the resource has no open intent, and that there is room. It
        /// then begins a marker in _authority keyed by the operation, and persists a Reserved
        /// intent. The returned intent ID and marker key are what Settle and the Release helpers
        /// use.
        /// </summary>
        private (Reservation Reservation, CommandOutcome Refusal) Reserve(
            ResourceKey resource, IntendedEffect effect,
            OperationRef operation, string note)
        {
            lock (_gate)
            {
                var refusal = LedgerRefusalLocked();
                if (refusal != null) return (null, refusal);

                // Only one unresolved intent per resource: a second change is refused as
                // PendingUnknown until the earlier one is settled.
                if (_ledger!.IntentFor(resource) != null)
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.PendingUnknown,
                        "An earlier change to this is still unconfirmed."));
                }

                if (_ledger.IsFull)
                {
                    return (null, CommandOutcome.NotSubmitted(
                        RefusalCode.RecoveryStoreFull,
                        "Too many unresolved changes; resolve them on this PC."));
                }
            }

            // The intent ID is random each time, while the marker key is derived from the
            // operation, so the same operation always maps to the same marker.
            var intentID = ProtocolBytes.RandomIdentifier();
            var markerKey = LiveWriteAuthority.OperationID(operation);

            // The marker is inserted before the ledger commit and cleared
            // again if that commit fails.
            var reserved = _authority.BeginOperation(
                new LiveWriteMarker(markerKey, intentID, effect));
            if (reserved != null)
            {
                return (null, CommandOutcome.NotSubmitted(reserved.Code, reserved.Message));
            }

            // The record's time comes from _wallClock, separate from the _clock used for
            // deadlines.
            var intent = new RecoveryIntent(
                intentID, resource, operation, effect,
                RecoveryIntentStatus.Reserved, _wallClock(), note);

            var saved = CommitLedger(ledger => ledger.Adding(intent));
            if (!saved)
            {
                // Persisting failed, so the marker is cleared as proven unsubmitted and finished,
                // and no state from the failed reservation is left behind.
                _authority.Clear(markerKey, new LiveWriteClearance.ProvenNoSubmission());
                _authority.FinishOperation(markerKey);
                return (null, CommandOutcome.NotSubmitted(
                    RefusalCode.RecoveryStoreUnavailable, RecordUnsafeText));
            }

            return (new Reservation(intentID, markerKey), null);
        }

        /// <summary>
        /// Rewrites an intent's status to Unknown with the given note. A missing intent leaves the
        /// ledger unchanged, which CommitLedger reports as success without saving.
        /// </summary>
        private bool MarkUnknown(string intentID, string note)
        {
            return CommitLedger(ledger =>
            {
                var current = ledger.IntentWithID(intentID);
                return current == null
                    ? ledger
                    : ledger.Replacing(current with
                    {
                        Status = RecoveryIntentStatus.Unknown,
                        Note = note
                    });
            });
        }

        /// <summary>
        /// Removes an intent, optionally records rune ownership for a scope, commits, and then
        /// clears the matching marker in _authority. The operation is read under _gate before the
        /// commit because the intent is gone afterwards. If the commit fails, it returns false and
        /// the marker is left in place.
        /// </summary>
        private bool Settle(string intentID, SettlementEvidence evidence,
            (string Scope, RuneOwnership Ownership)? ownership = null)
        {
            OperationRef operation;
            lock (_gate)
            {
                operation = _ledger?.IntentWithID(intentID)?.Operation;
            }

            var saved = CommitLedger(ledger =>
            {
                // A null from Removing is treated as nothing to remove, and ownership can still be
                // recorded.
                var cleared = ledger.Removing(intentID) ?? ledger;
                return ownership.HasValue
                    ? cleared.WithOwnership(ownership.Value.Scope, ownership.Value.Ownership)
                    : cleared;
            });

            if (!saved) return false;

            // Persisted removal first, then memory clearance.
            if (operation != null &&
                Clearance(evidence) is LiveWriteClearance clearance)
            {
                _authority.Clear(
                    LiveWriteAuthority.OperationID(operation), clearance);
            }

            return true;
        }

        /// <summary>
        /// Builds an Unknown outcome from the observed text plus a note that the result couldn't be
        /// recorded and stays blocked.
        /// </summary>
        private static CommandOutcome Unsaved(string observed) =>
            CommandOutcome.Unknown(
                observed + " This PC couldn't save that to its recovery " +
                "record, so this stays blocked until it's resolved on this PC.");

        /// <summary>
        /// Settles with Authoritative evidence and always answers Rejected; the blocked note is
        /// added only when the settle couldn't be saved.
        /// </summary>
        private CommandOutcome SettledRefusal(string intentID, string text)
        {
            var saved = Settle(intentID, SettlementEvidence.Authoritative);
            return saved
                ? CommandOutcome.Rejected(text)
                : CommandOutcome.Rejected(
                    text + " This PC couldn't update its recovery record, " +
                    "so this stays blocked until it's resolved on this PC.");
        }

        /// <summary>
        /// Settles the reservation as proven unsubmitted and then picks the refusal. An Expired
        /// permit gives TokenExpired. Otherwise any ClosedReason gives RevokedBeforeSubmission,
        /// with that reason as the message. Failing both, the caller's code and message are used,
        /// and UnsavedNote is appended if the settle failed.
        /// </summary>
        private CommandOutcome ReleaseUnsent(Reservation reservation, LiveWritePermit permit,
            RefusalCode code, string message)
        {
            var saved = Settle(reservation.IntentID, SettlementEvidence.ProvenNoSubmission);
            var status = permit.State;

            var executionFault = permit.ClosedReason;
            var releasedCode = status == LiveWritePermitState.Expired
                ? RefusalCode.TokenExpired
                : executionFault != null
                    ? RefusalCode.RevokedBeforeSubmission
                    : code;

            return CommandOutcome.NotSubmitted(
                releasedCode,
                (executionFault ?? message) + (saved ? "" : UnsavedNote));
        }

        /// <summary>
        /// The same release for when no permit was issued: the caller's code and message are kept
        /// as given.
        /// </summary>
        private CommandOutcome ReleaseWithoutPermit(
            Reservation reservation, RefusalCode code, string message)
        {
            var saved = Settle(reservation.IntentID, SettlementEvidence.ProvenNoSubmission);
            return CommandOutcome.NotSubmitted(
                code, message + (saved ? "" : UnsavedNote));
        }

        /// <summary>
        /// Bounded by the earliest of the token's expiry, the access deadline,
        /// and the phase deadline; null while access is locked.
        /// </summary>
        private HostLease? PermitLeaseLocked(long tokenExpiresAtMs, long? phaseDeadline)
        {
            // No lease while there is no access lease or access is not open, so a locked host
            // never grants a permit.
            if (_accessLease is not { } access || !AccessOpenLocked())
            {
                return null;
            }

            // For example, token expiry 50000, access deadline 45000 and phase deadline 48000 give
            // a lease ending at 45000.
            var deadline = Math.Min(tokenExpiresAtMs, access.DeadlineMs);
            if (phaseDeadline is { } phase)
            {
                deadline = Math.Min(deadline, phase);
            }

            return _clock.Lease(deadline);
        }
    }
}
