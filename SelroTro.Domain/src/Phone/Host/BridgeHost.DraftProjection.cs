/*
 * Turns the host's champion-select reading and ledger state into what the phone is shown and
 * allowed to do. ProjectLocked builds the draft view, UnresolvedEffectsLocked lists pending draft,
 * spell and rune intents, and CapabilityListLocked turns those effects and the state into
 * per-command enabled flags with reasons. That makes the unresolved list an input that must exist
 * before capabilities are decided. AuthorizeDraftLocked reuses or issues a short-lived draft token
 * from the same shared host fields, and the remaining members supply status text, failure answers
 * and small record types.
 */
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed partial class BridgeHost
{
    /// <summary>
    /// Assembles the phone's DraftView from the state, the draft's ids and the account's rune
    /// ownership; each list is wrapped in a ProtocolList.
    /// </summary>
    private DraftView ProjectLocked(ChampSelectState state, DraftContext draft, string accountKey)
    {
        var cells = state.Cells.Select(cell => ProjectCellLocked(state, cell));

        // Ally bans come first, then enemy bans, each tagged with its team.
        var bans = state.AllyBans.Select(id => new BanSlot(Team.Ally, id))
            .Concat(state.EnemyBans.Select(id => new BanSlot(Team.Enemy, id)));

        OwnAction? current = null;
        // An in-progress own action that carries a wire wins and is built with the flag pair true,
        // false; a champion id of zero or less is sent as null.
        if (state.OwnInProgressAction is { Wire: { } inProgressWire } inProgress)
        {
            current = new OwnAction(
                inProgress.Id, inProgressWire, true, false,
                inProgress.ChampionID > 0 ? inProgress.ChampionID : null);
        }
        else if (
            state.Actions.LastOrDefault(a => a is { IsInProgress: false, Wire: not null }) is
            { Wire: { } stallWire } stall)
        {
            // Without an in-progress action, the latest action in list order that is not in
            // progress and still has a wire is used, with the flag pair false, true; if none
            // exists, current stays null.
            current = new OwnAction(
                stall.Id, stallWire, false, true,
                stall.ChampionID > 0 ? stall.ChampionID : null);
        }

        // A null legal set is treated as empty. Champions sort case-insensitively by label and
        // then by id, so two champions with the same label keep a fixed order.
        var legal = (state.LegalChampionIDs ?? new HashSet<long>())
            .Select(id => new ChampionChoice(id, ChampionLabelLocked(id)))
            .OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Id);

        var local = state.LocalCell;

        // With no ledger, ownership is null, so no confirmed rune page is shown.
        var ownership = _ledger?.OwnershipFor(accountKey);

        // Only show the last confirmed page, and none while recovery is latched.
        var confirmedRunes = ownership?.Latched is null
            ? ownership?.LastConfirmedContent
            : null;
        // Timer values outside the MaxPhaseMs limit are sent as null rather than clamped, so the
        // phone never sees a bad countdown.
        var remainingMs = state.RemainingMs is { } remaining && WireLimits.IsValid(remaining, WireLimits.MaxPhaseMs) ? remaining : (long?)null;
        var totalMs = state.TotalMs is { } total && WireLimits.IsValid(total, WireLimits.MaxPhaseMs) ? total : (long?)null;
        // With no local cell, both spell ids go out as null.
        var loadout = new LoadoutState(local?.Spell1ID, local?.Spell2ID, confirmedRunes);
        var legalList = new ProtocolList<ChampionChoice>(legal);

        return new DraftView(
            draft.DraftID,
            draft.ContextID,
            QueueLabels.Label(state.QueueID),
            new TimerSnapshot(state.TimerPhase, remainingMs, totalMs,
                state.IsInfinite),
            new ProtocolList<VisibleCell>(cells),
            new ProtocolList<BanSlot>(bans),
            state.LocalCellID,
            current,
            loadout,
            legalList,
            new ProtocolList<long>(state.AllowedSpellIDs));
    }

    /// <summary>
    /// One view per unresolved intent for the account, plus the rune latch
    /// when no intent already explains runes.
    /// </summary>
    private List<UnresolvedEffect> UnresolvedEffectsLocked(
        string accountKey, ChampSelectState? state)
    {
        var effects = new List<UnresolvedEffect>();
        // A null ledger yields an empty sequence, so the method then returns an empty list.
        var pending = _ledger?.Intents.Where(i =>
            i.Resource is ResourceKey.DraftAction or ResourceKey.Spells or ResourceKey.Runes)
            ?? [];

        foreach (var intent in pending)
        {
            switch (intent.Resource)
            {
                case ResourceKey.DraftAction draftResource:
                    // Only the draft the intent was written against.
                    if (state is null || draftResource.GameID != state.GameID)
                    {
                        // A null state drops every draft-action intent, since none can be matched
                        // to a game.
                        continue;
                    }
                    effects.Add(new(CommandKind.CommitAction, UnresolvedCommitText));
                    break;

                case ResourceKey.Spells:
                    // Spell and rune intents are not filtered by game. Each intent adds its own
                    // entry, so two pending spell intents give two SetSpells effects.
                    effects.Add(new(CommandKind.SetSpells, UnresolvedSpellsText));
                    break;

                case ResourceKey.Runes:
                    effects.Add(new(CommandKind.ApplyRunes, UnresolvedRunesText));
                    break;
            }
        }

        // Rune recovery is a separate, account-scoped latch whose reason the
        // message carries; it is added only when no intent already explains runes.
        if (_ledger?.OwnershipFor(accountKey) is { Latched: { } reason }
            && effects.All(e => e.Kind != CommandKind.ApplyRunes))
        {
            effects.Add(new(CommandKind.ApplyRunes, LatchText(reason)));
        }

        return effects;
    }

    /// <summary>
    /// Any reason not listed explicitly falls to the final arm, which reports a manual resolution.
    /// </summary>
    private static string LatchText(LatchReason reason) => reason switch
    {
        LatchReason.ChangedOutsideApp =>
            "The mobile rune page was changed outside this app. " +
            "Review it on this PC before applying again.",
        LatchReason.PostWriteMismatch =>
            "League showed different runes than requested. " +
            "Review the mobile page on this PC.",
        LatchReason.AmbiguousRecovery =>
            "The mobile rune page couldn't be identified safely. " +
            "Review it on this PC.",
        _ => "Rune recovery was resolved manually. Confirm the mobile page on this PC.",
    };

    /// <summary>
    /// Every capability is decided the same way: the static contract first,
    /// then each runtime fact, then the resource's own pending push. A
    /// resource with an unconfirmed write is blocked.
    /// </summary>
    private List<CapabilityStatus> CapabilityListLocked(
        ChampSelectState state, string accountKey,
        IReadOnlyList<UnresolvedEffect> unresolved)
    {
        // Mode fails when the queue is not in the configured list or the player is spectating.
        // When both hold, the spectating text is used.
        bool modeOK = _config.SupportedQueueIDs.Contains(state.QueueID) && !state.IsSpectating;
        var modeReason = state.IsSpectating
            ? "Spectating."
            : "This queue isn't supported for phone actions.";

        // Spells, runes and draft authorization all count only these three phases as editable.
        bool editable = state.TimerPhase is DraftPhase.Planning or DraftPhase.BanPick or DraftPhase.Finalization;

        // The checks run in a fixed order, and only the first failing one supplies the reason:
        // contract, then mode, then an ambiguous own action, then turn, phase and eligibility.
        string? lockReason = ContractReasonLocked(CommandKind.CommitAction);
        if (lockReason is null && !modeOK) lockReason = modeReason;
        if (lockReason is null && state.HasAmbiguousOwnAction)
        {
            lockReason = "Your current action is ambiguous; use the League client.";
        }

        if (lockReason is null)
        {
            if (state.OwnInProgressAction is { } action)
            {
                var legal = state.LegalChampionIDs;
                if (state.TimerPhase != DraftPhase.BanPick)
                {
                    lockReason = "Locking is only possible during ban & pick.";
                }
                else if (legal is null) lockReason = "Eligible champions are unknown.";
                else if (legal.Count == 0) lockReason = "No eligible champions.";
                else if (_ledger?.IntentFor(new ResourceKey.DraftAction(accountKey, _generation ?? "", state.GameID, action.Id)) is not null)
                {
                    // The ledger key combines account, generation (an empty string when none is
                    // set), game id and action id, so only an intent for this exact action blocks
                    // another lock.
                    lockReason = "An earlier lock/ban wasn't confirmed.";
                }
            }
            else lockReason = "Not your turn.";
        }

        // Spells and runes share one shape: contract, mode, phase, then the
        // resource's own unresolved effect.
        string? Missing(CommandKind kind, string phaseText)
        {
            // The first failing check wins, so a pending effect's explanation appears only when
            // contract, mode and phase all pass.
            var reason = ContractReasonLocked(kind);
            if (reason is null && !modeOK) reason = modeReason;
            if (reason is null && !editable) reason = phaseText;
            if (reason is null &&
                unresolved.FirstOrDefault(u => u.Kind == kind) is { } pending)
            {
                reason = pending.Explanation;
            }
            return reason;
        }

        var spellReason = Missing(CommandKind.SetSpells, "Spells can't be changed now.");
        var runeReason = Missing(CommandKind.ApplyRunes, "Runes can't be changed now.");
        // The catalog check runs last, so any earlier reason is kept rather than replaced.
        if (runeReason is null && _catalog is null) runeReason = "Rune checks aren't available on this PC.";
        if (spellReason is null && _catalog is null) spellReason = "Spell checks aren't available on this PC.";

        // The order is lock, spells, runes, then the two commands that are always disabled.
        return
        [
            new(CommandKind.CommitAction, lockReason is null, lockReason),
            new(CommandKind.SetSpells, spellReason is null, spellReason),
            new(CommandKind.ApplyRunes, runeReason is null, runeReason),

            // These two are listed but never enabled.
            new(CommandKind.DeclareChampion, false, ContractReasonLocked(CommandKind.DeclareChampion) ?? "Remote hover is off."),
            new(CommandKind.AcceptReadyCheck, false, "No ready check."),
        ];
    }

    /// <summary>
    /// Hands the phone a short-lived authorization for one draft, or nothing.
    /// </summary>
    private ActionAuthorization? AuthorizeDraftLocked(
        Session session, DraftContext draft, ChampSelectState state, long now)
    {
        // Each failed gate returns null: a host that isn't running, a session without a trusted
        // device, a non-editable phase, a stale strict read or a closed access lease.
        if (_lifecycle != HostLifecycle.Running ||
            session.DeviceID is not { } device || !IsTrustedLocked(device))
        {
            return null;
        }

        // Only while the draft is still editable.
        if (state.TimerPhase is not
            (DraftPhase.Planning or DraftPhase.BanPick or DraftPhase.Finalization))
        {
            return null;
        }

        // The last strict read must be no older than MaxAuthorizingReadAgeMs. With a read at 1000,
        // any now above 1000 plus that age is refused.
        if (_lastStrictReadAtMs is not { } read ||
            now - read > _config.MaxAuthorizingReadAgeMs)
        {
            return null;
        }
        if (!AccessOpenLocked() || _accessLease is not { } access)
        {
            return null;
        }

        // Reuse a live draft token for this session and context rather than
        // issuing another.
        var existing = _tokens.Values.FirstOrDefault(t =>
            !t.Revoked && t.Kind == TokenKind.Draft && t.SessionID == session.Id &&
            t.ContextID == draft.ContextID &&
            t.ExpiresAtMs - now > _config.TokenRenewBeforeMs);
        // A token is reused only while more than TokenRenewBeforeMs remains. The lifetime reported
        // to the phone is capped at 10000 ms, so a token with 25000 ms left reports 10000.
        if (existing is not null)
        {
            return new ActionAuthorization(
                existing.Token, draft.ContextID,
                Math.Min(existing.ExpiresAtMs - now, 10000L));
        }

        // Worked example: now 1000 and a lifetime of 60000 give 61000. A read at 900 with 20000 ms
        // remaining, a 2000 margin and a 1000 poll give 17900, which becomes the expiry unless the
        // access deadline is earlier. The remaining time counts from the read, not from now.
        var expiry = now + _config.TokenLifetimeMs;
        if (!state.IsInfinite)
        {
            // Never live past the live action window, which still has to cover
            // a phone poll interval and the safety margin.
            if (state.RemainingMs is not { } render || !WireLimits.IsValid(render, 600000L))
            {
                // A missing remaining time, or one outside 600000 ms, refuses authorization rather
                // than falling back to the configured lifetime.
                return null;
            }
            expiry = Math.Min(expiry,
                read + render - _config.TokenSafetyMarginMs - PollIntervalLocked());
        }
        expiry = Math.Min(expiry, access.DeadlineMs);

        // If the clamps leave less than MinimumTokenMs, no token is issued at all.
        if (expiry - now < _config.MinimumTokenMs)
        {
            return null;
        }

        var token = IssueTokenLocked(TokenKind.Draft, session, draft.AccountKey, draft.Generation,
            draft.ContextID, expiry, draft, null);
        // This call is made only when a new token is issued, never on reuse.
        PublishStampLocked();
        return new ActionAuthorization(
            token.Token, draft.ContextID,
            Math.Min(expiry - now, 10000L));
    }

    // -- Presentation ---------------------------------------------------------

    /// <summary>The host's view of things, computed under the lock.</summary>
    private string StatusSummaryLocked()
    {
        // A stopped host reports as stopped whatever it last observed.
        if (_lifecycle == HostLifecycle.Stopped) return StoppedText;
        // Any observation not matched here, null included, shows as starting.
        return _lastObservation switch
        {
            ClientObservation.ClientAbsent a => a.Detail,
            ClientObservation.AuthenticationFailed => "League authentication failed.",
            ClientObservation.SourceError e => "Read error: " + e.Detail,
            ClientObservation.Invalid i => "Unexpected League state: " + i.Detail,
            ClientObservation.NoAccount => "League is running; no account signed in.",
            ClientObservation.OutsideDraft d => $"Signed in · {d.Phase}",
            ClientObservation.ChampSelect { State: var state } =>
                $"Champion select · {QueueLabels.Label(state.QueueID)}",
            ClientObservation.ReadyCheck { State: var rc } => rc.Continuity switch
            {
                ReadyCheckContinuity.Stable => "Ready check · followed since it started",
                ReadyCheckContinuity.Verifying => "Ready check · confirming it",
                ReadyCheckContinuity.Unverifiable => "Ready check · " + (rc.UnverifiableReason ?? "can't be followed"),
                _ => "This PC got an older reading of this match after a newer one, so it can't use it.",
            },
            _ => "Starting…",
        };
    }

    // -- Small lock-scope helpers ---------------------------------------------

    private sealed class CandidateJob
    {
        /// <summary>
        /// Each job creates its own cancellation source, so cancelling one request leaves others
        /// running.
        /// </summary>
        public CandidateJob(string requestID, string draftID)
        {
            RequestID = requestID;
            DraftID = draftID;
            Cancellation = new CancellationTokenSource();
        }

        public string RequestID { get; }
        public string DraftID { get; }
        public CancellationTokenSource Cancellation { get; }
    }

    /// <summary>
    /// The digest and creation time are fixed at construction. The outcome and settlement time can
    /// be updated afterwards.
    /// </summary>
    private sealed class OperationRecord(string digest, CommandOutcome outcome, long createdAtMs)
    {
        public string Digest { get; } = digest;
        public CommandOutcome Outcome { get; set; } = outcome;
        public long CreatedAtMs { get; } = createdAtMs;
        public long? SettledAtMs { get; set; }
    }

    /// <summary>
    /// A live write permit with the access token and context it was issued for.
    /// </summary>
    private sealed record DraftPermitEntry(LiveWritePermit Permit, string Token, string ContextID);

    private sealed record Reservation(string IntentID, string OperationID);

    /// <summary>
    /// Starts from an abstaining answer with the detail, then overrides it to Failed and marks it
    /// incomplete.
    /// </summary>
    internal static CandidateAnswer FailedAnswer(string detail) =>
        CandidateAnswer.Abstain(detail) with
        {
            Status = CandidateStatus.Failed,
            Complete = false
        };

    private CommandOutcome SettleRunesOutcome(
        RuneOwnership value, CommandOutcome outcome, string intentID, string account) {
      // When the settlement cannot be recorded, the observed outcome is replaced by an unsaved
      // result that still carries League's message. Either way the pages League showed settle
      // the intent authoritatively; the outcome and the recorded ownership say how.
      if (!Settle(intentID, SettlementEvidence.Authoritative, (account, value))) {
        return Unsaved($"League showed: {outcome.Message}");
      }

      return outcome;
    }

    /// <summary>
    /// A snapshot that carries no draft and disables every command with the
    /// same reason.
    /// </summary>
    private DraftSnapshot UnavailableSnapshot(
        ClientStatus status, string detail, long? age, long interval,
        IReadOnlyList<UnresolvedEffect>? unresolved = null) => new(
            RiftProtocol.Version, _epoch, 0, _client.Source,
            status, detail, age, interval, null,
            new ProtocolList<CapabilityStatus>(
                Enum.GetValues<CommandKind>().Select(k =>
                    new CapabilityStatus(k, false, detail))),
            null, new ProtocolList<UnresolvedEffect>(unresolved ?? []), null);
}
