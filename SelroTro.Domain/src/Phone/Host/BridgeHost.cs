using System.Text;
namespace SelroTro.Domain.Phone.Host;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Phone.Protocol;

/// <summary>
/// Owns the phone bridge on the PC: a small retained settlement ledger and
/// bounded per-device command handling.
/// </summary>
public sealed partial class BridgeHost
{
    private const string UnsavedNote = " This PC couldn't update its recovery record.";

    /// <summary>
    /// Shown when League now shows another account or draft, so a result
    /// can't be checked against it.
    /// </summary>
    private const string ForeignReadbackNote =
        "League now shows another account or draft, so the result can't be checked here.";

    private const string NotPairedRefusalText = "This phone is no longer paired; nothing was sent.";

    private const string MobilePagePrefix = "Rift Mobile ";

    /// <summary>Shown when a phone write needs a decision record saved but
    /// disk refuses it.
    /// </summary>
    private const string RecordUnsafeText =
        "This PC couldn't record this change safely; nothing was sent.";

    /// <summary>
    /// Phone-visible summary for a league read <i>defect</i> (an unexpected
    /// exception escaping the source).
    /// </summary>
    private const string UnexpectedReadErrorText =
        "This PC couldn't read League (unexpected error).";

    /// <summary>
    /// Phone-visible summary for a league WRITE <i>defect</i> (an unexpected
    /// exception escaping the adapter or the derived post-write read).
    /// </summary>
    private const string UnexpectedWriteErrorText =
        "League's answer didn't arrive on this PC (unexpected error).";

    public const string NotAuthenticatedText = "This iPhone hasn't connected to this PC yet.";
    public const string UnknownDeviceText = "This iPhone isn't paired with this PC. Pair it again from this PC.";
    public const string BadCredentialText = "This iPhone's pairing with this PC isn't valid anymore. Pair it again from this PC.";
    public const string MalformedHelloText = "This iPhone sent an invalid connection request.";
    public const string PairingUnavailableText = "That pairing code isn't valid anymore. Show a new code on this PC.";
    public const string PairingSaveFailedText = "This PC couldn't save the pairing. Try again.";
    public const string WeakSecretText = "This iPhone's pairing key isn't strong enough. Try again.";
    public const string SessionLimitText = "Too many iPhone connections to this PC.";
    public const string ReplacedSessionText = "This iPhone connected again from another connection.";
    public const string StoppedText = "The iPhone host on this PC stopped.";
    public const string StoppedRefusalText = "The iPhone host on this PC stopped; nothing was sent.";
    public const string HostNotReadyText = "This PC isn't ready for iPhone connections yet.";
    public const string GoodbyeText = "Goodbye.";
    public const string ProtocolViolationText = "This iPhone sent a message this PC doesn't accept.";

    /// <summary>Shown when access to this iPhone is locked on this PC -- the
    /// refusal for every iPhone action while the lock stands.</summary>
    public const string AccessLockedRefusalText =
        "iPhone access to this PC is locked; nothing was sent.";

    /// <summary>Shown when the bridge clock can't be trusted; iPhone actions
    /// are refused with this reason.</summary>
    public const string ClockFaultText =
        "This PC's clock can't be trusted right now; iPhone actions stay off until LorleNia restarts.";

    private readonly HostConfiguration _config;
    private readonly IClientPort _client;
    private readonly IHostPersistence _persistence;
    private readonly HostClock _clock;
    private readonly Func<DateTimeOffset> _wallClock;
    private readonly Func<CommandKind, LiveWriteRefusal> _externalLiveGate;
    private readonly ILoadoutCatalog _catalog;
    private readonly IPreparationCandidateProvider _candidateProvider;
    private readonly IPresetLibraryProvider _presetProvider;
    private readonly IPresetAckStore _presetAcks;
    private readonly IHostRecoveryPort _recovery;
    private readonly Action<HostStatus> _statusChanged;
    private readonly LiveWriteAuthority _authority;
    private HostLifecycle _lifecycle;
    private HostInfo _hostInfo;
    private string _identityProblem;
    private string _ledgerProblem;
    private string _storeProblem;
    private RecoveryLedger _ledger;
    private long _sessionOrdinal;
    private PairingOffer _offer;
    private HostLease? _accessLease;
    private HostAccessReason _accessReason;
    /// <summary>
    /// Freshness for <see cref="HostStateMessage.AccessRevision"/>.
    /// </summary>
    private ulong _accessRevision;

