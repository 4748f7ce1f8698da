/*
 * Turns League client reads into host state and pushes snapshots to phone sessions.
 * ObserveAndIngestTimedAsync reads one observation from _client, turns a null result or a failure
 * into a refusing observation, and passes it to IngestLocked while _gate is held. IngestLocked
 * discards superseded ready checks and out-of-order reads, resets everything on an account or
 * generation change, and calls UpdateContextsLocked, which rebuilds the draft and ready-check
 * contexts and revokes tokens, permits and gates that no longer match. SendSnapshotLocked builds
 * each session's view with BuildSnapshotLocked and sends it only when content, tokens, the
 * countdown end or the heartbeat call for it. The methods named with Locked are called here with
 * _gate already held.
 */
using System.Globalization;
using System.Linq;

namespace SelroTro.Domain.Phone.Host;

using Protocol;

public sealed partial class BridgeHost
{
    /// <summary>
    /// The poll interval follows the stored observation: ActivePollMs for our own action in
    /// progress, a ready check, or the "Matchmaking" phase; DraftPollMs for champion select with no
    /// action of our own; AbsentPollMs when the client is absent; IdlePollMs otherwise, including
    /// before the first read.
    /// </summary>
    long PollIntervalLocked() => _lastObservation switch
    {
        ClientObservation.ChampSelect champ
        => champ.State.OwnInProgressAction is not null ? _config.ActivePollMs : _config.DraftPollMs,
        ClientObservation.ReadyCheck => _config.ActivePollMs,
        ClientObservation.OutsideDraft { Phase: "Matchmaking" } => _config.ActivePollMs,
        ClientObservation.ClientAbsent => _config.AbsentPollMs,
        _ => _config.IdlePollMs
    };

    async Task<ClientObservation> ObserveAndIngestAsync(CancellationToken cancellationToken)
    {
        var (observation, startedAt) = await ObserveAndIngestTimedAsync(cancellationToken).ConfigureAwait(false);
        return observation;
    }

    /// <summary>Reads and ingests one observation; the timed form also
    /// returns the monotonic start timestamp of the read (null when the
    /// clock can't be trusted), so pumps can pace on the actual read time.
    /// </summary>
    async Task<(ClientObservation, long?)> ObserveAndIngestTimedAsync(CancellationToken cancellationToken)
    {
        // Without a trusted start time there is no read. Access expiry still runs, and a
        // SourceError with a null timestamp is returned without being ingested, so the stored
        // observation stays as it was.
        if (!_clock.TryNow(out var startedAt))
        {
            lock (_gate) ExpireAccessIfNeededLocked();
            return (new ClientObservation.SourceError(ClockFaultText), null);
        }
        ClientObservation observation;
        try
        {
            // A null result becomes Invalid, so ingestion always receives a non-null observation.
            observation = await _client.ObserveAsync(cancellationToken).ConfigureAwait(false)
                          ?? new ClientObservation.Invalid("no observation");
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates, and nothing is ingested.
            throw;
        }
        catch (Exception)
        {
            // Any other read failure becomes a refusing reading, which closes all live actuation
            // on ingest.
            observation = new ClientObservation.SourceError(UnexpectedReadErrorText);
        }
        // Ingest keys on the read's start time, so ordering follows when reads began, not when
        // they finished.
        lock (_gate) IngestLocked(observation, startedAt);
        return (observation, startedAt);
    }

