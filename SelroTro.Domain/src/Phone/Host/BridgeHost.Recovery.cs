/*
 * Sends a ready-check accept through a live write permit, then classifies League's answer by
 * reading the client state back. It also settles or retires ready-check recovery intents from
 * observations, provides manual recovery administration (resolving intents and shared markers,
 * releasing or rebaselining rune ownership, reloading unreadable records), runs one poll cycle,
 * and issues and revokes tokens. Shared state is read and changed under `_gate`. Awaited client
 * and ledger work runs outside that lock, and the state is checked again afterwards, because it
 * may have changed during the await. Persistence-reload methods take `_persistGate` before
 * `_gate`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Phone.Protocol;
using System.Text.Json;
using System.Security.Cryptography;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    // ------------------------------------------------------------------
    // Ready-check accept
    // ------------------------------------------------------------------

    private async Task<CommandOutcome> SendReadyCheckAcceptAsync(Reservation reserved, TokenRecord token, ReadyCheckContext context, AdapterContract contract, AccountIdentity account, string deviceID, string sessionID)
    {
        LiveWritePermit permit = null;
        bool accessOpen = false;
        // A fresh key for this send's gate entry, so the `finally` block removes exactly this
        // entry even if other sends for the same token are registered.
        Guid gateID = Guid.NewGuid();
        lock (_gate)
        {
            // A missing lease means no permit is created, and the method refuses below without
            // contacting the client.
            HostLease? lease = PermitLeaseLocked(token.ExpiresAtMs, null);
            if (lease.HasValue)
            {
                // The lambda defers `ReadyCheckOperationCheck`, so it reads the token and session
                // state whenever the authority invokes it, not at this moment.
                permit = _authority.Permit(reserved.OperationID, CommandKind.AcceptReadyCheck, lease, context.Generation, () => ReadyCheckOperationCheck(token, deviceID, sessionID));
                // The permit is closed here rather than dropped. This lets the ordinary send and
                // release path below handle it through the permit's state.
                if (token.Revoked)
                {
                    permit.Close("Authorization ended; nothing was sent.");
                }
                else if (_check?.CheckID != context.CheckID
                    || !(_lastObservation is ClientObservation.ReadyCheck readyCheck && readyCheck.State is { IsActionable: true }))
                {
                    // Closes the permit when the tracked check ID no longer matches the context,
                    // or when the last observation is not an actionable ready check.
                    permit.Close(MatchChangedClosedText);
                }
                // Registering the permit under the token lets `RevokeTokenLocked`, through
                // `CloseReadyCheckGatesForTokenLocked`, close it while the send is awaiting.
                _readyCheckGates[gateID] = new ReadyCheckGateEntry(permit, sessionID, deviceID, token.Token, context);
                PushSnapshotsLocked();
            }
            else
            {
                accessOpen = AccessOpenLocked();
            }
        }

        if (permit == null)
        {
            // With access still open, the missing lease is blamed on token expiry. Otherwise
            // access itself is locked, and the refusal is reported as revoked before submission.
            return accessOpen
                ? ReleaseWithoutPermit(reserved, RefusalCode.TokenExpired, "Authorization expired before sending; nothing was sent.")
                : ReleaseWithoutPermit(reserved, RefusalCode.RevokedBeforeSubmission, AccessLockedRefusalText);
        }

        var expectation = new ReadyCheckExpectation(account, context.Generation, context.LifecycleID, context.GameID);
        WriteAttempt attempt;
        try
        {
            // Awaited outside `_gate`, so a revocation can take the lock and close the permit
            // while the request is in progress.
            attempt = await _client.AcceptReadyCheckAsync(expectation, permit).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The permit's state decides what a thrown error means. Before `Begun`, nothing left
            // this PC. After it, the request may have gone out, so it is recorded as sent with a
            // lost response.
            attempt = permit.State != LiveWritePermitState.Begun
                ? new WriteAttempt.NotSubmitted(RefusalCode.SourceUnavailable, "This PC couldn't prepare the League request; nothing was sent.")
                : new WriteAttempt.Sent(new WriteResponse.Lost(UnexpectedWriteErrorText));
        }
        finally
        {
            lock (_gate)
            {
                // Runs on every path, so a later revocation no longer tries to close this finished
                // permit.
                _readyCheckGates.Remove(gateID);
            }
        }

        // A `NotSubmitted` result is released as unsent only if the permit never began. A
        // `NotSubmitted` after `Begun` falls through to the consumed-and-unknown path below.
        if (attempt is WriteAttempt.NotSubmitted notSubmitted && permit.State != LiveWritePermitState.Begun)
        {
            return ReleaseUnsent(reserved, permit, notSubmitted.Code, notSubmitted.Message);
        }

        lock (_gate)
        {
            // From this point a send may have happened, so the lifecycle is marked consumed. This
            // keeps the "won't be sent again" promise.
            _consumedReadyChecks.MarkConsumed(context.LifecycleID);
        }

        if (attempt is WriteAttempt.Sent sent)
        {
            return await ClassifyReadyCheckAcceptAsync(sent.Response, context, reserved.IntentID, contract).ConfigureAwait(false);
        }

        // Reached for a `NotSubmitted` result after the permit began, or for any other attempt
        // kind that is not `Sent`.
        bool saved = MarkUnknown(reserved.IntentID, "The request may have started.");
        return CommandOutcome.Unknown("your response may have reached League; it won't be sent again." + (saved ? "" : UnsavedNote));
    }

    /// <summary>
    /// Decides what an observation says about the ready check described by the context. Only the
    /// context's account key, generation, lifecycle ID and game ID are read.
    /// </summary>
    private ReadyCheckEvidence ReadyCheckEvidenceLocked(ClientObservation observation, ReadyCheckContext context)
    {
        switch (observation)
        {
            // A superseded ready-check read cannot be tied to any lifecycle. This case is checked
            // first so the matching case below never sees it.
            case ClientObservation.ReadyCheck { State.IsSuperseded: true }:
                return ReadyCheckEvidence.Unattributable;
            case ClientObservation.ReadyCheck readyCheck
                when AccountKey(readyCheck.AccountID) == context.AccountKey
                    && readyCheck.ClientGenerationID == context.Generation
                    && readyCheck.State.LifecycleID == context.LifecycleID:
                return readyCheck.State.Read.PlayerResponse switch
                {
                    ReadyCheckResponse.Accepted => ReadyCheckEvidence.Accepted,
                    ReadyCheckResponse.Declined => ReadyCheckEvidence.Declined,
                    _ => ReadyCheckEvidence.Waiting,
                };
            // Champion select for the same account, generation and positive game ID counts as
            // accepted. If the context's game ID is null or 0, this case never matches, and the
            // observation falls through to the account check.
            case ClientObservation.ChampSelect champSelect
                when AccountKey(champSelect.AccountID) == context.AccountKey
                    && champSelect.ClientGenerationID == context.Generation
                    && context.GameID is > 0L
                    && context.GameID == champSelect.State.GameID:
                return ReadyCheckEvidence.Accepted;
        }

        AccountIdentity account = observation.Account;
        // Anything that did not match above but belongs to the same account means the tracked
        // check is gone, for example a ready check with a different lifecycle ID. A missing or
        // different account proves nothing.
        if (account == null || AccountKey(account) != context.AccountKey)
        {
            return ReadyCheckEvidence.Unattributable;
        }
        return ReadyCheckEvidence.Ended;
    }

    private async Task<ReadyCheckEvidence> ReadyCheckConfirmationAsync(ReadyCheckContext context)
    {
        // The readback is awaited outside the lock. `_lastObservation` is then consulted under
        // `_gate`.
        ClientObservation readback = await ReadbackAsync().ConfigureAwait(false);
        lock (_gate)
        {
            // A superseded readback yields no evidence of its own. In that case, the last stored
            // observation still wins if it already showed the accept.
            if (readback is ClientObservation.ReadyCheck { State.IsSuperseded: true }
                && _lastObservation != null
                && ReadyCheckEvidenceLocked(_lastObservation, context) == ReadyCheckEvidence.Accepted)
            {
                return ReadyCheckEvidence.Accepted;
            }
            return ReadyCheckEvidenceLocked(readback, context);
        }
    }

    /// <summary>
    /// Maps the client's write response to a command outcome. An accept or refusal is only trusted
    /// after a readback. `Settle` and `MarkUnknown` return whether the ledger was saved; when it
    /// was not, the outcome carries the unsaved wording.
    /// </summary>
    private async Task<CommandOutcome> ClassifyReadyCheckAcceptAsync(WriteResponse response, ReadyCheckContext context, string intentID, AdapterContract contract)
    {
        switch (response)
        {
            case WriteResponse.Accepted:
            {
                switch (await ReadyCheckConfirmationAsync(context).ConfigureAwait(false))
                {
                    case ReadyCheckEvidence.Accepted:
                        return Settle(intentID, SettlementEvidence.Authoritative, null) ? CommandOutcome.Observed(ReadyCheckAcceptedText) : Unsaved(ReadyCheckAcceptedText);
                    case ReadyCheckEvidence.Declined:
                        // League took the request, but the readback shows a decline, so the
                        // outcome is `Superseded` rather than a failure.
                        return Settle(intentID, SettlementEvidence.Authoritative, null) ? CommandOutcome.Superseded(ReadyCheckDeclinedText) : Unsaved(ReadyCheckDeclinedText);
                    case ReadyCheckEvidence.Waiting:
                    {
                        // The readback still shows no response, so the intent stays open as
                        // unknown for reconciliation. The command is reported as `Submitted`.
                        bool saved = MarkUnknown(intentID, "League received the request but hasn't shown your response yet.");
                        return CommandOutcome.Submitted("League received the request and hasn't shown your response yet." + (saved ? "" : UnsavedNote));
                    }
                    default:
                    {
                        bool saved = MarkUnknown(intentID, "League's state couldn't be checked against this match.");
                        return CommandOutcome.Unknown("League's answer couldn't be checked against this match." + (saved ? "" : UnsavedNote));
                    }
                }
            }
            case WriteResponse.Refused refused:
            {
                // Without a verified refusal contract, a refusal status is not proof that nothing
                // changed. The intent is left unknown, and no readback is done.
                if (!contract.RefusalsAreDefinitive)
                {
                    bool unverifiedSaved = MarkUnknown(intentID, $"League answered {refused.Status} without a verified refusal contract.");
                    return CommandOutcome.Unknown($"League answered {refused.Status}; your response isn't confirmed." + (unverifiedSaved ? "" : UnsavedNote));
                }
                switch (await ReadyCheckConfirmationAsync(context).ConfigureAwait(false))
                {
                    // An observed accept overrides the refusal, because the read state is
                    // authoritative.
                    case ReadyCheckEvidence.Accepted:
                        return Settle(intentID, SettlementEvidence.Authoritative, null) ? CommandOutcome.Observed(ReadyCheckAcceptedText) : Unsaved(ReadyCheckAcceptedText);
                    // The ready check is still open with no response, so the refusal is believed
                    // and settled as final.
                    case ReadyCheckEvidence.Waiting:
                        return SettledRefusal(intentID, $"{refused.Message} ({refused.Status})");
                    // `Declined`, `Ended` and `Unattributable` readbacks after a refusal all land
                    // here as unknown.
                    default:
                    {
                        bool saved = MarkUnknown(intentID, $"League answered {refused.Status}; the match changed before it could be checked.");
                        return CommandOutcome.Unknown($"League answered {refused.Status}; your response isn't confirmed." + (saved ? "" : UnsavedNote));
                    }
                }
            }
            case WriteResponse.Lost lost:
            {
                bool saved = MarkUnknown(intentID, lost.Detail);
                return CommandOutcome.Unknown("League didn't answer; your response isn't confirmed." + (saved ? "" : UnsavedNote));
            }
            default:
            {
                bool saved = MarkUnknown(intentID, "League's answer couldn't be read.");
                return CommandOutcome.Unknown("League didn't answer; your response isn't confirmed." + (saved ? "" : UnsavedNote));
            }
        }
    }

    /// <summary>
    /// Returns null when nothing should happen yet. Otherwise returns the intent, a deferred settle
    /// action, an outcome factory, and a flag that is true only when the check ended unresolved.
    /// Settling is returned as delegates, so the caller runs it.
    /// </summary>
    private (RecoveryIntent, Func<bool>, Func<CommandOutcome>, bool)? ReadyCheckReconcileLocked(RecoveryIntent intent, ResourceKey.ReadyCheck resource, IntendedEffect.AcceptReadyCheck effect, ClientObservation observation)
    {
        // A live send for the same lifecycle is in progress, so reconciling now could settle the
        // intent before that send finishes.
        if (_sendingReadyChecks.Contains(resource.LifecycleID))
        {
            return null;
        }
        var context = new ReadyCheckContext(resource.AccountKey, resource.ClientGeneration, resource.LifecycleID, "", effect.GameID);
        string id = intent.Id;
        Func<bool> settle = () => Settle(id, SettlementEvidence.Authoritative, null);
        switch (ReadyCheckEvidenceLocked(observation, context))
        {
            case ReadyCheckEvidence.Accepted:
                return (intent, settle, new Func<CommandOutcome>(() => CommandOutcome.Observed(ReadyCheckAcceptedText)), false);
            case ReadyCheckEvidence.Declined:
                return (intent, settle, new Func<CommandOutcome>(() => CommandOutcome.Superseded(ReadyCheckDeclinedText)), false);
            case ReadyCheckEvidence.Ended:
                // An ended check is retired with `RetiredUnknown` rather than `Authoritative`,
                // because the player's response was never seen.
                Func<bool> retire = () => Settle(id, SettlementEvidence.RetiredUnknown, null);
                return (intent, retire, new Func<CommandOutcome>(() => CommandOutcome.Unknown("the ready check ended or couldn't be followed before League showed your response. Check League on this PC.")), true);
            // `Waiting` and `Unattributable` leave the intent open for a later cycle.
            default:
                return null;
        }
    }

    // ------------------------------------------------------------------
    // Recovery administration
    // ------------------------------------------------------------------

    /// <summary>Whether a rune change is still unconfirmed (or the recovery record is unreadable).</summary>
    public bool HasUnconfirmedRuneChange
    {
        get { lock (_gate) { return HasUnconfirmedRuneChangeLocked(); } }
    }

    private bool HasUnconfirmedRuneChangeLocked()
    {
        // An unreadable ledger (null) counts as unconfirmed, as does any pending `Runes` intent.
        // Only when neither holds is the authority's own flag used.
        if (_ledger == null || _ledger.Intents.Any(i => i.Resource is ResourceKey.Runes))
        {
            return true;
        }
        return _authority.HasUnconfirmedRuneChange;
    }

    private static string IntentTitleLocked(RecoveryIntent intent) => LiveActionPreferences.Title(intent.Resource.Kind);

    /// <summary>
    /// Removes a recovery intent on the user's word and clears its shared authority marker. Returns
    /// null on success, or the reason it could not finish.
    /// </summary>
    public RecoveryAdministrationError ResolveIntentManually(string id, DateTimeOffset? userCheckedLeagueAt = null)
    {
        ArgumentNullException.ThrowIfNull(id);
        RecoveryIntent intent;
        lock (_gate)
        {
            if (_ledger == null)
            {
                // `_ledgerProblem` supplies the detail when present. Otherwise a generic message
                // is used.
                return RecoveryAdministrationError.PersistenceFailed(_ledgerProblem ?? "the recovery record isn't readable");
            }
            intent = _ledger.IntentWithID(id);
            if (intent == null)
            {
                return RecoveryAdministrationError.AlreadyResolved;
            }
        }

        string operationID = LiveWriteAuthority.OperationID(intent.Operation);
        // An operation still in flight is refused, so that a manual resolution cannot race a live
        // write.
        if (_authority.InFlightOperationIDs.Contains(operationID))
        {
            return RecoveryAdministrationError.ChangePending;
        }

        if (!CommitLedger(ledger =>
            {
                // Re-checked inside the commit because the intent may have been removed since the
                // snapshot above. Returning null gives no new ledger.
                if (ledger.IntentWithID(id) == null)
                {
                    return null;
                }
                RecoveryLedger next = ledger.Removing(id);
                // Resolving a rune intent latches that account's ownership as `ManualResolution`.
                // When the account has no ownership record, an empty one is created first.
                if (intent.Resource is ResourceKey.Runes runes)
                {
                    RuneOwnership ownership = next.OwnershipFor(runes.AccountKey) ?? new RuneOwnership(null, null, null, null, null);
                    next = next.WithOwnership(runes.AccountKey, ownership with { Latched = LatchReason.ManualResolution });
                }
                return next;
            }, out string problem))
        {
            lock (_gate)
            {
                // The ledger is re-read after the failed commit, so a concurrent removal is
                // reported as `AlreadyResolved` rather than as a save failure.
                if (_ledger?.IntentWithID(id) == null)
                {
                    return RecoveryAdministrationError.AlreadyResolved;
                }
            }
            return RecoveryAdministrationError.PersistenceFailed(problem ?? "unknown error");
        }

        // The ledger change is already saved at this point. The notification and refresh therefore
        // run even if clearing the shared marker fails, and that failure is only reported at the
        // end.
        bool cleared = _authority.Clear(operationID, new LiveWriteClearance.ManualSelfAttested(userCheckedLeagueAt ?? _wallClock()));
        Notify(CommandOutcome.Unknown("resolved manually on this PC."), intent.Operation, false);
        AfterRecoveryChange();
        if (!cleared)
        {
            return RecoveryAdministrationError.PersistenceFailed(SharedClearUnsavedText);
        }
        return null;
    }

    /// <summary>
    /// Clears a shared unfinished-action marker by operation ID. If a readable ledger still holds
    /// an intent for that operation, the full manual resolution is used instead, which removes the
    /// intent and clears the marker.
    /// </summary>
    public RecoveryAdministrationError AcknowledgeSharedMarker(string operationID, DateTimeOffset? userCheckedLeagueAt = null)
    {
        ArgumentNullException.ThrowIfNull(operationID);
        if (_authority.InFlightOperationIDs.Contains(operationID))
        {
            return RecoveryAdministrationError.ChangePending;
        }

        RecoveryIntent intent;
        lock (_gate)
        {
            intent = _ledger?.Intents.FirstOrDefault(i => LiveWriteAuthority.OperationID(i.Operation) == operationID);
        }
        if (intent != null)
        {
            return ResolveIntentManually(intent.Id, userCheckedLeagueAt);
        }

        // Reached when no ledger intent matches, including when the ledger is unreadable. Only the
        // shared marker is cleared.
        if (!_authority.Clear(operationID, new LiveWriteClearance.ManualSelfAttested(userCheckedLeagueAt ?? _wallClock())))
        {
            return RecoveryAdministrationError.PersistenceFailed("the shared unfinished-action record couldn't be saved");
        }
        AfterRecoveryChange();
        return null;
    }

    public RecoveryAdministrationError ReleaseRuneOwnership(string accountKey)
    {
        ArgumentNullException.ThrowIfNull(accountKey);
        // Unconditionally replaces the account's ownership with an all-null record, without
        // checking for pending rune intents.
        if (!CommitLedger(ledger => ledger.WithOwnership(accountKey, new RuneOwnership(null, null, null, null, null)), out string problem))
        {
            return RecoveryAdministrationError.PersistenceFailed(problem ?? "unknown error");
        }
        AfterRecoveryChange();
        return null;
    }

    /// <summary>
    /// Refreshes recorded rune-page ownership from the live page list for the current account. If
    /// the owned page is gone or not editable, ownership is reset to empty.
    /// </summary>
    public async Task<RecoveryAdministrationError> RebaselineRuneOwnershipAsync(string accountKey)
    {
        ArgumentNullException.ThrowIfNull(accountKey);
        AccountIdentity identity;
        RuneOwnership before;
        lock (_gate)
        {
            if (accountKey != _accountKey || _account == null)
            {
                return RecoveryAdministrationError.NotCurrentAccount;
            }
            if (_ledger == null)
            {
                return RecoveryAdministrationError.PersistenceFailed(_ledgerProblem ?? "the recovery record isn't readable");
            }
            if (_ledger.IntentFor(new ResourceKey.Runes(accountKey)) != null)
            {
                return RecoveryAdministrationError.ChangePending;
            }
            identity = _account;
            before = _ledger.OwnershipFor(accountKey);
        }

        // With no owned page ID, there is nothing to compare, so the method falls back to a plain
        // release.
        if (before?.PageID is not long pageID)
        {
            return ReleaseRuneOwnership(accountKey);
        }

        RunePagesRead read = await ListRunePagesAsync(identity).ConfigureAwait(false);
        RuneOwnership replacement;
        lock (_gate)
        {
            // Every precondition is checked again after the await. The account is compared by
            // `StableID`, because the account may have switched during the read.
            if (accountKey != _accountKey || _account?.StableID != identity.StableID)
            {
                return RecoveryAdministrationError.NotCurrentAccount;
            }
            if (_ledger == null)
            {
                return RecoveryAdministrationError.PersistenceFailed(_ledgerProblem ?? "the recovery record isn't readable");
            }
            if (_ledger.IntentFor(new ResourceKey.Runes(accountKey)) != null)
            {
                return RecoveryAdministrationError.ChangePending;
            }
            // `RuneOwnership` is a record, so `!=` compares by value. Any change to the ownership
            // during the read aborts the rebaseline.
            if (_ledger.OwnershipFor(accountKey) != before)
            {
                return RecoveryAdministrationError.ChangedMeanwhile;
            }
            if (read is not RunePagesRead.Pages pages)
            {
                return RecoveryAdministrationError.ReadFailed;
            }
            RunePageRecord record = pages.Records.FirstOrDefault(p => p.Id == pageID && p.IsEditable);
            // For example, if page 42 is still listed and editable, the kept name or else the
            // page's name is recorded, with its current content and the last two fields cleared.
            // If page 42 is missing, ownership is emptied.
            replacement = record == null
                ? new RuneOwnership(null, null, null, null, null)
                : new RuneOwnership(pageID, before.PageName ?? record.Name, record.Content, null, null);
        }

        if (!CommitLedger(ledger =>
            {
                // Checked again inside the commit, so a change made between the lock above and the
                // write is not overwritten.
                if (ledger.OwnershipFor(accountKey) != before || ledger.IntentFor(new ResourceKey.Runes(accountKey)) != null)
                {
                    return null;
                }
                return ledger.WithOwnership(accountKey, replacement);
            }, out string problem))
        {
            lock (_gate)
            {
                if (_ledger != null && _ledger.OwnershipFor(accountKey) != before)
                {
                    return RecoveryAdministrationError.ChangedMeanwhile;
                }
            }
            return RecoveryAdministrationError.PersistenceFailed(problem ?? "unknown error");
        }
        AfterRecoveryChange();
        return null;
    }

    /// <summary>
    /// Acts only while the ledger is unreadable. It sets the unreadable ledger aside, reloads, and
    /// fails if the reload is still unreadable. `_persistGate` is held throughout, so no other
    /// persistence work interleaves.
    /// </summary>
    public RecoveryAdministrationError PreserveUnreadableLedgerAndReload()
    {
        lock (_persistGate)
        {
            lock (_gate)
            {
                if (_ledger != null)
                {
                    return RecoveryAdministrationError.AlreadyResolved;
                }
            }
            if (_recovery == null)
            {
                return RecoveryAdministrationError.PersistenceFailed(NoRecoveryPortText);
            }
            try
            {
                _recovery.PreserveUnreadableLedger();
            }
            catch (HostPersistenceException error)
            {
                return RecoveryAdministrationError.PersistenceFailed(error.Detail);
            }
            LoadLedger();
            lock (_gate)
            {
                if (_ledger == null)
                {
                    return RecoveryAdministrationError.PersistenceFailed(_ledgerProblem ?? "the recovery record isn't readable");
                }
            }
        }
        AfterRecoveryChange();
        return null;
    }

    /// <summary>
    /// If the journal has an unreadable-detail message, it is preserved before loading. With no
    /// detail, the journal simply has not been opened yet, so it is just loaded.
    /// </summary>
    public RecoveryAdministrationError PreserveUnreadableJournalAndReload()
    {
        lock (_persistGate)
        {
            if (_authority.IsJournalLoaded)
            {
                return RecoveryAdministrationError.AlreadyResolved;
            }
            if (_authority.JournalUnreadableDetail != null)
            {
                if (_recovery == null)
                {
                    return RecoveryAdministrationError.PersistenceFailed(NoRecoveryPortText);
                }
                try
                {
                    _recovery.PreserveUnreadableJournal();
                }
                catch (HostPersistenceException error)
                {
                    return RecoveryAdministrationError.PersistenceFailed(error.Detail);
                }
            }
            if (!_authority.LoadJournal())
            {
                return RecoveryAdministrationError.PersistenceFailed(_authority.JournalUnreadableDetail ?? "This PC hasn't opened its shared safety record yet; nothing was sent.");
            }
        }
        AfterRecoveryChange();
        return null;
    }

    /// <summary>
    /// The stamp and snapshots are updated under `_gate`. `RaiseStatus` runs after the lock is
    /// released.
    /// </summary>
    private void AfterRecoveryChange()
    {
        lock (_gate)
        {
            PublishStampLocked();
            PushSnapshotsLocked();
        }
        RaiseStatus();
    }

    // ------------------------------------------------------------------
    // Read-side state
    // ------------------------------------------------------------------

    private string CurrentAccountKeyLocked() => _accountKey;

    private string CurrentGenerationLocked() => _generation;

    // ------------------------------------------------------------------
    // The poll cycle
    // ------------------------------------------------------------------

    /// <summary>
    /// Run one observation cycle; return the next poll delay in milliseconds
    /// (the absent-poll delay when this host isn't running).
    /// </summary>
    public async Task<long> PollOnceAsync(CancellationToken cancellationToken = default)
    {
        // A host that is not running does no observation and returns the absent-poll delay.
        lock (_gate)
        {
            if (_lifecycle != HostLifecycle.Running)
            {
                return _config.AbsentPollMs;
            }
            ExpireAccessIfNeededLocked();
        }

        // Observation comes first, so that contract refresh and intent reconciliation work from
        // the newest client state.
        await ObserveAndIngestAsync(cancellationToken).ConfigureAwait(false);
        await RefreshContractsAsync(cancellationToken).ConfigureAwait(false);
        await ReconcileVolatileIntentsAsync(cancellationToken).ConfigureAwait(false);

        long next;
        lock (_gate)
        {
            // Access expiry is checked again because the awaited steps above can take long enough
            // for it to lapse.
            ExpireAccessIfNeededLocked();
            CheckPresetDeadlinesLocked();
            PushSnapshotsLocked();
            next = PollIntervalLocked();
        }

        RequestLabelsIfNeeded();
        RaiseStatus();
        return next;
    }

    // ------------------------------------------------------------------
    // Access control and token lifecycle
    // ------------------------------------------------------------------

    private void RevokeTokenLocked(TokenRecord token, string reason = null)
    {
        // Repeat calls do nothing, so revoking an already revoked token closes nothing twice.
        if (token.Revoked)
        {
            return;
        }
        token.Revoked = true;
        // Expiry is pulled back to the current time so that time-based checks also reject the
        // token. If the clock cannot be read, or the token has already expired, the expiry is left
        // alone.
        if (_clock.TryNow(out long now) && now < token.ExpiresAtMs)
        {
            token.ExpiresAtMs = now;
        }
        string detail = reason ?? "Authorization ended; nothing was sent.";
        // Both closers match by the token string. This reaches permits registered by
        // `SendReadyCheckAcceptAsync` while their sends are still awaiting.
        CloseDraftPermitsForTokenLocked(token.Token, detail);
        CloseReadyCheckGatesForTokenLocked(token.Token, detail);
    }

    private void RevokeAllTokensLocked(string reason = null)
    {
        // Every token is revoked with the same reason. The loop runs over a copied list of the
        // values.
        foreach (TokenRecord token in _tokens.Values.ToList())
        {
            RevokeTokenLocked(token, reason);
        }
    }

    private TokenRecord ValidTokenLocked(string token, long now)
    {
        // Expiry is exclusive. A token expiring at 1000 is already invalid when `now` is 1000.
        // Unknown and revoked tokens also return null.
        if (!_tokens.TryGetValue(token, out TokenRecord rec) || rec.Revoked || now >= rec.ExpiresAtMs)
        {
            return null;
        }
        return rec;
    }

    private TokenRecord IssueTokenLocked(TokenKind kind, Session session, string accountKey, string generation, string contextID, long expiresAtMs, DraftContext draft = null, ReadyCheckContext check = null)
    {
        string identifier;
        // Draws identifiers until one is not already used, so an existing record is never
        // overwritten.
        do
        {
            identifier = ProtocolBytes.RandomIdentifier();
        } while (_tokens.ContainsKey(identifier));

        var record = new TokenRecord(identifier, kind, session.Id, session.DeviceID, accountKey, generation, contextID, expiresAtMs, draft, check);
        _tokens[identifier] = record;
        return record;
    }
}