    private const long PresetReceiptTimeoutMs = 15_000;
    private const int MaxRefusedPresetTriples = 8;
    private const string PresetReceiptUnreadableText = "Your iPhone sent a receipt this PC couldn't read.";

    /// <summary>
    /// Whether the persisted pending-receipt buffer has already been loaded.
    /// </summary>
    private bool _presetReceiptsLoaded;

    /// <summary>Set when the pending-receipt buffer could not be read.</summary>
    private string _presetReceiptProblem;

    private Phone.Protocol.PresetLibrarySnapshot _presetLibrary;

    private string _presetLibraryProblem;

    // --- Accept match (League ready check) ----------------------------------

    private const string ReadyCheckUnconfirmedText =
        "Your response may have reached League, but it couldn't be confirmed. It won't be sent again.";
    private const string ReadyCheckAcceptedText = "League shows you accepted the match.";
    private const string ReadyCheckDeclinedText = "League shows the match was declined.";
    private const string ReadyCheckNotAllowedText = "Accept match isn't allowed on this PC.";

    public const string SharedClearUnsavedText =
        "it was resolved on this PC, but the shared unfinished-action record couldn't be saved, " +
        "so phone actions stay paused. Acknowledge it again to retry";

    private const string NoRecoveryPortText =
        "this PC can't set aside an unreadable record here";

    /// <summary>A typed phone write closed because the League account or
    /// client changed. Nothing was sent.</summary>
    public const string AccountChangedClosedText =
        "The League account or client changed; nothing was sent.";

    /// <summary>A typed phone DRAFT write closed because the draft changed or
    /// League couldn't be read. Nothing was sent.</summary>
    public const string DraftChangedClosedText =
        "The draft changed or League couldn't be read; nothing was sent.";

    /// <summary>A typed phone MATCH command closed because the match changed
    /// or League couldn't be read. Nothing was sent.</summary>
    public const string MatchChangedClosedText =
        "The match changed or League couldn't be read; nothing was sent.";

    private ClientObservation _lastObservation;

    private long? _lastObservedAtMs;

    private long? _lastStrictReadAtMs;

    private long? _lastIngestStartedAtMs;

    private bool _accountKnown;

    private string _accountKey;

    private string _generation;

    private AccountIdentity _account;
    private DraftContext _draft;
    private ReadyCheckContext _check;
    private bool _labelsRequested;
    private ulong _sequence;

    private const long CountdownResetToleranceMs = 1_000;
    private const string UnresolvedCommitText =
        "An earlier lock/ban wasn't confirmed. Waiting for League to show the result; use the League client if needed.";
    private const string UnresolvedSpellsText =
        "An earlier spell change wasn't confirmed. Spells stay locked here until League shows the result or you resolve it on this PC.";
    private const string UnresolvedRunesText =
        "An earlier rune change wasn't confirmed. Resolve it on this PC.";

    /// <summary>
    /// Cancel and FORGET one session's candidate, under the gate. A
    /// superseded request, a socket death, and a stop all end the same
    /// way: the provider's token fires.
    /// </summary>
    private void CancelCandidateLocked(Session session)
    {
        var job = session.Candidate;
        if (job == null) return;
        session.Candidate = null;
        CancelJob(job);
    }

