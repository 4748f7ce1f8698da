/*
 * Applies a mobile-requested rune page to the League client and settles intents that earlier
 * writes left in the recovery ledger. ExecuteRunesAsync validates the page, resolves any earlier
 * unconfirmed rune change, and takes one fresh client observation. After every await it repeats
 * its checks under _gate against the newest state, then updates the page bound in the account's
 * ownership record or creates a new one. Each write is reserved as an intent before sending, and
 * FinishRuneWriteAsync turns League's answer into an observed, refused or unknown outcome. The
 * reconcile methods settle leftover intents: draft, spell and ready-check ones from the last
 * observation, rune ones by reading the pages back.
 */
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    /// <summary>
    /// Returns a NotSubmitted refusal at the first failed check. A write is sent only after the
    /// checks under _gate pass on the latest state, and each successful reservation is released by
    /// FinishOperation in a finally block.
    /// </summary>
    private async Task<CommandOutcome?> ExecuteRunesAsync(
        TokenRecord token, string deviceID, OperationRef operation,
        AdapterContract contract, RunePageSpec page)
    {
        // Preflight fails closed: without a rune catalog or with an invalid page nothing is sent.
        if (_catalog is null)
            return CommandOutcome.NotSubmitted(
                RefusalCode.CapabilityUnavailable, "Rune checks aren't available on this PC.");
        // Any non-empty problem list refuses the page, and the problems are joined with spaces
        // into one message.
        var problems = _catalog.ValidateRunes(page);
        if (problems.Count > 0)
            return CommandOutcome.NotSubmitted(
                RefusalCode.InvalidRunes, string.Join(" ", problems));

        var account = token.AccountKey;
        // This key is used for both intent lookup and reservation, so rune intents are tracked per
        // account.
        var resource = new ResourceKey.Runes(account);

        // Step 1: a still-unconfirmed earlier rune change for this account is resolved first; if it
        // stays unconfirmed, the new change is refused.
        bool pending;
        // Only the pending flag is read under the lock, because the reconciliation it may trigger
        // has to be awaited outside it.
        lock (_gate)
        {
            // After this check passes, _ledger is dereferenced without a null check in this block.
            if (LedgerRefusalLocked() is { } ledgerRefusal) return ledgerRefusal;
            pending = _ledger.IntentFor(resource) is not null;
        }
        if (pending)
        {
            await ReconcileRuneIntentAsync(account).ConfigureAwait(false);
            lock (_gate)
            {
                // The ledger is read again with a null-conditional because the reconcile ran
                // outside the gate and may have settled or replaced it.
                if (_ledger?.IntentFor(resource) is { })
                    return CommandOutcome.NotSubmitted(RefusalCode.PendingUnknown,
                        "An earlier rune change is still unconfirmed. Resolve it on this PC.");
            }
        }

        lock (_gate)
        {
            // The property pattern matches only when an ownership record exists and its Latched
            // value is set, so a latched account refuses writes here.
            if (_ledger?.OwnershipFor(account) is { Latched: { } latch })
                return CommandOutcome.NotSubmitted(RefusalCode.RuneConflictLatched, LatchText(latch));
        }

        // Draft timing, the page listing and the write itself all come from this one fresh
        // observation of one League instance.
        var (read, refusal) = await FreshStateAsync(token).ConfigureAwait(false);
        if (refusal is not null) return refusal;
        lock (_gate)
        {
            // A clock that can't give the time is reported as RevokedBeforeSubmission, so no write
            // proceeds without a current time for the authorization check.
            if (!_clock.TryNow(out var now))
                return CommandOutcome.NotSubmitted(RefusalCode.RevokedBeforeSubmission, ClockFaultText);
            // Authorization is checked again with the current time because the fresh read was
            // awaited after the earlier checks.
            if (AuthorizationRefusalLocked(token, deviceID, true, now) is { } authRefusal)
                return authRefusal;
            var phase = read.State.TimerPhase;
            // Any timer phase outside these three refuses the change.
            if (phase is not (DraftPhase.Planning
                    or DraftPhase.BanPick or DraftPhase.Finalization))
                return CommandOutcome.NotSubmitted(RefusalCode.CapabilityUnavailable,
                    "Runes can't be changed now.");
        }

        // Step 2: read the account's existing pages live, so this app only ever touches its own pages.
        var pagesRead = await ListRunePagesAsync(read.Account).ConfigureAwait(false);
        // These values are copied out under the lock so the decisions after it rely on one
        // consistent snapshot.
        RuneOwnership ownership;
        int capacity;
        IReadOnlyList<RunePageRecord> records;
        lock (_gate)
        {
            // The clock and authorization are checked again because ListRunePagesAsync was awaited
            // outside the gate.
            if (!_clock.TryNow(out var freshNow))
                return CommandOutcome.NotSubmitted(RefusalCode.RevokedBeforeSubmission, ClockFaultText);
            if (AuthorizationRefusalLocked(token, deviceID, true, freshNow) is { } authRefusal)
                return authRefusal;
            // The listing is server-shell-scoped, so a League switch during this await must not let
            // the other account's pages be decided against or mutated.
            if (_accountKey != account || _account?.StableID != read.Account.StableID)
                return CommandOutcome.NotSubmitted(RefusalCode.AccountChanged,
                    "The League account changed; nothing was sent.");
            // Only the Pages result carries a listing, and every other result refuses before any
            // write.
            if (pagesRead is not RunePagesRead.Pages pages)
                return CommandOutcome.NotSubmitted(RefusalCode.SourceUnavailable,
                    "This PC couldn't read this account's rune pages; nothing was sent.");
            // Decide against a fresh ledger: the reconcile above released this gate, so a change
            // may have been recorded since the earlier checks.
            if (LedgerRefusalLocked() is { } ledgerRefusal) return ledgerRefusal;
            if (_ledger.IntentFor(resource) is not null)
                return CommandOutcome.NotSubmitted(RefusalCode.PendingUnknown,
                    "An earlier rune change is still unconfirmed.");
            // Last refusal-only point before the write: the draft phase must still have time, or no
            // write is sent.
            if (PhaseDeadlineRefusalLocked(read) is { } draftClosed) return draftClosed;
            // A missing ownership record becomes an all-null one, so a null PageID sends the code
            // to the create path below.
            ownership = _ledger.OwnershipFor(account) ?? new RuneOwnership(null, null, null, null, null);
            if (ownership.Latched is { } latch)
                return CommandOutcome.NotSubmitted(RefusalCode.RuneConflictLatched, LatchText(latch));

            // Capacity is compared later with the count of editable pages: with capacity 5 and
            // five editable pages, creation is refused, while non-editable pages aren't counted.
            capacity = pages.Capacity;
            records = pages.Records;
        }

        // A bound page ID means this app created a page earlier, and that page is updated rather
        // than a second one being made.
        if (ownership.PageID is { } pageID)
        {
            // Pages are matched by ID, so a page the player deleted yields null and falls through
            // to clearing the binding.
            var current = records.FirstOrDefault(r => r.Id == pageID);
            if (current is not null)
            {
                // The page is latched when it isn't editable, when no baseline content was
                // recorded, or when its content differs from the baseline. For example, with
                // baseline A and current content B, the ownership is latched with B as evidence
                // and the request is refused.
                if (!current.IsEditable || ownership.LastConfirmedContent is not { } baseline ||
                    current.Content != baseline)
                {
                    var latched = ownership with
                    {
                        Latched = LatchReason.ChangedOutsideApp,
                        Evidence = current.Content,
                    };
                    // CommitLedger reports whether the latch was persisted, and UnsavedNote is
                    // appended to the message when it wasn't.
                    var persisted = CommitLedger(l => l.WithOwnership(account, latched));
                    return CommandOutcome.NotSubmitted(
                        RefusalCode.RunePageChangedExternally,
                        "The mobile rune page was changed outside this app, so it wasn't overwritten. " +
                        "Review it on this PC." + (persisted ? "" : UnsavedNote));
                }
                // Content that already equals the requested page needs no write and no
                // reservation.
                if (current.Content == page)
                    return CommandOutcome.Observed("Runes already match the mobile page.");
                // The name recorded in the ledger is kept when there is one; otherwise the page's
                // current name is used.
                var name = ownership.PageName ?? current.Name;
                // The intended effect keeps the page's previous content next to the new one, so
                // reconciliation can tell which of the two League shows.
                var effect = new IntendedEffect.RuneUpdate(pageID, name, page, current.Content);
                // A refused reservation returns before the try, so FinishOperation runs only for a
                // reservation that was actually made.
                var (updateReservation, updateRefusal) = Reserve(resource, effect, operation, "Update mobile rune page");
                if (updateRefusal is not null) return updateRefusal;
                try
                {
                    // The phase deadline from the same observation bounds the send, and the permit
                    // supplied by SendDraftWriteAsync is passed on to the client call.
                    var (response, sendFailure) = await SendDraftWriteAsync(
                            updateReservation!, CommandKind.ApplyRunes, token, deviceID, PhaseDeadline(read),
                            permit => _client.UpdateRunePageAsync(pageID, name, page, permit))
                        .ConfigureAwait(false);
                    if (sendFailure is not null) return sendFailure;
                    return await FinishRuneWriteAsync(response!, updateReservation!.IntentID, account, contract)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Releases the operation on every exit from the try, including a send failure
                    // or an exception.
                    _authority.FinishOperation(updateReservation!.OperationID);
                }
            }

            // The bound page is gone: the binding is cleared before a new page may be created.
            if (!CommitLedger(l => l.WithOwnership(account, new RuneOwnership(null, null, null, null, null))))
                return CommandOutcome.NotSubmitted(RefusalCode.RecoveryStoreUnavailable, RecordUnsafeText);
        }

        // No current page of ours (never created, or deleted by the player): a new one may not be
        // created when the account has no room - never over someone else's page.
        if (records.Count(r => r.IsEditable) >= capacity)
            return CommandOutcome.NotSubmitted(RefusalCode.RunePageCapacity,
                $"All {capacity} editable rune pages are in use. Free one in League; " +
                "this app never deletes pages.");
        // The new page's name is the mobile prefix followed by the first five characters of a
        // random identifier.
        var newName = MobilePagePrefix + ProtocolBytes.RandomIdentifier()[..5];
        var intent = new IntendedEffect.RuneCreate(newName, page);
        // Same reservation pattern as the update path: a refusal returns before any send.
        var (createReservation, createRefusal) = Reserve(resource, intent, operation, "Create mobile rune page");
        if (createRefusal is not null) return createRefusal;
        try
        {
            var (response, sendFailure) = await SendDraftWriteAsync(
                    createReservation!, CommandKind.ApplyRunes, token, deviceID, PhaseDeadline(read),
                    permit => _client.CreateRunePageAsync(newName, page, permit))
                .ConfigureAwait(false);
            if (sendFailure is not null) return sendFailure;
            // An accepted create carries the new page's ID, which FinishRuneWriteAsync passes on
            // to the read-back.
            return await FinishRuneWriteAsync(response!, createReservation!.IntentID, account, contract)
                .ConfigureAwait(false);
        }
        finally
        {
            // Releases the create operation whatever the send or finish step does.
            _authority.FinishOperation(createReservation!.OperationID);
        }
    }

    /// Settles a rune write from League's answer: acceptance reads the result back, a definitive
    /// refusal settles the intent unless the effect is observed, and a lost or unreadable answer
    /// keeps the intent unknown.
    private async Task<CommandOutcome> FinishRuneWriteAsync(
        WriteResponse response, string intentID, string account, AdapterContract contract)
    {
        switch (response)
        {
            case WriteResponse.Accepted accepted:
                // A null read-back means the page isn't visible yet, and the result is reported as
                // Unknown while the intent stays open for later reconciliation.
                return await EvaluateRuneIntentAsync(intentID, account, accepted.CreatedID, true)
                           .ConfigureAwait(false)
                       ?? CommandOutcome.Unknown("League hasn't shown the rune page yet.");
            case WriteResponse.Refused refused:
                // A refusal is only taken as final when the adapter contract says refusals are
                // definitive.
                if (!contract.RefusalsAreDefinitive)
                {
                    // A refusal endpoint without a live contract proof may still have applied:
                    // keep the exact intent for reconciliation rather than releasing it.
                    var held = MarkUnknown(intentID,
                        $"League answered {refused.Status} without a verified refusal contract.");
                    // UnsavedNote is appended when MarkUnknown returns false.
                    return CommandOutcome.Unknown($"League answered {refused.Status}; the result " +
                        "isn't confirmed." + (held ? "" : UnsavedNote));
                }
                // The definitive refusal wins only when the read-back neither shows the expected
                // effect nor leaves the intent in place.
                var observed = await EvaluateRuneIntentAsync(intentID, account, null, false)
                    .ConfigureAwait(false);
                bool intentRetained;
                // The intent's presence is read after the read-back, because the evaluation may
                // already have settled it.
                lock (_gate) intentRetained = _ledger?.IntentWithID(intentID) is not null;
                // For example, an EffectObserved read-back is returned even though League refused,
                // and any read-back that left the intent in place is returned too; only a null or
                // other result with the intent gone falls through to a settled refusal.
                if (observed is not null &&
                    (observed.Kind == OutcomeKind.EffectObserved || intentRetained))
                    return observed;
                // The refusal message and HTTP-style status from League are combined into the
                // settlement text.
                return SettledRefusal(intentID,
                    $"{refused.Message} ({refused.Status})");
            case WriteResponse.Lost lost:
            {
                // A lost answer keeps the intent as unknown, so reconciliation can later decide
                // whether the write landed.
                var held = MarkUnknown(intentID, lost.Detail);
                return CommandOutcome.Unknown($"no response from League; checking." +
                    (held ? "" : UnsavedNote));
            }
            default:
            {
                // Every WriteResponse case not matched above lands here and is held as unknown.
                var held = MarkUnknown(intentID, "League's answer couldn't be read.");
                return CommandOutcome.Unknown("League's answer couldn't be read; the result isn't " +
                    "confirmed." + (held ? "" : UnsavedNote));
            }
        }
    }

    private void CloseDraftPermitsForTokenLocked(string token, string text)
    {
        // The matching entries are copied into a list first, so closing permits doesn't iterate
        // the live dictionary.
        foreach (var entry in _draftPermits.Values.Where(e => e.Token == token).ToList())
            entry.Permit.Close(text);
    }

    private void CloseAllDraftPermitsLocked(string text)
    {
        // Closes every draft permit, again iterating a snapshot of the entries.
        foreach (var entry in _draftPermits.Values.ToList())
            entry.Permit.Close(text);
    }

    private void CloseStaleDraftPermitsLocked(string? contextID, string text)
    {
        // A null context ID closes all permits; otherwise only permits from a different context
        // are closed.
        foreach (var entry in _draftPermits.Values
                     .Where(e => contextID == null || e.ContextID != contextID).ToList())
            entry.Permit.Close(text);
    }

    /// Settles draft, spell and ready-check intents from the last client observation; notifications
    /// are sent outside the gate.
    private Task ReconcileVolatileIntentsAsync(CancellationToken cancellationToken)
    {
        // Settlements are gathered under the gate and applied after it is released, so Settle and
        // Notify run outside the lock.
        var settlements =
            new List<(RecoveryIntent Intent, Func<bool> Settle, Func<CommandOutcome> Outcome, bool Retired)>();
        lock (_gate)
        {
            var observation = _lastObservation;
            // With no observation or no ledger there is nothing to compare against, so nothing is
            // settled.
            if (observation is null || _ledger is null) return Task.CompletedTask;
            // An observation without an identity gives a null account, which matches no intent
            // with a non-null account key.
            var account = observation.Account is { } identity ? AccountKey(identity) : null;
            foreach (var intent in _ledger.Intents)
            {
                if (intent.Resource is ResourceKey.DraftAction draft)
                {
                    // Draft intents whose effect isn't a commit are left untouched.
                    if (intent.Effect is not IntendedEffect.CommitAction commit) continue;
                    // Authoritative evidence needs the same account, client generation and game as
                    // the intent was recorded for.
                    if (observation is ClientObservation.ChampSelect select && account == draft.AccountKey &&
                        select.ClientGenerationID == draft.ClientGeneration &&
                        select.State.GameID == draft.GameID)
                    {
                        var action = select.State.Action(draft.ActionID);
                        // A missing or still-incomplete action leaves the intent pending for a
                        // later observation.
                        if (action is null || !action.Completed) continue;
                        var type = action.Kind == ClientActionKind.Ban ? ActionType.Ban : ActionType.Pick;
                        // The intended champion chosen gives Observed; any other champion gives
                        // Superseded and names it.
                        var outcome = action.ChampionID == commit.ChampionID
                            ? CommandOutcome.Observed(CommitText(type, ChampionLabelLocked(commit.ChampionID)))
                            : CommandOutcome.Superseded(ChampionLabelLocked(action.ChampionID) + " was chosen instead.");
                        var id = intent.Id;
                        settlements.Add((intent,
                            () => Settle(id, SettlementEvidence.Authoritative, null),
                            () => outcome,
                            false));
                        continue;
                    }
                    // The same account seen in a different draft, outside draft or in a ready
                    // check means this draft is over, so the intent is retired as unknown.
                    if (account == draft.AccountKey && observation is ClientObservation.ChampSelect
                            or ClientObservation.OutsideDraft or ClientObservation.ReadyCheck)
                    {
                        var id = intent.Id;
                        settlements.Add((intent,
                            () => Settle(id, SettlementEvidence.RetiredUnknown, null),
                            () => CommandOutcome.Unknown("the draft ended before League confirmed it."),
                            false));
                    }
                }
                else if (intent.Resource is ResourceKey.Spells spells)
                {
                    if (intent.Effect is not IntendedEffect.Spells chosen) continue;
                    if (observation is not ClientObservation.ChampSelect spellSelect ||
                        account != spells.AccountKey)
                        continue;
                    var cell = spellSelect.State.LocalCell;
                    // Spells settle only when both local slots hold exactly the intended IDs;
                    // otherwise the intent waits.
                    if (cell is null || cell.Spell1ID != chosen.Spell1ID || cell.Spell2ID != chosen.Spell2ID)
                        continue;
                    // Without a catalog the intent's note is shown instead of the spell names.
                    var summary = _catalog is { } catalog
                        ? catalog.SpellName(chosen.Spell1ID) + " + " + catalog.SpellName(chosen.Spell2ID)
                        : intent.Note;
                    var id = intent.Id;
                    settlements.Add((intent,
                        () => Settle(id, SettlementEvidence.Authoritative, null),
                        () => CommandOutcome.Observed("Spells set: " + summary),
                        false));
                }
                else if (intent.Resource is ResourceKey.ReadyCheck check)
                {
                    // Ready-check settlement is decided by ReadyCheckReconcileLocked and added
                    // only when it returns an entry.
                    if (intent.Effect is IntendedEffect.AcceptReadyCheck accept &&
                        ReadyCheckReconcileLocked(intent, check, accept, observation) is { } entry)
                        settlements.Add(entry);
                }
            }
        }

        foreach (var (intent, settle, outcome, retired) in settlements)
        {
            // A notification is sent only when Settle reports success, so an intent already
            // settled elsewhere produces no second message.
            if (settle())
                Notify(outcome(), intent.Operation, retired);
        }
        return Task.CompletedTask;
    }

    /// Reconciles the current account's pending rune intent, at most once at a time per account.
    private async Task ReconcileRuneIntentsAsync(CancellationToken cancellationToken)
    {
        string account;
        lock (_gate)
        {
            // Add returns false when this account is already being reconciled, which keeps it to
            // one run at a time per account.
            if (_accountKey is not { } current || !_executingAccounts.Add(current)) return;
            account = current;
        }
        try
        {
            await ReconcileRuneIntentAsync(account).ConfigureAwait(false);
        }
        finally
        {
            // The account is removed in finally so a failed reconcile doesn't block later ones.
            lock (_gate) _executingAccounts.Remove(account);
        }
    }

    private async Task ReconcileRuneIntentAsync(string account)
    {
        RecoveryIntent? intent;
        lock (_gate)
        {
            // Skips the work if the active account changed since the caller chose it.
            if (_accountKey != account) return;
            intent = _ledger?.IntentFor(new ResourceKey.Runes(account));
        }
        if (intent is null) return;
        // A null evaluation means no verdict yet, so no notification is sent.
        var outcome = await EvaluateRuneIntentAsync(intent.Id, account, null, false).ConfigureAwait(false);
        if (outcome is not null)
            Notify(outcome, intent.Operation, false);
    }
}