    void IngestLocked(ClientObservation observation, long startedAt)
    {
        if (observation is ClientObservation.ReadyCheck check
            && check.State is { IsSuperseded: true })
        {
            // A superseded check is not stored; the last real reading stays
            // authoritative, so the entire commit (clock stamp included) is
            // skipped.
            return;
        }
        // Example: reads start at 100 and 120 and finish in reverse order; 120 is stored first,
        // then the read from 100 is dropped because 100 < 120.
        if (_lastIngestStartedAtMs is { } last && startedAt < last)
        {
            // Strict reads gate live submission; an older strict read must not
            // reopen the gate or smear a newer error/failure reading.
            return;
        }
        _lastIngestStartedAtMs = startedAt;
        _lastObservation = observation;
        // The liveness stamp is the completion time of the observation that is
        // stored; only its strictness is pinned to the read start.
        _lastObservedAtMs = _clock.Now ?? startedAt;
        // Refusing readings update the stored observation and liveness stamp but not
        // _lastStrictReadAtMs, so snapshot age and countdown end stay anchored to the last
        // accepted read. With no champion select or ready check stored, UpdateContextsLocked finds
        // no matching context and revokes every live token.
        if (observation is ClientObservation.ClientAbsent
            or ClientObservation.AuthenticationFailed
            or ClientObservation.SourceError
            or ClientObservation.Invalid)
        {
            // Every refusing observation closes all live tokens and
            // draft/ready-check permits.
            UpdateContextsLocked(); // a non-reading closes actuation
            return;
        }
        // Only accepted readings move the strict read time, which gates label requests and anchors
        // the observation age and the phase end.
        _lastStrictReadAtMs = startedAt;
        // The key is null when the observation carries no account. The first accepted read always
        // counts as a change because _accountKnown starts false.
        var accountKey = observation.Account is { } account ? AccountKey(account) : null;
        var generation = observation.ClientGeneration;
        // A new account key or client generation revokes all tokens, closes all permits and gates,
        // and clears both contexts before UpdateContextsLocked rebuilds them from this reading.
        if (!_accountKnown || accountKey != _accountKey || generation != _generation)
        {
            _accountKnown = true;
            _accountKey = accountKey;
            _generation = generation;
            _account = observation.Account;
            RevokeAllTokensLocked(AccountChangedClosedText);
            CloseAllDraftPermitsLocked(AccountChangedClosedText);
            CloseAllReadyCheckGatesLocked(AccountChangedClosedText);
            _draft = null;
            _check = null;
            PublishStampLocked();
        }
        UpdateContextsLocked();
    }

    void UpdateContextsLocked()
    {
        // A draft context comes only from champion select, and a check context only from a ready
        // check; any other reading leaves both null.
        var draft = _lastObservation is ClientObservation.ChampSelect champ ? DraftContextFor(champ) : null;
        ReadyCheckContext check = null;
        var actionable = false;
        if (_lastObservation is ClientObservation.ReadyCheck rc)
        {
            check = ReadyCheckContextFor(rc);
            actionable = rc.State.IsActionable;
        }
        // Any live token whose context no longer matches the current reading
        // is revoked.
        foreach (var token in _tokens.Values.Where(t => !t.Revoked).ToList())
        {
            // A ready-check token stays live only while the check is actionable and has the same
            // CheckID. Every other token needs a draft with the same ContextID. The token list is
            // copied before iterating.
            var current = token.Kind == TokenKind.ReadyCheck
                ? check is not null && actionable && token.ContextID == check.CheckID
                : draft is not null && token.ContextID == draft.ContextID;
            if (!current)
                RevokeTokenLocked(token,
                    token.Kind == TokenKind.ReadyCheck ? MatchChangedClosedText : DraftChangedClosedText);
        }
        // Draft permits pin the specific draft they were issued for; the
        // draft closing or being replaced revokes them. Accept permits
        // require the same actionable check.
        CloseStaleDraftPermitsLocked(draft?.ContextID, DraftChangedClosedText);
        // A non-actionable check is passed as null, so accept gates close even though the check
        // context is still stored.
        CloseStaleReadyCheckGatesLocked(actionable ? check : null, MatchChangedClosedText);
        // Candidates are matched on DraftID, which leaves out our own action, so they survive
        // action changes within one draft that revoke ContextID-bound tokens and permits.
        CancelStaleCandidatesLocked(draft?.DraftID);
        _draft = draft;
        _check = check;
        PublishStampLocked();
    }

    DraftContext DraftContextFor(ClientObservation.ChampSelect observation)
    {
        var key = AccountKey(observation.AccountID);
        var state = observation.State;
        var own = state.OwnInProgressAction;
        var culture = CultureInfo.InvariantCulture;
        var generationID = observation.ClientGenerationID;
        // The context ID adds our own action's ID, wire name and champion (only when positive) to
        // the account, generation, game and cell, with "-" for each missing part. Example: the
        // champion going from 0 to a positive ID changes the last part from "-" to that ID, giving
        // a new context.
        var contextId = ContextKey(key, generationID, state.GameID.ToString(culture),
            state.LocalCellID.ToString(culture),
            own?.Id.ToString(culture) ?? "-",
            own?.Wire is { } wire ? WireEnum.Name(wire) : "-",
            own is { ChampionID: > 0 } ? own.ChampionID.ToString(culture) : "-");
        // The draft ID leaves out the action parts, so it stays the same for one game and cell
        // across every action.
        var draftId = ContextKey("draft", key, generationID, state.GameID.ToString(culture),
            state.LocalCellID.ToString(culture));
        return new DraftContext(
            key, generationID, state.GameID, state.LocalCellID,
            contextId, draftId,
            own?.Id, own?.Wire,
            own is { ChampionID: > 0 } ? own.ChampionID : null);
    }