    /// <summary>Cancel a job's worker without letting a disposed source
    /// turn a normal cleanup into a host fault.</summary>
    private static void CancelJob(CandidateJob job)
    {
        // The returned task is not awaited. Only a synchronous ObjectDisposedException from a
        // source that was already disposed is swallowed.
        try { job.Cancellation.CancelAsync(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// End every session's accepted request whose draft is no longer the
    /// current one. The sessions remain authenticated.
    /// </summary>
    private void CancelStaleCandidatesLocked(string currentDraftID)
    {
        // Only the candidate is cancelled. The session itself stays open.
        foreach (Session live in _sessions.Values)
            if (live.Candidate != null && live.Candidate.DraftID != currentDraftID)
                CancelCandidateLocked(live);
    }

    /// <summary>
    /// Phone recommendation request: authenticate the session, replace its
    /// one-request slot, refuse honestly at every level of precondition, and
    /// race the provider against the request's own timeout and the whole
    /// host's stop -- all off the host's serialized gate.
    /// </summary>
    private void HandleCandidateRequest(string sessionID, CandidateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        IPreparationCandidateProvider provider;
        CandidateQuery query;
        CandidateJob job;
        lock (_gate)
        {
            if (!TryAuthenticatedSessionLocked(sessionID, out var session)) return;
            // The session's previous request is cancelled first, before any refusal, so a refused
            // newer request still supersedes the older one.
            CancelCandidateLocked(session);
            ExpireAccessIfNeededLocked();
            if (!CanSendProtectedLocked(session)) return;
            // A malformed request ends the whole session, not just the request.
            if (!request.IsWellFormed)
            {
                session.Sink.Send(new HostMessage.ClosingMessage(new Closing("Malformed request.")));
                session.Sink.Close("Malformed request.");
                _sessions.Remove(session.Id);
                DropSessionLocked(session);
                PublishStampLocked();
                return;
            }
            // All three must be known. A missing draft or account refuses with an empty draft ID.
            if (_lastObservation is not ClientObservation.ChampSelect snapshot ||
                _draft is not { } draft || _accountKey == null)
            {
                CandidateRefused(session, request, CandidateStatus.Refused,
                    "Not in champion select for an allowed account.", "");
                return;
            }
            var state = snapshot.State;
            if (draft.ContextID != request.ContextID)
            {
                CandidateRefused(session, request, CandidateStatus.Refused,
                    "The draft changed; choose again.", draft.DraftID);
                return;
            }
            if (request.ActionID is { } actionID)
            {
                var own = state.OwnInProgressAction;
                if (own is null || own.Id != actionID)
                {
                    CandidateRefused(session, request, CandidateStatus.Refused,
                        "That isn't your current action.", draft.DraftID);
                    return;
                }
                if (own.Kind != ClientActionKind.Pick)
                {
                    CandidateRefused(session, request, CandidateStatus.Refused,
                        "Recommendations are for your pick, not for bans.", draft.DraftID);
                    return;
                }
                // Live only as a legal choice: an absent set is absence,
                // never permission.
                if (state.LegalChampionIDs?.Contains(request.ChampionID) != true)
                {
                    CandidateRefused(session, request, CandidateStatus.Refused,
                        ChampionLabelLocked(request.ChampionID) + " isn't available to pick.",
                        draft.DraftID);
                    return;
                }
            }
            else if (!state.Actions.Any(a => a.ChampionID == request.ChampionID))
            {
                CandidateRefused(session, request, CandidateStatus.Refused,
                    "That isn't your locked champion.", draft.DraftID);
                return;
            }
            if (!_config.SupportedQueueIDs.Contains(state.QueueID) ||
                state.IsSpectating)
            {
                CandidateRefused(session, request, CandidateStatus.Unsupported,
                    "Recommendations aren't available for this queue.", draft.DraftID);
                return;
            }
            // Checked BEFORE the job registers: a PC without a source never
            // holds a candidate field.
            if (_candidateProvider == null)
            {
                CandidateRefused(session, request, CandidateStatus.Unsupported,
                    "No recommendation source is set up on this PC.", draft.DraftID);
                return;
            }
            provider = _candidateProvider;
            query = new CandidateQuery(
                request.ChampionID,
                ChampionLabelLocked(request.ChampionID),
                state.QueueID,
                state.LocalCell?.AssignedPosition);
            job = new CandidateJob(request.RequestID, draft.DraftID);
            // The job is the session's one request slot. Later deliveries check for this exact
            // instance by reference.
            session.Candidate = job;
        }
        // The race runs off the gate: nothing else may wait behind it.
        if (!Track(async () =>
        {
            var answer = await RaceCandidatesAsync(provider, query, job).ConfigureAwait(false);
            if (answer != null)
                DeliverCandidates(sessionID, request, job, query, answer);
        }))
        {
            // Track refused the work, so the slot is cleared only if it still holds this job. A
            // newer request that replaced it is kept.
            lock (_gate)
            {
                if (_sessions.TryGetValue(sessionID, out var live) &&
                    ReferenceEquals(live.Candidate, job))
                    live.Candidate = null;
            }
        }
    }

    private async Task<CandidateAnswer> RaceCandidatesAsync(
        IPreparationCandidateProvider provider, CandidateQuery query, CandidateJob job)
    {
        // One token covers all three ends: a superseding request or socket death on the job, the
        // host stop, and the per-request timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            job.Cancellation.Token, _stopCts.Token);
        linked.CancelAfter(_config.CandidateTimeoutMs);
        Task<CandidateAnswer> work;
        // Task.Run keeps a provider that blocks synchronously from stalling this method. A throw
        // while starting the work counts as a source failure.
        try { work = Task.Run(() => provider.CandidatesAsync(query, linked.Token)); }
        catch (Exception) { return FailedAnswer("The recommendation source failed."); }
        // This never completes on its own. It ends only when the linked token fires, and that
        // happens for any of the three reasons.
        var timeout = Task.Delay(Timeout.Infinite, linked.Token);
        if (await Task.WhenAny(work, timeout).ConfigureAwait(false) != work)
        {
            // The provider does not promise to react to our token: its
            // answer is now unwanted, and an UNWANTED FAULT must still
            // be consumed or the runtime reports it as unobserved.
            _ = work.ContinueWith(
                static t => _ = t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
            // If the job or the host was cancelled, the linked token's firing means a
            // cancellation, not a timeout. Only a plain timeout yields an "unavailable" answer.
            if (job.Cancellation.IsCancellationRequested || _stopCts.IsCancellationRequested)
                // A superseding request, a socket death, or the bridge's
                // own stop: no answer is delivered.
                return null;
            return FailedAnswer("The recommendation source didn't answer in time.");
        }
        // A provider returning null is treated as an unavailable answer, not passed on.
        try { return await work.ConfigureAwait(false) ?? FailedAnswer("The recommendation source returned nothing."); }
        catch (Exception) when (job.Cancellation.IsCancellationRequested || _stopCts.IsCancellationRequested)
        {
            // A provider woken BY the cancellation may surface its own
            // aborted-work fault: that is the cancellation's outcome, never
            // a source failure.
            return null;
        }
        catch (Exception) { return FailedAnswer("The recommendation source failed."); }
    }

    /// <summary>
    /// Delivers a finished answer, but only to the session whose current
    /// request it still is, and only while the same draft is current.
    /// </summary>
    private void DeliverCandidates(
        string sessionID, CandidateRequest request, CandidateJob job,
        CandidateQuery query, CandidateAnswer result)
    {
        ChampSelectState state;
        lock (_gate)
        {
            // A session that is gone or moved on to another request gets
            // nothing: the work completes for nobody.
            if (!_sessions.TryGetValue(sessionID, out var session) ||
                !ReferenceEquals(session.Candidate, job)) return;
            // The slot is cleared before the later checks, so an answer that then fails them is
            // still used up.
            session.Candidate = null;
            if (!CanSendProtectedLocked(session) ||
                _lastObservation is not ClientObservation.ChampSelect snapshot ||
                _draft?.DraftID != job.DraftID) return;
            state = snapshot.State;
            var candidates = result.Status == CandidateStatus.Available
                ? result.Candidates.Take(PreparationCandidates.MaxCandidates).Select(c => Sanitize(c, state)).ToList()
                : new();
            // Recommendations promised with nothing deliverable degrade to
            // the honest no-coverage status instead of carrying a message
            // the phone cannot act on.
            var status = result.Status == CandidateStatus.Available && candidates.Count == 0
                ? CandidateStatus.NoCoverage
                : result.Status;
            var message = new PreparationCandidates(
                request.RequestID,
                job.DraftID,
                request.ContextID,
                query.ChampionID,
                query.QueueID,
                Clip(QueueLabels.Label(query.QueueID)),
                Clip(result.Role),
                result.RoleBasis,
                status,
                Clip(result.StatusDetail),
                Clip(result.Source) ?? string.Empty,
                Clip(result.Provenance) ?? string.Empty,
                Clip(result.Scope),
                Clip(result.Patch),
                result.Freshness,
                Clip(result.FreshnessDetail),
                result.Complete,
                0,
                result.SourceQueueID,
                Clip(result.SourceQueueLabel),
                new ProtocolList<LoadoutCandidate>(candidates));
            // Revalidate the DTO: one bound violation must never throw out
            // of this handler while the gate is held.
            if (!message.IsWellFormed) return;
            session.Sink.Send(new HostMessage.Candidates(message));
        }
    }

    /// <summary>
    /// Re-clipping this bounded value and its rune page keeps the contract
    /// one-sided: a record whose strings grow past the shared wire bounds
    /// can never abort the batch that carries it. A page failing the
    /// catalog's validation is dropped HERE, at the source boundary.
    /// </summary>
    private LoadoutCandidate Sanitize(LoadoutCandidate candidate, ChampSelectState state)
    {
        // The ID is cut to 64 UTF-16 chars. An empty ID becomes "candidate" below.
        var candidateID = candidate.CandidateID.Length > 64
            ? candidate.CandidateID[..64]
            : candidate.CandidateID;
        var runes = candidate.Runes;
        var runesNote = Clip(candidate.RunesNote);
        // With no catalog, every rune page is dropped, since none can be checked.
        if (runes != null && (_catalog == null || _catalog.ValidateRunes(runes).Count > 0))
        {
            runes = null;
            runesNote = _catalog == null
                ? "This PC can't check rune pages."
                : "The rune page isn't valid in this PC's rune catalog.";
        }
        else if (runes == null && runesNote == null)
            runesNote = "No rune page in this recommendation.";
        var spell1 = candidate.Spell1ID;
        var spell2 = candidate.Spell2ID;
        var spellsNote = Clip(candidate.SpellsNote);
        // Spells survive only as a validated pair. A note on validated spells is cleared, so it
        // can't contradict them.
        if (candidate.Spells is (var s1, var s2))
        {
            if (_catalog == null ||
                _catalog.ValidateSpells(s1, s2, state.AllowedSpellIDs) != null)
            {
                spell1 = null;
                spell2 = null;
                spellsNote = _catalog == null
                    ? "This PC can't check summoner spells."
                    : "The recommended spells aren't available in this mode.";
            }
            else spellsNote = null;
        }
        else
        {
            spell1 = null;
            spell2 = null;
            if (spellsNote == null)
                spellsNote = "No spells in this recommendation.";
        }
        // A surviving rune page drops a stale note's claim.
        if (runes != null) runesNote = null;
        return new LoadoutCandidate(
            candidateID.Length == 0 ? "candidate" : candidateID,
            Clip(candidate.Label) ?? "Recommendation",
            runes,
            runesNote,
            spell1,
            spell2,
            spellsNote,
            Clip(candidate.Provenance),
            Clip(candidate.Scope),
            Clip(candidate.Patch));
    }

    /// <summary>
    /// Strip characters a label is forbidden to carry (control characters,
    /// newlines) and clip to the shared grapheme label bound, before the
    /// DTO's own bound check, whose overflow would throw under the host gate.
    /// </summary>
    private static string Clip(string text)
    {
        if (text == null) return null;
        var kept = new StringBuilder(text.Length);
        // The text is walked by Unicode scalar, so surrogate pairs stay whole. Only control and
        // newline scalars are removed.
        foreach (var rune in text.EnumerateRunes())
            if (!ProtocolText.IsControl(rune) && !ProtocolText.IsNewline(rune))
                kept.Append(rune.ToString());
        // The cut is at 120 graphemes, so a combined character is never split.
        return ProtocolText.PrefixGraphemes(kept.ToString(), PreparationCandidates.MaxTextLength);
    }

    /// <summary>Only an authoritative settlement or a proven non-submission
    /// credits clear-to-send.</summary>
    private static LiveWriteClearance? Clearance(SettlementEvidence evidence) => evidence switch
    {
        SettlementEvidence.Authoritative => new LiveWriteClearance.AuthoritativeSettlement(),
        SettlementEvidence.ProvenNoSubmission => new LiveWriteClearance.ProvenNoSubmission(),
        _ => null
    };

    /// <summary>
    /// Sends one command result to one session.
    /// </summary>
    private void SendResultLocked(Session session, string commandID, CommandOutcome outcome)
    {
        session.Sink.Send(new HostMessage.CommandResultMessage(
            new CommandResult(commandID, _epoch, outcome)));
    }

    /// <summary>
    /// Phone command: authenticate the session, validate the envelope against
    /// the ledger and every resource bound under the serialized gate, then
    /// execute off the gate. Every refusal is one typed result.
    /// </summary>
    private void HandleCommand(string sessionID, CommandEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        string deviceID;
        OperationRef key;
        lock (_gate)
        {
            if (!TryAuthenticatedSessionLocked(sessionID, out var session)) return;
            deviceID = session.DeviceID;
            ExpireAccessIfNeededLocked();
            if (!CanSendProtectedLocked(session))
            {
                SendResultLocked(session, envelope.CommandID, CommandOutcome.NotSubmitted(
                    RefusalCode.AuthorizationRevoked, AccessLockedRefusalText));
                return;
            }
            // A clock that can't be trusted fails closed before the
            // envelope's own freshness check.
            if (!_clock.TryNow(out var now))
            {
                ExpireAccessIfNeededLocked();
                SendResultLocked(session, envelope.CommandID,
                    CommandOutcome.NotSubmitted(RefusalCode.AuthorizationRevoked, ClockFaultText));
                return;
            }
            var refusal = ValidateCommandLocked(session, envelope, now, out key);
            // Every refusal is returned as a typed outcome -- never a thrown
            // host error.
            if (refusal != null)
            {
                SendResultLocked(session, envelope.CommandID, refusal);
                return;
            }
            // This is incremented under the same gate hold that recorded the operation.
            // FinishCommand decrements it on every path, including the one where Track refuses.
            session.InFlight++;
        }
        if (!Track(async () =>
        {
            CommandOutcome outcome;
            try
            {
                outcome = await ProcessAsync(envelope, deviceID, sessionID, key).ConfigureAwait(false);
            }
            catch (Exception)
            {
                outcome = CommandOutcome.Unknown(
                    "this PC hit an internal error; the result isn't confirmed.");
            }
            // This runs even when ProcessAsync throws. The thrown case is recorded as Unknown
            // rather than lost, so the operation stays unsettled and its in-flight slot is
            // released.
            FinishCommand(sessionID, key, outcome);
        }))
        {
            // Track refused the work, so nothing ran. The outcome is a proven NotSubmitted, which
            // settles the record and frees the slot.
            FinishCommand(sessionID, key, CommandOutcome.NotSubmitted(
                RefusalCode.AuthorizationRevoked, StoppedRefusalText));
        }
    }

    /// <summary>
    /// Validates version, epoch, fields, digest, replay, rate and quota. A
    /// first-seen operation is recorded as submitted and returned to the
    /// caller for execution; every refusal is one bounded result, never a
    /// thrown host error. Caller holds _gate.
    /// </summary>
    private CommandOutcome? ValidateCommandLocked(
        Session session, CommandEnvelope envelope, long now, out OperationRef key)
    {
        var deviceID = session.DeviceID;
        key = new OperationRef(deviceID, _epoch, envelope.CommandID);
        if (envelope.ProtocolVersion != 2)
            return CommandOutcome.NotSubmitted(
                RefusalCode.ProtocolMismatch,
                RiftProtocol.CommandMismatchTextFor(envelope.ProtocolVersion));
        if (!string.Equals(envelope.BridgeEpoch, _epoch, StringComparison.Ordinal))
            return CommandOutcome.NotSubmitted(
                RefusalCode.StaleEpoch, "LorleNia on this PC restarted; this request was not sent.");
        if (!envelope.HasWellFormedFields)
            return CommandOutcome.NotSubmitted(RefusalCode.Malformed, "Malformed request.");
        var digest = envelope.RecomputedDigest;
        // Compared as UTF-8 bytes in constant time, so response timing doesn't show how long a
        // prefix of the digest matched.
        if (!ProtocolBytes.ConstantTimeEqual(Encoding.UTF8.GetBytes(digest), Encoding.UTF8.GetBytes(envelope.PayloadDigest)))
            return CommandOutcome.NotSubmitted(RefusalCode.DigestMismatch, "The request contents didn't match their digest; nothing was sent.");
        // A repeat of a known command ID is answered from the ledger before the rate and quota
        // checks. An honest retry gets the stored outcome, even a still-pending one, and is never
        // executed twice.
        if (_operations.TryGetValue(key, out var existing))
        {
            // The same ID with a different digest is refused rather than replayed, so one ID can
            // never stand for two different payloads.
            if (!string.Equals(existing.Digest, digest, StringComparison.Ordinal))
                return CommandOutcome.NotSubmitted(
                    RefusalCode.CommandIDReuse, "This request ID was already used with different contents.");
            return existing.Outcome;
        }
        // A retained replay above never spends the caller's fresh-command quota.
        if (!AllowRateLocked(deviceID, now))
            return CommandOutcome.NotSubmitted(RefusalCode.RateLimited, "Too many requests; slow down.");
        // Settled records past their retention are purged before the quota counts. Without this,
        // finished work would keep filling the per-device and host-wide limits.
        PurgeOperationsLocked(now);
        // Both bounds count only retained records. Pending ones are never purged here, because
        // their SettledAtMs is null.
        if (_operations.Keys.Count(k => k.DeviceID == deviceID) >= _config.PerDeviceOperationLimit ||
            _operations.Count >= _config.HostOperationLimit)
            return CommandOutcome.NotSubmitted(RefusalCode.QuotaExhausted, "Too many recent requests are still tracked; try again shortly.");
        // Checked last, after the replay path. A retry of a command that is still running gets its
        // stored outcome instead of Busy.
        if (session.InFlight >= _config.CommandsInFlightPerSession)
            return CommandOutcome.NotSubmitted(
                RefusalCode.Busy, "This request is already being processed; nothing was sent.");
        // Refusals are not recorded: an abusive device must not be able to
        // burn host-wide capacity on requests that will be refused anyway.
        _operations[key] = new OperationRecord(
            digest, CommandOutcome.Submitted("Still processing."), now);
        return null;
    }

    /// <summary>
    /// Per-device sliding window: at most the configured number of commands
    /// per second.
    /// </summary>
    private bool AllowRateLocked(string deviceID, long now)
    {
        if (!_rateWindow.TryGetValue(deviceID, out var window))
            _rateWindow[deviceID] = window = new Queue<long>();
        // The window keeps only stamps younger than CountdownResetToleranceMs (one second), so its
        // length is the count of fresh commands in the last second. With a limit of 5 and stamps
        // at 0, 200, 400, 600 and 800 ms, a command at 900 ms is refused; at 1000 ms the stamp
        // from 0 drops out and it passes.
        while (window.Count > 0 && now - window.Peek() >= CountdownResetToleranceMs)
            window.Dequeue();
        // A refused command is never enqueued, so a flood of refusals doesn't push the window
        // forward and lock the device out for longer.
        if (window.Count >= _config.CommandsPerSecond) return false;
        window.Enqueue(now);
        return true;
    }

    private void FinishCommand(string sessionID, OperationRef key, CommandOutcome outcome)
    {
        lock (_gate)
        {
            RecordLocked(outcome, key);
            if (_sessions.TryGetValue(sessionID, out var session) && session.InFlight > 0)
                session.InFlight--;
            // Results from an older epoch, or after the host stops running, are still stored but
            // never sent. Sessions of a restarted bridge don't see results from before the
            // restart.
            if (_lifecycle == HostLifecycle.Running && key.Epoch == _epoch)
            {
                SendResultToDeviceLocked(key, outcome);
                PushSnapshotsLocked();
            }
        }
        RaiseStatus();
    }

    /// <summary>
    /// Sends a result to every session of the command's device, oldest first.
    /// </summary>
    private void SendResultToDeviceLocked(OperationRef key, CommandOutcome outcome)
    {
        // The session list is copied before iterating. Each session is checked again, so a device
        // with several connections gets the result only on sessions still allowed protected
        // traffic.
        foreach (var session in _sessions.Values
                     .Where(s => s.DeviceID == key.DeviceID)
                     .OrderBy(s => s.Ordinal)
                     .ToList())
        {
            if (CanSendProtectedLocked(session))
                SendResultLocked(session, key.CommandID, outcome);
        }
    }

    /// <summary>
    /// Stores an outcome on its retained operation. A submitted or unknown
    /// outcome stays unsettled unless retired; anything else is stamped as
    /// settled so it can later be purged.
    /// </summary>
    private void RecordLocked(CommandOutcome outcome, OperationRef key, bool retired = false)
    {
        // A key from a past epoch, or one already purged, is ignored, so a late result can't bring
        // back a record.
        if (key.Epoch != _epoch || !_operations.TryGetValue(key, out var record)) return;
        record.Outcome = outcome;
        // Submitted and Unknown stay unsettled and are exempt from purging, unless the caller
        // marks them retired.
        bool pending = !retired &&
            (outcome.Kind == OutcomeKind.Submitted || outcome.Kind == OutcomeKind.Unknown);
        // A settled outcome is stamped with the current clock time. If the clock can't give one,
        // it falls back to the record's creation time, so it ages out sooner rather than never.
        record.SettledAtMs = pending ? null : _clock.Now ?? record.CreatedAtMs;
    }

    private void Notify(CommandOutcome outcome, OperationRef key, bool retired = false)
    {
        lock (_gate)
        {
            // This epoch check comes before RecordLocked, which checks the epoch again itself. It
            // also stops a stale result from reaching devices.
            if (key.Epoch != _epoch) return;
            RecordLocked(outcome, key, retired);
            if (_lifecycle == HostLifecycle.Running)
                SendResultToDeviceLocked(key, outcome);
        }
    }

    private void PurgeOperationsLocked(long now)
    {
        foreach (var (key, record) in _operations.ToList())
        {
            if (record.SettledAtMs is long settledAt && now - settledAt >= _config.SettledRetentionMs)
                _operations.Remove(key);
        }
        foreach (var (deviceID, window) in _rateWindow.ToList())
        {
            // This applies the same one-second expiry as AllowRateLocked. Emptied windows are
            // removed so the map stays bounded by recently active devices.
            while (window.Count > 0 && now - window.Peek() >= CountdownResetToleranceMs)
                window.Dequeue();
            if (window.Count == 0)
                _rateWindow.Remove(deviceID);
        }
    }

    private Task<CommandOutcome> ProcessAsync(
        CommandEnvelope envelope, string deviceID, string sessionID, OperationRef key)
    {
        // Every payload other than accept-ready-check goes down the draft path.
        if (envelope.Payload is not CommandPayload.AcceptReadyCheck accept)
            return ExecuteDraftAsync(envelope, deviceID, key);
        return ExecuteReadyCheckAcceptAsync(envelope, accept.CheckID, deviceID, sessionID, key);
    }
}
