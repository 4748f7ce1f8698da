/*
 * Runs the two phone-driven champ-select writes, a lock/ban commit and a summoner spell change,
 * through one shared pipeline, plus a rune-page listing helper. Each command first refuses if the
 * ledger still holds an intent for the same resource, then reads fresh state. It re-checks clock,
 * authorization, turn and eligibility under `_gate`, reserves an intent and sends through
 * `SendDraftWriteAsync`. That method issues a permit and tracks it in `_draftPermits` only while
 * the write runs. After sending, the command reads League back and either settles the intent,
 * records a refusal or marks it unknown. `FinishOperation` runs once a reservation exists.
 */
using System.Runtime.CompilerServices;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    /// <summary>Drafts one write under a host reservation and permit (the returned response stays owner-internal).</summary>
    private async Task<(WriteResponse? Response, CommandOutcome? Failure)> SendDraftWriteAsync(
        Reservation reservation, CommandKind kind, TokenRecord token, string deviceID,
        long? phaseDeadline, Func<LiveWritePermit, Task<WriteAttempt>> write)
    {
        // Stays null when no lease window is available, and that null picks the refusal path below
        // instead of sending.
        LiveWritePermit? permit = null;
        var accessClosed = false;
        // A fresh key per call, so the finally block removes only this call's entry even if other
        // draft writes are registered at the same time.
        var entryID = Guid.NewGuid();
        WriteAttempt attempt;
        lock (_gate)
        {
            // The lease is bounded by both the token's expiry and the optional phase deadline; a
            // null result means no permit is issued at all.
            var lease = PermitLeaseLocked(token.ExpiresAtMs, phaseDeadline);
            if (lease is { } inside)
            {
                // The permit is created even for a revoked token or a changed draft context. In
                // those cases it is closed immediately, so the write delegate still receives a
                // permit, but a closed one.
                permit = _authority.Permit(reservation.OperationID, kind, inside, token.Generation, () => DraftOperationCheck(token, deviceID));
                if (token.Revoked)
                    permit.Close("Authorization ended; nothing was sent.");
                else if (_draft?.ContextID != token.ContextID)
                    permit.Close(DraftChangedClosedText);
                // Registered under `_gate` whether or not the permit was closed, together with the
                // token and context IDs it was issued for.
                _draftPermits[entryID] = new DraftPermitEntry(permit, token.Token, token.ContextID);
            }
            else
                accessClosed = AccessOpenLocked();
        }
        // No permit exists here, so the reservation is released through `ReleaseWithoutPermit`
        // rather than `ReleaseUnsent`.
        if (permit is null) return (null, accessClosed
            ? ReleaseWithoutPermit(reservation, RefusalCode.TokenExpired, "Authorization expired before sending; nothing was sent.")
            : ReleaseWithoutPermit(reservation, RefusalCode.RevokedBeforeSubmission, AccessLockedRefusalText));

        try
        {
            // The caller's delegate performs the actual client call and is expected to move the
            // permit to `Begun` when it starts sending.
            attempt = await write(permit).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A thrown write is classified by how far the permit got. `Begun` means the request
            // may have left, so it is treated as a lost response; otherwise it is an unsent
            // `SourceUnavailable` refusal.
            attempt = permit.State == LiveWritePermitState.Begun
                ? new WriteAttempt.Sent(new WriteResponse.Lost(UnexpectedWriteErrorText))
                : new WriteAttempt.NotSubmitted(RefusalCode.SourceUnavailable, "This PC couldn't prepare the League request; nothing was sent.");
        }
        finally
        {
            // Runs on success, refusal and exception alike, so `_draftPermits` never keeps an
            // entry after the write returns.
            lock (_gate) { _draftPermits.Remove(entryID); }
        }

        switch (attempt)
        {
            // A refusal counts as "nothing was sent" only while the permit never reached `Begun`,
            // and only then is the reservation released.
            case WriteAttempt.NotSubmitted refusal when permit.State != LiveWritePermitState.Begun:
                return (null, ReleaseUnsent(reservation, permit, refusal.Code, refusal.Message));
            // A `NotSubmitted` reported after the permit began is not trusted. The intent is
            // marked unknown and is not retried, and `UnsavedNote` is appended when `MarkUnknown`
            // reports that the record wasn't saved.
            case WriteAttempt.NotSubmitted refusal:
                var refusalRecorded = MarkUnknown(reservation.IntentID, "The request may have started.");
                return (null, CommandOutcome.Unknown(
                    "the request may have reached League; it won't be sent again." + (refusalRecorded ? "" : UnsavedNote)));
            case WriteAttempt.Sent sent:
                return (sent.Response, null);
            // Any other attempt shape is handled like the begun refusal: the intent is marked
            // unknown.
            default:
                var recorded = MarkUnknown(reservation.IntentID, "The request may have started.");
                return (null, CommandOutcome.Unknown(
                    "the request may have reached League; it won't be sent again." + (recorded ? "" : UnsavedNote)));
        }
    }

    /// <summary>The draft one champ-select observation came from, when it is this token's bound draft.</summary>
    private ChampSelectState? OriginatingDraftLocked(ClientObservation observation, TokenRecord token)
    {
        // A readback counts only if it is a champ-select observation matching the token's account
        // key, client generation, game ID and local cell. Anything else yields null, which callers
        // report as a foreign readback.
        var origin = token.Draft;
        if (observation is not ClientObservation.ChampSelect champSelect
            || AccountKey(champSelect.AccountID) != token.AccountKey
            || champSelect.ClientGenerationID != token.Generation
            || champSelect.State.GameID != origin.GameID
            || champSelect.State.LocalCellID != origin.LocalCellID)
            return null;
        return champSelect.State;
    }

    /// <summary>
    /// Discards everything from `CommandReadAsync` except the observation.
    /// </summary>
    private async Task<ClientObservation?> ReadbackAsync() =>
        (await CommandReadAsync().ConfigureAwait(false)).Observation;

    /// <summary>
    /// Commits a lock or ban in two stages. Before reserving, it verifies the payload against the
    /// token's bound draft, the ledger and a fresh read. After sending, it interprets League's
    /// response plus a readback. Refusals before `Reserve` leave no ledger trace.
    /// </summary>
    private async Task<CommandOutcome> ExecuteCommitAsync(
        TokenRecord token, string deviceID, OperationRef operation,
        AdapterContract contract, CommandPayload.CommitAction payload)
    {
        var draft = token.Draft;
        // The payload must name the same action ID and type the token was issued for, before any
        // ledger or client work.
        if (draft.ActionID != payload.ActionID || draft.ActionType != payload.ActionType)
            return CommandOutcome.NotSubmitted(RefusalCode.ContextChanged, "Your action changed; choose again.");
        // The key covers account, generation, game and action ID, so a second commit for the same
        // action is refused while an earlier intent is still open.
        var resource = new ResourceKey.DraftAction(token.AccountKey, token.Generation, draft.GameID, payload.ActionID);
        lock (_gate)
        {
            if (LedgerRefusalLocked() is { } ledgerRefusal)
                return ledgerRefusal;
            if (_ledger.IntentFor(resource) is not null)
                return CommandOutcome.NotSubmitted(RefusalCode.PendingUnknown, "An earlier lock/ban is still unconfirmed.");
        }
        // Awaited outside `_gate`; everything it returns is re-validated under the lock below
        // because the token may have changed meanwhile.
        var fresh = await FreshStateAsync(token).ConfigureAwait(false);
        if (fresh.Refusal is { } freshFailure)
            return freshFailure;
        var initial = fresh.Read!;
        var state = initial.State;
        string label;
        lock (_gate)
        {
            if (!_clock.TryNow(out var clockNow))
                return CommandOutcome.NotSubmitted(RefusalCode.RevokedBeforeSubmission, ClockFaultText);
            // `afterAwait: true` because the fresh read just yielded, so authorization is checked
            // again at the current clock time.
            if (AuthorizationRefusalLocked(token, deviceID, afterAwait: true, now: clockNow) is { } authRefusal)
                return authRefusal;
            var action = state.Action(payload.ActionID);
            if (action is null) return CommandOutcome.NotSubmitted(RefusalCode.ContextChanged, "That action no longer exists.");
            if (action.ActorCellID != state.LocalCellID) return CommandOutcome.NotSubmitted(RefusalCode.NotYourAction, "That isn't your action.");
            // Every turn condition must hold at once. For example, an action with `IsInProgress`
            // set but not the draft's own in-progress action, or a timer outside `BanPick`, is
            // refused as not your turn.
            if (!action.IsInProgress || action.Completed || action.Wire != payload.ActionType
                || state.OwnInProgressAction?.Id != payload.ActionID
                || state.TimerPhase != Phone.Protocol.DraftPhase.BanPick)
                return CommandOutcome.NotSubmitted(RefusalCode.ActionNotInProgress, "It isn't your turn for that action.");
            // A champion ID of 0 or below means no selection and maps to null. If the token
            // snapshot holds null but League now shows 157, the mismatch refuses with
            // `ContextChanged`.
            var snapshotChampion = action.ChampionID > 0 ? action.ChampionID : (long?)null;
            if (draft.ActionChampionID != snapshotChampion)
                return CommandOutcome.NotSubmitted(RefusalCode.ContextChanged, "Your selection changed in League; nothing was sent. Choose again.");
            if (!_config.SupportedQueueIDs.Contains(state.QueueID) || state.IsSpectating)
                return CommandOutcome.NotSubmitted(RefusalCode.CapabilityUnavailable, "This queue isn't supported for phone actions.");
            label = ChampionLabelLocked(payload.ChampionID);
            // A null legal list compares as not true, so a missing list makes every champion
            // ineligible.
            if (state.LegalChampionIDs?.Contains(payload.ChampionID) != true)
                return CommandOutcome.NotSubmitted(RefusalCode.ChampionNotEligible, label + " isn't available.");
            if (PhaseDeadlineRefusalLocked(initial) is { } deadlineRefusal) return deadlineRefusal;
        }

        var summary = (payload.ActionType == Phone.Protocol.ActionType.Ban ? "Ban " : "Lock ") + label;
        // Reserving records the intent in the ledger. From here on, each path must end by
        // settling, refusing, releasing or marking unknown.
        var (reservation, failure) = Reserve(resource, new IntendedEffect.CommitAction(payload.ChampionID), operation, summary);
        if (failure is { } reserveFailure) return reserveFailure;
        var reserved = reservation!;
        try
        {
            (var response, var sendFailure) = await SendDraftWriteAsync(
                reserved, CommandKind.CommitAction, token, deviceID, PhaseDeadline(initial),
                permit => _client.CommitActionAsync(payload.ActionID, payload.ChampionID, permit)).ConfigureAwait(false);
            // A send failure already carries its own outcome, either a release or an unknown mark,
            // so it is returned unchanged.
            if (sendFailure is { } sendFailed) return sendFailed;
            switch (response)
            {
                case WriteResponse.Accepted:
                    // Acceptance alone is not final; the readback decides whether the lock or ban
                    // actually landed.
                    var observation = await ReadbackAsync().ConfigureAwait(false);
                    return ClassifyCommit(observation, token, reserved.IntentID, payload);
                case WriteResponse.Refused refused:
                    // Without a definitive-refusal contract, an error status cannot prove nothing
                    // happened, so the intent is marked unknown rather than refused.
                    if (!contract.RefusalsAreDefinitive)
                    {
                        var unverifiedRecorded = MarkUnknown(reserved.IntentID,
                            $"League answered {refused.Status} without a verified refusal contract.");
                        return CommandOutcome.Unknown($"League answered {refused.Status}; the result isn't confirmed."
                            + (unverifiedRecorded ? "" : UnsavedNote));
                    }
                    // Even with a definitive refusal, the action may have completed anyway, so it
                    // is read back before the refusal is recorded.
                    var observed = await ReadbackAsync().ConfigureAwait(false);
                    bool completed;
                    lock (_gate)
                    {
                        var action = OriginatingDraftLocked(observed, token)?.Action(payload.ActionID);
                        completed = action is not null && action.Completed;
                    }
                    // A completed action is handed to `ClassifyCommit`, which can report it as
                    // observed or superseded.
                    if (completed)
                        return ClassifyCommit(observed, token, reserved.IntentID, payload);
                    return SettledRefusal(reserved.IntentID, $"{refused.Message} ({refused.Status})");
                case WriteResponse.Lost lost:
                    // No answer means the request may have landed, so the intent stays open as
                    // unknown.
                    var lostRecorded = MarkUnknown(reserved.IntentID, lost.Detail);
                    return CommandOutcome.Unknown("no response from League; checking."
                        + (lostRecorded ? "" : UnsavedNote));
                default:
                    var undecodedRecorded = MarkUnknown(reserved.IntentID, "League's answer couldn't be read.");
                    return CommandOutcome.Unknown("League's answer couldn't be read; the result isn't confirmed."
                        + (undecodedRecorded ? "" : UnsavedNote));
            }
        }
        finally
        {
            // Ends the operation on every exit after `Reserve`, including thrown exceptions.
            _authority.FinishOperation(reserved.OperationID);
        }
    }

    /// <summary>Settlement for the draft's own lock/ban acknowledgement and read.</summary>
    private static string CommitText(Phone.Protocol.ActionType type, string label) => (type == Phone.Protocol.ActionType.Ban ? "Banned: " : "Locked: ") + label;

    /// <summary>
    /// Turns a readback into an outcome. Only a read from the token's own draft, showing the
    /// token's own cell and action type, can settle the intent; every other case marks it unknown.
    /// </summary>
    private CommandOutcome ClassifyCommit(
        ClientObservation observation, TokenRecord token, string intentID, CommandPayload.CommitAction payload)
    {
        // Both labels are computed under `_gate` because `ChampionLabelLocked` requires it;
        // `selected` stays null when the read shows no champion.
        ChampSelectState? state; string label; string? selected = null;
        lock (_gate)
        {
            state = OriginatingDraftLocked(observation, token);
            label = ChampionLabelLocked(payload.ChampionID);
            var readAction = state?.Action(payload.ActionID);
            if (readAction is not null && readAction.ChampionID > 0)
                selected = ChampionLabelLocked(readAction.ChampionID);
        }
        if (state is null)
        {
            var recorded = MarkUnknown(intentID, ForeignReadbackNote);
            return CommandOutcome.Unknown("couldn't read the result from the same account and draft."
                + (recorded ? "" : UnsavedNote));
        }
        var action = state.Action(payload.ActionID);
        // The action must still belong to the token's local cell and keep the requested type, or
        // the read is not used as evidence.
        if (action is null || action.ActorCellID != token.Draft.LocalCellID || action.Wire != payload.ActionType)
        {
            var recorded = MarkUnknown(intentID, "Couldn't read the result.");
            return CommandOutcome.Unknown("couldn't read the result yet."
                + (recorded ? "" : UnsavedNote));
        }
        // A completed action with the requested champion settles authoritatively. If `Settle`
        // fails, the caller still sees League's text, wrapped by `Unsaved`.
        if (action.Completed && action.ChampionID == payload.ChampionID)
        {
            var text = CommitText(payload.ActionType, label);
            if (!Settle(intentID, SettlementEvidence.Authoritative))
                return Unsaved("League shows “" + text + "”.");
            return CommandOutcome.Observed(text);
        }
        // A completed action with another champion also settles, as superseded. For example,
        // requesting 157 and reading 238 reports the label of 238 "was chosen instead".
        if (action.Completed)
        {
            var text = action.ChampionID > 0
                ? selected + " was chosen instead."
                : "The action completed without that champion.";
            if (!Settle(intentID, SettlementEvidence.Authoritative))
                return Unsaved(text);
            return CommandOutcome.Superseded(text);
        }
        // An unfinished action means League has not shown a result yet, so the intent is kept as
        // unknown.
        var recordedPending = MarkUnknown(intentID, "League accepted the request but hasn't shown the result.");
        return CommandOutcome.Unknown("League hasn't shown the result yet."
            + (recordedPending ? "" : UnsavedNote));
    }

    /// <summary>
    /// Changes both summoner spells through the same pipeline as the commit. Spells are allowed in
    /// more timer phases, and a readback only confirms success when both slots match exactly.
    /// </summary>
    private async Task<CommandOutcome> ExecuteSpellsAsync(
        TokenRecord token, string deviceID, OperationRef operation,
        AdapterContract contract, CommandPayload.SetSpells payload)
    {
        // Read once into a local, so every later check and name lookup in this call uses the same
        // catalog.
        var catalog = _catalog;
        if (catalog is null)
            return CommandOutcome.NotSubmitted(RefusalCode.CapabilityUnavailable, "Spell checks aren't available on this PC.");
        // Keyed by account alone, so only one spell change per account can be pending, regardless
        // of game.
        var resource = new ResourceKey.Spells(token.AccountKey);
        lock (_gate)
        {
            if (LedgerRefusalLocked() is { } ledgerRefusal)
                return ledgerRefusal;
            if (_ledger.IntentFor(resource) is not null)
                return CommandOutcome.NotSubmitted(RefusalCode.PendingUnknown, "An earlier spell change is still unconfirmed.");
        }
        var fresh = await FreshStateAsync(token).ConfigureAwait(false);
        if (fresh.Refusal is { } freshFailure)
            return freshFailure;
        var initial = fresh.Read!;
        var state = initial.State;
        lock (_gate)
        {
            if (!_clock.TryNow(out var clockNow))
                return CommandOutcome.NotSubmitted(RefusalCode.RevokedBeforeSubmission, ClockFaultText);
            if (AuthorizationRefusalLocked(token, deviceID, afterAwait: true, now: clockNow) is { } authRefusal)
                return authRefusal;
            // Spells can change in planning, ban/pick, finalization or game-starting phases, but
            // not outside supported queues or while spectating.
            if (state.TimerPhase is not (DraftPhase.Planning or DraftPhase.BanPick or DraftPhase.GameStarting or DraftPhase.Finalization)
                || !_config.SupportedQueueIDs.Contains(state.QueueID) || state.IsSpectating)
                return CommandOutcome.NotSubmitted(RefusalCode.CapabilityUnavailable, "Spells can't be changed now.");
            // A non-null result is the rule message and is shown to the user as the refusal.
            if (catalog.ValidateSpells(payload.Spell1ID, payload.Spell2ID, state.AllowedSpellIDs) is { } rule)
                return CommandOutcome.NotSubmitted(RefusalCode.InvalidSpells, rule);
            if (PhaseDeadlineRefusalLocked(initial) is { } deadlineRefusal) return deadlineRefusal;
        }
        var summary = catalog.SpellName(payload.Spell1ID) + " + " + catalog.SpellName(payload.Spell2ID);
        var (reservation, failure) = Reserve(resource, new IntendedEffect.Spells(payload.Spell1ID, payload.Spell2ID), operation, summary);
        if (failure is { } reserveFailure) return reserveFailure;
        var reserved = reservation!;
        try
        {
            (var response, var sendFailure) = await SendDraftWriteAsync(
                reserved, CommandKind.SetSpells, token, deviceID, PhaseDeadline(initial),
                permit => _client.SetSpellsAsync(payload.Spell1ID, payload.Spell2ID, permit)).ConfigureAwait(false);
            if (sendFailure is { } sendFailed) return sendFailed;

            // Filters the readback through `OriginatingDraftLocked`, so a read from another
            // account or draft returns null.
            async Task<ChampSelectState?> readSpellsAsync()
            {
                var report = await ReadbackAsync().ConfigureAwait(false);
                lock (_gate)
                {
                    return OriginatingDraftLocked(report, token);
                }
            }

            // Both slots must match in order. Requesting 4 and 14 while League shows 14 and 4 does
            // not count as the requested spells.
            bool showsRequestedSpells(ChampSelectState? shown) =>
                shown?.LocalCell is { } cell
                && cell.Spell1ID == payload.Spell1ID
                && cell.Spell2ID == payload.Spell2ID;

            // Settles authoritatively from the readback. A failed ledger write still returns the
            // shown spells through `Unsaved`.
            CommandOutcome settleShownSpells()
            {
                if (!Settle(reserved.IntentID, SettlementEvidence.Authoritative))
                    return Unsaved("League shows " + summary + ".");
                return CommandOutcome.Observed(summary);
            }

            switch (response)
            {
                case WriteResponse.Accepted:
                    var shown = await readSpellsAsync().ConfigureAwait(false);
                    if (showsRequestedSpells(shown))
                        return settleShownSpells();
                    // A null read (foreign or unreadable) is reported differently from a read that
                    // shows other spells; both leave the intent unknown.
                    if (shown is null)
                    {
                        var foreignRecorded = MarkUnknown(reserved.IntentID, ForeignReadbackNote);
                        return CommandOutcome.Unknown("couldn't read the new spells from the same account and draft."
                            + (foreignRecorded ? "" : UnsavedNote));
                    }
                    var recorded = MarkUnknown(reserved.IntentID, "League accepted but shows different spells.");
                    return CommandOutcome.Unknown(
                        "League hasn't shown the new spells yet." + (recorded ? "" : UnsavedNote));
                case WriteResponse.Refused refused:
                    if (!contract.RefusalsAreDefinitive)
                    {
                        var bareRecorded = MarkUnknown(reserved.IntentID,
                            $"League answered {refused.Status} without a verified refusal contract.");
                        return CommandOutcome.Unknown($"League answered {refused.Status}; the result isn't confirmed."
                            + (bareRecorded ? "" : UnsavedNote));
                    }
                    // A refusal is overridden when the readback already shows the requested pair,
                    // and the intent is settled as observed.
                    var refusedShown = await readSpellsAsync().ConfigureAwait(false);
                    if (showsRequestedSpells(refusedShown))
                        return settleShownSpells();
                    return SettledRefusal(reserved.IntentID, $"{refused.Message} ({refused.Status})");
                // A lost response keeps the intent unknown with the lost detail recorded.
                case WriteResponse.Lost silent:
                    var lostRecorded = MarkUnknown(reserved.IntentID, silent.Detail);
                    return CommandOutcome.Unknown("no response from League; checking."
                        + (lostRecorded ? "" : UnsavedNote));
                default:
                    var undecodedRecorded = MarkUnknown(reserved.IntentID, "League's answer couldn't be read.");
                    return CommandOutcome.Unknown("League's answer couldn't be read; the result isn't confirmed."
                        + (undecodedRecorded ? "" : UnsavedNote));
            }
        }
        finally
        {
            // Ends the operation on every exit after `Reserve`, including thrown exceptions.
            _authority.FinishOperation(reserved.OperationID);
        }
    }

    /// <summary>
    /// Never throws. A null client result becomes `Failed("no rune pages")`, any exception becomes
    /// `Failed` with the generic read-error text, and the read is cancelled through `_stopCts`.
    /// </summary>
    private async Task<RunePagesRead> ListRunePagesAsync(AccountIdentity account)
    {
        try { return await _client.ListRunePagesAsync(account, _stopCts.Token).ConfigureAwait(false) ?? new RunePagesRead.Failed("no rune pages"); }
        catch (Exception) { return new RunePagesRead.Failed(UnexpectedReadErrorText); }
    }
}