    ReadyCheckContext ReadyCheckContextFor(ClientObservation.ReadyCheck observation)
    {
        // A check without a lifecycle ID has no context, which revokes ready-check tokens and
        // closes gates.
        if (observation.State.LifecycleID is not { } id) return null;
        var key = AccountKey(observation.AccountID);
        return new ReadyCheckContext(
            key, observation.ClientGenerationID, id,
            ContextKey("readycheck", key, observation.ClientGenerationID, id),
            observation.State.LifecycleGameID);
    }

    // ----- adapter contracts -----

    async Task RefreshContractsAsync(CancellationToken cancellationToken)
    {
        // Contracts are fetched outside the lock, one kind at a time; a failed fetch is recorded
        // as null.
        var fetched = new Dictionary<CommandKind, AdapterContract>();
        foreach (var kind in Enum.GetValues<CommandKind>())
        {
            try
            {
                fetched[kind] = await _client.ContractAsync(kind, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                fetched[kind] = null;
            }
        }
        lock (_gate)
        {
            // Each fetched contract replaces the stored one; a kind whose
            // contract couldn't be read is dropped.
            foreach (var (kind, contract) in fetched)
            {
                // With the entry removed, ContractReasonLocked reports "Adapter status unknown."
                // for that kind.
                if (contract is null) _contracts.Remove(kind);
                // An approved-for-writes claim is cross-checked against the
                // live write authority: a protection refused for this kind
                // can never be approved.
                else if (contract.ApprovedForWrites
                         && _authority.AvailabilityRefusal(kind) is { } refusal)
                    _contracts[kind] = contract with { ApprovedForWrites = false, Reason = refusal.Message };
                else _contracts[kind] = contract;
            }
        }
    }

    /// <summary>
    /// Null, meaning no refusal, comes only from a stored contract approved for writes; otherwise
    /// the contract's reason or a fixed message is returned.
    /// </summary>
    string ContractReasonLocked(CommandKind kind) =>
        !_contracts.TryGetValue(kind, out var contract) ? "Adapter status unknown."
        : !contract.ApprovedForWrites ? contract.Reason ?? "Not approved on this PC."
        : null;

    void PurgeExpiredLocked()
    {
        // Tokens are dropped once they have been expired for SettledRetentionMs. Example: expiry
        // 1000 and retention 5000 keep the token until now reaches 6000.
        if (!_clock.TryNow(out var now)) return; // fail closed
        foreach (var (id, token) in _tokens.ToList())
            if (now - token.ExpiresAtMs >= _config.SettledRetentionMs)
                _tokens.Remove(id);
        PurgeOperationsLocked(now);
        PairingStatusLocked();
    }

    void RequestLabelsIfNeeded()
    {
        lock (_gate)
        {
            // Labels are requested once, after a strict read while running;
            // unknown raw IDs stay "Champion <id>".
            if (_labelsRequested || !_lastStrictReadAtMs.HasValue || _lifecycle != HostLifecycle.Running) return;
            // The flag is set under the lock before the fetch starts, so overlapping calls start
            // only one fetch.
            _labelsRequested = true;
        }
        Track(async () =>
        {
            IReadOnlyDictionary<long, string> fetched;
            try
            {
                fetched = await _client.ChampionLabelsAsync(_stopCts.Token).ConfigureAwait(false);
            }
            catch
            {
                fetched = null;
            }
            lock (_gate)
            {
                // Only positive IDs with non-blank labels of at most 40 characters are kept; a
                // failed fetch counts as empty.
                var labels = (fetched ?? new Dictionary<long, string>())
                    .Where(kv => kv.Key > 0 && !string.IsNullOrWhiteSpace(kv.Value) && kv.Value.Length <= 40)
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                if (labels.Count == 0)
                {
                    // An empty result clears the flag, so the next call fetches again.
                    _labelsRequested = false; // retried on the next request
                    return;
                }
                // A successful fetch replaces the whole map and pushes fresh snapshots to every
                // session.
                _labels = labels;
                PushSnapshotsLocked();
            }
        });
    }

    /// <summary>
    /// An unknown ID falls back to "Champion " plus the invariant-culture number.
    /// </summary>
    string ChampionLabelLocked(long id) =>
        _labels.TryGetValue(id, out var label) ? label : "Champion " + id.ToString(CultureInfo.InvariantCulture);

    // ----- snapshot push -----

    void HandleRequestSnapshot(string sessionID)
    {
        lock (_gate)
        {
            // Requests from sessions that aren't authenticated are ignored.
            if (!TryAuthenticatedSessionLocked(sessionID, out var session)) return;
            ExpireAccessIfNeededLocked(); // fail closed even when the pump is idle/unstarted
            // forceScreenState skips the duplicate check, so the requester gets a snapshot
            // whenever sending is permitted and the clock reads.
            SendSnapshotLocked(session, forceScreenState: true);
        }
    }

    void PushSnapshotsLocked()
    {
        // Sessions are sent to in Ordinal order from a copied list.
        foreach (var session in _sessions.Values.OrderBy(s => s.Ordinal).ToList())
            SendSnapshotLocked(session, forceScreenState: false);
    }

    void SendSnapshotLocked(Session session) => SendSnapshotLocked(session, forceScreenState: false);

    void SendSnapshotLocked(Session session, bool forceScreenState)
    {
        // Nothing is sent without permission for the session or a trusted time.
        if (!CanSendProtectedLocked(session) || !_clock.TryNow(out var now)) return;
        DraftSnapshot snapshot;
        snapshot = BuildSnapshotLocked(session, now);
        // The blanked copy compares content apart from sequence, age, countdown and tokens; tokens
        // are compared on their own as one joined string.
        var content = Blanked(snapshot);
        var tokens = $"{snapshot.Authorization?.Token}|{snapshot.ReadyCheck?.Authorization?.Token}";
        var phaseEndsAt = PhaseEndLocked(snapshot);
        var heartbeatMs = HeartbeatLocked(session, snapshot);
        // A heartbeat is due when nothing has been sent yet or the interval has passed since the
        // last send.
        var heartbeatDue = session.LastSnapshotAtMs is not { } lastSnapshot
            || now - lastSnapshot >= heartbeatMs;
        // A timer reset to identical content is otherwise invisible to a
        // content blank, so a large end shift with unchanged tokens resends
        // immediately.
        var phaseChanged = phaseEndsAt is { } endsAt && session.LastSentPhaseEndMs is { } prior
                           && Math.Abs(endsAt - prior) > CountdownResetToleranceMs;
        // The send is skipped only when nothing forces it, no heartbeat is due, the end hasn't
        // shifted, and both the tokens and the blanked content match the last send.
        if (!forceScreenState && !heartbeatDue && !phaseChanged
            && tokens == session.LastSentTokens && Equals(content, session.LastSentContent)) return;
        // The sequence is shared by all sessions and advances only on an actual send.
        session.Sink.Send(new HostMessage.Snapshot(snapshot with { Sequence = ++_sequence }));
        session.LastSentContent = content;
        session.LastSentTokens = tokens;
        session.LastSentPhaseEndMs = phaseEndsAt;
        session.LastSnapshotAtMs = now;
    }

    long HeartbeatLocked(Session session, DraftSnapshot snapshot)
    {
        // Draft and ready-check snapshots use the draft heartbeat.
        if (snapshot.Status is ClientStatus.InDraft or ClientStatus.ReadyCheck)
            return _config.DraftHeartbeatMs;
        return session.QuietIdle
               && snapshot.Status == ClientStatus.NotInDraft
               && _lastObservation is ClientObservation.OutsideDraft { Phase: var phase }
               && phase != "Matchmaking"
               && session.DeviceID is { } deviceId && IsTrustedLocked(deviceId)
            ? Math.Min(WireFeature.QuietIdleMaxHeartbeatMs, Math.Max(_config.IdleHeartbeatMs, _config.QuietIdleHeartbeatMs))
            : _config.IdleHeartbeatMs;
    }

    long? PhaseEndLocked(DraftSnapshot snapshot)
    {
        // The end is the strict read time plus the remaining time; an infinite timer or no
        // accepted read yet gives null.
        if (snapshot.Draft?.Timer is { IsInfinite: false, RemainingMs: { } remaining }
            && _lastStrictReadAtMs is { } readAt)
            return readAt + remaining;
        return null;
    }

    /// <summary>
    /// Zeroing the fields that change with every send lets equal screens compare as equal.
    /// </summary>
    static DraftSnapshot Blanked(DraftSnapshot snapshot)
    {
        var draft = snapshot.Draft;
        var auth = snapshot.Authorization;
        var check = snapshot.ReadyCheck;
        var checkAuth = check?.Authorization;
        return snapshot with
        {
            Sequence = 0,
            ObservationAgeMs = null,
            Draft = draft?.Timer is { RemainingMs: not null }
                ? draft with { Timer = draft.Timer with { RemainingMs = 0 } }
                : draft,
            Authorization = auth is null ? null : auth with { Token = "", ExpiresInMs = 0 },
            ReadyCheck = check is null ? null : check with
            {
                Authorization = checkAuth is null ? null : checkAuth with { Token = "", ExpiresInMs = 0 }
            },
        };
    }

    DraftSnapshot BuildSnapshotLocked(Session session, long now)
    {
        // Age is clamped to the range from 0 to MaxObservationAgeMs, so a read time ahead of now
        // gives 0; it is null before any accepted read.
        var age = _lastStrictReadAtMs is { } readAt ? Math.Clamp(now - readAt, 0, WireLimits.MaxObservationAgeMs) : (long?)null;
        var interval = Math.Min(PollIntervalLocked(), WireLimits.MaxPollIntervalMs);
        DraftSnapshot snapshot(ClientStatus status, string detail, IEnumerable<UnresolvedEffect> effects = null)
            => new(RiftProtocol.Version, _epoch, 0, _client.Source, status, detail, age, interval, null, [],
                null, [.. effects ?? []]);

        // Error states are reported before the trust check, so even a removed phone sees them.
        switch (_lastObservation)
        {
            case null:
                return snapshot(ClientStatus.SourceError, "Waiting for the first League read.");
            case ClientObservation.ClientAbsent absent:
                return snapshot(ClientStatus.ClientAbsent, absent.Detail);
            case ClientObservation.AuthenticationFailed:
                return snapshot(ClientStatus.AuthenticationFailed, "This PC couldn't authenticate with League.");
            case ClientObservation.SourceError source:
                return snapshot(ClientStatus.SourceError, source.Detail);
            case ClientObservation.Invalid invalid:
                return snapshot(ClientStatus.InvalidState, $"League returned an unexpected state ({invalid.Detail}).");
            case ClientObservation.NoAccount:
                return snapshot(ClientStatus.NoAccount, "No League account is signed in.");
        }
        // Past this point, draft or ready-check details reach only a trusted device.
        if (session.DeviceID is not { } deviceId || !IsTrustedLocked(deviceId))
            return snapshot(ClientStatus.NotInDraft, "This phone was removed on this PC.");

        var accountKey = _accountKey;
        switch (_lastObservation)
        {
            case ClientObservation.ReadyCheck check:
            {
                var projection = ReadyCheckProjectionLocked(session, check, now);
                var viewSnapshot = snapshot(ClientStatus.ReadyCheck, null, projection.Unresolved);
                // Any AcceptReadyCheck capability is replaced by the one from the projection.
                return viewSnapshot with
                {
                    Capabilities = [.. viewSnapshot.Capabilities.Where(
                        c => c.Kind != CommandKind.AcceptReadyCheck), projection.Capability],
                    ReadyCheck = projection.View
                };
            }
            // Champion select without a stored draft context falls through to the not-in-draft
            // default.
            case ClientObservation.ChampSelect champ when _draft is { } draft:
            {
                var state = champ.State;
                var view = ProjectLocked(state, draft, accountKey);
                var effects = UnresolvedEffectsLocked(accountKey, state);
                var capabilities = CapabilityListLocked(state, accountKey, effects);
                var auth = AuthorizeDraftLocked(session, draft, state, now);
                return new DraftSnapshot(RiftProtocol.Version, _epoch, 0, _client.Source, ClientStatus.InDraft,
                    null, age, interval, view, [.. capabilities], auth, [.. effects], null);
            }
            // Any other reading, including being outside draft, reports not in draft with effects
            // computed without draft state.
            default:
                return snapshot(ClientStatus.NotInDraft, "Not in champion select.",
                    UnresolvedEffectsLocked(accountKey, null));
        }
    }
}
