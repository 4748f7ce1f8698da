/*
 * Turns one locally discovered client connection into read observations and gated write attempts
 * for the phone host. Reads (ObserveAsync, champion labels, rune pages) and the accept preparation
 * share one mutex. They open a connection lazily through ConnectAsync and stamp each result with a
 * generation string that changes whenever a new connection is built. Write methods never connect:
 * they reuse the published connection only while its generation equals the one on the permit, then
 * hand the request to StartGated with AdapterCheck as a recheck callback. A ready-check lifecycle
 * tracker is fed by observation reads and consulted again before an accept is started.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using SelroTro.Domain.League;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Protocol;

namespace LorleNia.Windows.Phone.League;

/// <summary>
/// The coordinated phone host's port to one League client on this PC. Read
/// members work without the write authority; live action writers are gated by
/// it. Decoding failures classify rather than throw. Timeouts are bounded
/// (<see cref="PhoneLcuTimeouts"/>). The generation is PC-local.
/// </summary>
internal sealed class PhoneLcuLeagueClient(
    Func<ClientCredentials?> discover,
    Func<HttpMessageHandler> handlerFactory,
    LiveWriteAuthority? authority,
    Func<long> monotonicMs,
    Func<long> wallMs,
    Func<string> makeID,
    PhoneLcuTimeouts? timeouts = null)
    : IClientPort, IAsyncDisposable
{
    /// <summary>
    /// User-facing messages carried by observations, contracts and write outcomes. The ones ending
    /// in "nothing was sent" mark outcomes where no request went out, while the Refused and Lost
    /// texts describe requests that did start.
    /// </summary>
    internal const string NoAuthorityText =
        "Live phone actions need this PC's coordinated phone host; nothing was sent.";
    /// <summary>
    /// Returned whenever IsRunning is false, which covers both before Start and after Stop, because
    /// Stop is never undone.
    /// </summary>
    internal const string NotStartedText =
        "League reads haven't started on this PC.";
    /// <summary>
    /// Used when ConnectAsync yields no connection and when a gameflow read reports the connection
    /// refused.
    /// </summary>
    internal const string AbsentText = "League isn't running on this PC.";
    internal const string TrustText =
        "The League client's certificate didn't validate against the Riot CA.";
    internal const string ReadTimeoutText = "League didn't answer in time.";
    internal const string AccountChangedReadText =
        "The League account changed during the read.";

    /// <summary>No champion is eligible until the eligibility read for the own action fills one in.</summary>
    private static readonly IReadOnlySet<long> NoChampionIDs = new HashSet<long>();

    /// <summary>
    /// ContractAsync returns this for DeclareChampion before it checks authority or run state, so
    /// that command is never approved here.
    /// </summary>
    internal const string HoverOffText =
        "Remote hover is off: the client's timeout finalization of a hovered " +
        "champion isn't characterized.";

    internal const string UnreachableWriteText = "League isn't reachable; nothing was sent.";

    internal const string RestartedWriteText =
        "League restarted or reconnected since this was authorized; nothing was sent.";

    internal const string InvalidRequestText = "This League request isn't valid; nothing was sent.";
    internal const string PrepareFailedText = "The request couldn't be prepared; nothing was sent.";
    internal const string RefusedText = "League refused the request";
    internal const string LostTimeoutText = "League didn't answer in time.";

    internal const string LostUnconfirmedText =
        "The request's delivery couldn't be confirmed.";

    /// <summary>
    /// Used only when the accept path can't enter _ops within AcceptGateWait.
    /// </summary>
    internal const string AcceptBusyText =
        "League didn't answer in time; nothing was sent.";

    internal const string ForeignPermitText =
        "This authorization wasn't issued by this PC's phone host; nothing was sent.";

    /// <summary>
    /// Every delegate is required and a null one throws at construction. _discover runs on the
    /// thread pool, and a null result means no usable client was found.
    /// </summary>
    private readonly Func<ClientCredentials?> _discover = discover ??
                                                          throw new ArgumentNullException(nameof(discover));

    private readonly Func<HttpMessageHandler> _handlerFactory = handlerFactory ??
                                                                throw new ArgumentNullException(nameof(handlerFactory));

    /// <summary>
    /// May be null. Reads still work, but ContractAsync, WriteAsync and AcceptReadyCheckAsync then
    /// refuse with NoAuthorityText.
    /// </summary>
    private readonly LiveWriteAuthority? _authority = authority;

    /// <summary>
    /// Two clocks. _monotonicMs times reads and the eligibility latch, where only differences
    /// matter. _wallMs is sampled once per champion-select read and handed to the session decoder.
    /// </summary>
    private readonly Func<long> _monotonicMs = monotonicMs ??
                                               throw new ArgumentNullException(nameof(monotonicMs));

    private readonly Func<long> _wallMs = wallMs ??
                                          throw new ArgumentNullException(nameof(wallMs));

    /// <summary>
    /// Not called here directly; it is passed to the tracker's Observe on each ready-check read.
    /// </summary>
    private readonly Func<string> _makeID = makeID ??
                                            throw new ArgumentNullException(nameof(makeID));

    private readonly PhoneLcuTimeouts _timeouts = timeouts ?? PhoneLcuTimeouts.Default;
    /// <summary>
    /// Six random bytes become a 12-character hex tag, so generations from two adapter instances
    /// differ even when their counters are equal.
    /// </summary>
    private readonly string _nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));

    /// <summary>
    /// Published and swapped with Volatile and Interlocked because writes read it without holding
    /// _ops; a reader sees either a whole Connection or null.
    /// </summary>
    private Connection? _connection;
    /// <summary>
    /// One-way flags held as ints for Interlocked. Once _stopped is 1, IsRunning stays false even
    /// if Start is called again.
    /// </summary>
    private int _started;
    private int _stopped;
    /// <summary>
    /// Numbers each connection that gets built. It is only advanced inside ConnectAsync, which the
    /// shown callers reach while holding _ops.
    /// </summary>
    private long _counter;

    // Eligibility is latched to the draft: reread only on a new action or a
    // >2s gap, never per local pass or keystroke. Cancelled reads are not
    // latched as empty.
    // One read operation at a time. LCU requests are small round-trips and the
    // phone host drives them one by one, so serializing here (rather than
    // overlapping them) costs nothing and removes races on the shared
    // connection and eligibility latch.
    private readonly SemaphoreSlim _ops = new(1, 1);
    /// <summary>
    /// Shared by ObserveAsync and the accept preparation, both under _ops, so the lifecycle an
    /// accept checks is the one observation reads built.
    /// </summary>
    private readonly ReadyCheckLifecycleTracker _tracker = new();

    /// <summary>
    /// Example: an entry latched at 10000 ms is reused at 11999 ms and refetched at 12000 ms.
    /// </summary>
    internal const long EligibilityCacheMs = 2000;
    /// <summary>
    /// Cleared whenever a new connection is built, the phase leaves champion select, or there is no
    /// own in-progress action.
    /// </summary>
    private EligibilityEntry? _eligibility;

    public SnapshotSource Source => SnapshotSource.Live;

    /// <summary>Test seam: runs before a live action starts.</summary>
    internal Func<PhoneLcuMethod, PhoneLcuEndpoint, Task>? BeforeStartHook { get; set; }

    /// <summary>Test seam: a host-configured step run after the
    /// accept gate's preflight and just before its request starts.</summary>
    internal Func<Task>? BeforeAcceptStartHook { get; set; }

    /// <summary>The current generation, or null when there is no connection.</summary>
    internal string? CurrentGeneration => Volatile.Read(ref _connection)?.Generation;

    /// <summary>
    /// True only between Start and Stop. Both flags are read with Volatile because Stop can run on
    /// another thread.
    /// </summary>
    private bool IsRunning => Volatile.Read(ref _started) == 1 && Volatile.Read(ref _stopped) == 0;

    /// <summary>
    /// Idempotent. It has no effect after Stop, since IsRunning also requires _stopped to be 0.
    /// </summary>
    public void Start() => Interlocked.Exchange(ref _started, 1);

    public void Stop()
    {
        // The flag is set before the connection is taken, so a ConnectAsync that publishes a new
        // connection after this point sees IsRunning false and drops it.
        Interlocked.Exchange(ref _stopped, 1);
        Interlocked.Exchange(ref _connection, null)?.Http.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Stop runs first, so new reads return at once instead of queuing.
        Stop();
        // Waits without a token for any read or accept preparation in progress to finish. Then it
        // disposes whatever connection is still published.
        await _ops.WaitAsync().ConfigureAwait(false);
        try
        {
            Interlocked.Exchange(ref _connection, null)?.Http.Dispose();
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// Returns the published connection if its Http is live. Otherwise it discovers credentials,
    /// builds a PhoneLcuHttp and publishes it under a new generation. Every discovery or
    /// construction failure returns null rather than throwing.
    /// </summary>
    private async Task<Connection?> ConnectAsync()
    {
        var current = Volatile.Read(ref _connection);
        if (current is { Http.IsDisposed: false }) return current;
        if (!IsRunning) return null;
        // A published connection whose Http is already disposed is unpublished before rediscovery,
        // so it is never handed out again.
        if (current is not null) Drop(current);

        ClientCredentials? credentials;
        try
        {
            // Discovery runs off the caller's context, and any exception from it is treated as "no
            // client".
            credentials = await Task.Run(_discover).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }

        if (credentials is null || !PhoneLcuHttp.IsUsable(credentials)) return null;

        HttpMessageHandler handler;
        try
        {
            handler = _handlerFactory();
        }
        catch (Exception)
        {
            return null;
        }

        PhoneLcuHttp http;
        try
        {
            http = new PhoneLcuHttp(credentials, handler, _timeouts);
        }
        catch (Exception)
        {
            // The handler built just above is disposed here, because no PhoneLcuHttp holds it.
            handler.Dispose();
            return null;
        }

        // Each new connection gets the next generation. The third one built by an instance is
        // named "lcu-" + nonce + "-3", and permits carrying an older name are refused by
        // WriteAsync.
        _counter++;
        // Eligibility fetched through an earlier connection must not be reused for this one.
        _eligibility = null;
        var connection = new Connection(http,
            "lcu-" + _nonce + "-" + _counter.ToString(CultureInfo.InvariantCulture));
        Volatile.Write(ref _connection, connection);
        // Stop may have run while discovery was awaited. The connection is published first and
        // then dropped, so Stop and this check can't both miss it.
        if (!IsRunning)
        {
            Drop(connection);
            return null;
        }

        return connection;
    }

    /// <summary>
    /// Clears the slot only if it still holds this exact connection. A connection that was already
    /// replaced is neither unpublished nor disposed by this call.
    /// </summary>
    private void Drop(Connection connection)
    {
        if (Interlocked.CompareExchange(ref _connection, null, connection) == connection)
        {
            connection.Http.Dispose();
        }
    }

    /// <summary>
    /// Serializes one observation and records its outcome in the tracker, stamped with the time the
    /// read started after the mutex was taken.
    /// </summary>
    public async Task<ClientObservation> ObserveAsync(CancellationToken cancellationToken)
    {
        if (!IsRunning) return new ClientObservation.SourceError(NotStartedText);
        // A cancellation while waiting here throws before anything is noted in the tracker.
        await _ops.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The read start is captured before any LCU send.
            var readStartedAt = _monotonicMs();
            ClientObservation observation;
            try
            {
                observation = await ObserveOnceAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled read counts as a failure for the tracker before the exception
                // continues to the caller.
                _tracker.NoteFailure(readStartedAt);
                throw;
            }

            switch (observation)
            {
                // OutsideDraft and ChampSelect both tell the tracker that no ready check was seen
                // for this account and generation at readStartedAt.
                case ClientObservation.OutsideDraft outside:
                    _tracker.NoteOutside(outside.AccountID.StableID,
                        outside.ClientGenerationID, readStartedAt);
                    break;
                case ClientObservation.ChampSelect select:
                    _tracker.NoteOutside(select.AccountID.StableID,
                        select.ClientGenerationID, readStartedAt);
                    break;
                case ClientObservation.ReadyCheck:
                    // Kept out of the fail-closed default.
                    break;
                // Every other observation, such as absence, auth failure, invalid shape or account
                // switch, is noted as a failure at readStartedAt.
                default:
                    _tracker.NoteFailure(readStartedAt);
                    break;
            }

            return observation;
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// Reads the phase first, then the account, then branches: ReadyCheck, champion select, or any
    /// other phase as OutsideDraft. Transport outcomes of the phase read map to absence, auth
    /// failure or source errors.
    /// </summary>
    private async Task<ClientObservation> ObserveOnceAsync(CancellationToken cancellationToken)
    {
        var connection = await ConnectAsync().ConfigureAwait(false);
        if (connection is null)
        {
            return new ClientObservation.ClientAbsent(AbsentText);
        }

        var phaseResponse = await connection.Http.GetAsync(
                PhoneLcuEndpoint.GameflowPhase, cancellationToken)
            .ConfigureAwait(false);
        switch (phaseResponse)
        {
            case PhoneLcuResponse.Status { Code: 200 } phaseStatus:
            {
                // A body the decoder rejects yields Invalid instead of an exception, because
                // TryDecode swallows everything but cancellation.
                if (!TryDecode(() => PhoneLcuDecoding.Phase(phaseStatus.Body), out var phase))
                    return new ClientObservation.Invalid("gameflow phase");

                // ReadAccountAsync always fills exactly one side of its tuple, which is why failed
                // is non-null when account is null.
                var (account, failed) = await ReadAccountAsync(connection, cancellationToken)
                    .ConfigureAwait(false);
                if (account is null) return failed!;

                // Phase names are compared ordinally, so a value that differs only in case falls
                // through to OutsideDraft.
                if (string.Equals(phase, "ReadyCheck", StringComparison.Ordinal))
                {
                    _eligibility = null;
                    return await ReadyCheckObservationAsync(connection, account, cancellationToken)
                        .ConfigureAwait(false);
                }

                if (!string.Equals(phase, "ChampSelect", StringComparison.Ordinal))
                {
                    _eligibility = null;
                    return new ClientObservation.OutsideDraft(account, connection.Generation,
                        phase);
                }

                var observation = await ChampSelectObservationAsync(connection, account,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Errors from the draft reads are returned as they are, without the second account
                // read.
                if (observation is not ClientObservation.ChampSelect) return observation;

                // A selected account could switch on either side of the draft reads.
                var (after, afterFailed) = await ReadAccountAsync(connection, cancellationToken)
                    .ConfigureAwait(false);
                if (after is null) return afterFailed!;
                return after == account
                    ? observation
                    : new ClientObservation.SourceError(AccountChangedReadText);
            }
            // Rejected credentials drop the connection, so the next read rediscovers them and gets
            // a new generation.
            case PhoneLcuResponse.Status { Code: 401 or 403 }:
                Drop(connection);
                return new ClientObservation.AuthenticationFailed();
            // Any other status reports its code; a 500 becomes "gameflow read failed (500)". The
            // connection is kept.
            case PhoneLcuResponse.Status gameflowStatus:
                return new ClientObservation.SourceError("gameflow read failed (" +
                                                         gameflowStatus.Code.ToString(CultureInfo.InvariantCulture) +
                                                         ")");
            // A refused connection means the client is gone, so the connection is dropped and the
            // next read rediscovers.
            case PhoneLcuResponse.ConnectionRefused:
                Drop(connection);
                return new ClientObservation.ClientAbsent(AbsentText);
            // A trust failure also drops the connection, so a later read retries with fresh
            // discovery.
            case PhoneLcuResponse.TrustFailed:
                Drop(connection);
                return new ClientObservation.SourceError(TrustText);
            // Timeouts and other failures keep the connection for the next read.
            case PhoneLcuResponse.TimedOut:
                return new ClientObservation.SourceError(ReadTimeoutText);
            case PhoneLcuResponse.Failed failed:
                return new ClientObservation.SourceError(failed.Detail);
            default:
                return new ClientObservation.SourceError("gameflow read failed");
        }
    }

    /// <summary>
    /// Reads the signed-in account. A 200 with a decodable body gives the account. 404 means no one
    /// is signed in, 401/403 drops the connection, and anything else, including timeouts, is a
    /// source error that keeps the connection.
    /// </summary>
    private async Task<(AccountIdentity?, ClientObservation?)> ReadAccountAsync(
        Connection connection,
        CancellationToken cancellationToken)
    {
        var response = await connection.Http.GetAsync(PhoneLcuEndpoint.CurrentSummoner, cancellationToken)
            .ConfigureAwait(false);
        switch (response)
        {
            case PhoneLcuResponse.Status { Code: 200 } ok:
                return TryDecode(() => PhoneLcuDecoding.Account(ok.Body), out var account)
                    ? (account, null)
                    : (null, new ClientObservation.Invalid("current account"));
            case PhoneLcuResponse.Status { Code: 404 }:
                return (null, new ClientObservation.NoAccount(connection.Generation));
            case PhoneLcuResponse.Status { Code: 401 or 403 }:
                Drop(connection);
                return (null, new ClientObservation.AuthenticationFailed());
            default:
                return (null, new ClientObservation.SourceError("account read failed"));
        }
    }

    /// <summary>
    /// Builds the champion-select snapshot from the session and the gameflow session. It then fills
    /// in the eligible champion IDs for the signed-in player's own in-progress action, if there is
    /// one.
    /// </summary>
    private async Task<ClientObservation> ChampSelectObservationAsync(
        Connection connection,
        AccountIdentity account,
        CancellationToken cancellationToken)
    {
        // All draft reads share the caller's token and connection.
        Task<PhoneLcuResponse> SequenceAsync(PhoneLcuEndpoint endpoint) =>
            connection.Http.GetAsync(endpoint, cancellationToken);

        // Pin the wall clock before the session reads.
        var readWallMs = _wallMs();
        var sessionResponse = await SequenceAsync(PhoneLcuEndpoint.ChampSelectSession).ConfigureAwait(false);
        byte[]? sessionBody;
        switch (sessionResponse)
        {
            case PhoneLcuResponse.Status { Code: 200 } session:
                sessionBody = session.Body;
                break;
            // A 404 here contradicts the phase just read, so it is reported as a source error
            // instead of OutsideDraft.
            case PhoneLcuResponse.Status { Code: 404 }:
                return new ClientObservation.SourceError(
                    "Gameflow says champion select but the session is missing.");
            default:
                return new ClientObservation.SourceError("champion select read failed");
        }

        var gameflowResponse = await SequenceAsync(PhoneLcuEndpoint.GameflowSession).ConfigureAwait(false);
        if (gameflowResponse is not PhoneLcuResponse.Status { Code: 200 } gameflow)
            return new ClientObservation.SourceError("gameflow session read failed");

        // The gameflow session supplies the queue and game IDs that the session decoder needs.
        if (!TryDecode(() => PhoneLcuDecoding.Queue(gameflow.Body), out var queue))
            return new ClientObservation.Invalid("gameflow session");
        if (!TryDecode(() => PhoneLcuDecoding.ChampSelect(
                    sessionBody, queue.QueueId, queue.GameId, NoChampionIDs, NoChampionIDs, readWallMs: readWallMs),
                out var state))
        {
            return new ClientObservation.Invalid(
                "champion select session didn't match the expected shape");
        }

        var own = state.OwnInProgressAction;
        if (own is not null)
        {
            var eligible = await EligibleChampionsAsync(connection, account, state.GameID, own,
                    cancellationToken)
                .ConfigureAwait(false);
            // eligible may be null when its fetch failed. That null replaces the placeholder, so
            // an incomplete read is never shown as an empty set.
            state = own.Kind == ClientActionKind.Pick
                ? state with { PickableChampionIDs = eligible }
                : state with { BannableChampionIDs = eligible };
        }
        else
        {
            // With no own action there is nothing to latch, and the next action starts from a
            // fresh fetch.
            _eligibility = null;
        }

        return new ClientObservation.ChampSelect(account, connection.Generation, state);
    }

    /// <summary>
    /// Returns the pickable or bannable champion IDs for one action. The result is latched per
    /// account, game, action and kind, so repeated observations within EligibilityCacheMs reuse it.
    /// </summary>
    private async Task<IReadOnlySet<long>?> EligibleChampionsAsync(
        Connection connection,
        AccountIdentity account,
        long gameID,
        ClientAction action,
        CancellationToken cancellationToken)
    {
        // Example key: "acct|4567|7|pick" for account "acct", game 4567 and pick action 7. A new
        // action ID or kind misses the latch.
        var key = account.StableID + "|" + gameID.ToString(CultureInfo.InvariantCulture)
                  + "|" + action.Id.ToString(CultureInfo.InvariantCulture)
                  + "|" + (action.Kind == ClientActionKind.Pick ? "pick" : "ban");
        var now = _monotonicMs();
        var cached = _eligibility;
        // Both bounds matter: a negative age from a clock going backwards is a miss, as is any age
        // of 2000 ms or more.
        if (cached is not null && cached.Key == key && now - cached.AtMs is >= 0 and < EligibilityCacheMs)
            return cached.Ids;

        // The action kind picks both the endpoint and the state property that is filled in.
        var endpoint = action.Kind == ClientActionKind.Pick
            ? PhoneLcuEndpoint.PickableChampionIDs
            : PhoneLcuEndpoint.BannableChampionIDs;
        var response = await connection.Http.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);
        IReadOnlySet<long>? ids = null;
        if (response is PhoneLcuResponse.Status { Code: 200 } ok
            && TryDecode(() => PhoneLcuDecoding.ChampionIDs(ok.Body), out var decoded))
        {
            ids = decoded;
        }

        // A failed fetch is latched as null, never as accepted empty
        // protocol data.
        _eligibility = new EligibilityEntry(key, now, ids);
        return ids;
    }

    /// <summary>
    /// Reads the ready check between two monotonic stamps, attaches the gameflow game ID and
    /// confirms the account didn't change. The tracker then turns the raw read into lifecycle
    /// state.
    /// </summary>
    private async Task<ClientObservation> ReadyCheckObservationAsync(
        Connection connection,
        AccountIdentity account,
        CancellationToken cancellationToken)
    {
        // The two stamps bound only the ready-check GET and are passed to the tracker with the
        // read.
        var readStartedAt = _monotonicMs();
        var response = await connection.Http.GetAsync(PhoneLcuEndpoint.ReadyCheck,
            cancellationToken).ConfigureAwait(false);
        var readEndedAt = _monotonicMs();
        if (response is not PhoneLcuResponse.Status { Code: 200 } ok)
            return new ClientObservation.SourceError("ready check read failed");

        // The match id is used for notification lifecycle identity and
        // the accept-time sequence.
        var gameID = await GameflowGameIDAsync(connection, cancellationToken).ConfigureAwait(false);
        if (!TryDecode(() => PhoneLcuDecoding.ReadyCheck(ok.Body, gameID), out var read))
            return new ClientObservation.Invalid("ready check didn't match the expected shape");

        // Bracketed read: a switch on either side is a switch, never Mine.
        var (after, afterFailed) = await ReadAccountAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // account was read before this method began, so the two reads bracket the ready-check
        // read.
        if (after is null) return afterFailed!;
        if (after != account)
            return new ClientObservation.SourceError(AccountChangedReadText);

        // The tracker keys its state on account, generation and timing, and receives _makeID.
        var state = _tracker.Observe(read, account.StableID, connection.Generation,
            readStartedAt, readEndedAt, _makeID);
        return new ClientObservation.ReadyCheck(account, connection.Generation, state);
    }

    /// <summary>
    /// Returns the gameflow session's game ID, or null for any non-200, undecodable body or
    /// non-positive ID; a GameId of 0 gives null.
    /// </summary>
    private static async Task<long?> GameflowGameIDAsync(
        Connection connection, CancellationToken cancellationToken)
    {
        var response = await connection.Http
            .GetAsync(PhoneLcuEndpoint.GameflowSession, cancellationToken).ConfigureAwait(false);
        if (response is not PhoneLcuResponse.Status { Code: 200 } ok) return null;
        if (!TryDecode(() => PhoneLcuDecoding.Queue(ok.Body), out var queue)) return null;
        return queue.GameId is > 0 ? queue.GameId : null;
    }

    /// <summary>What this adapter can attempt for an action; never invite
    /// responses.</summary>
    public Task<AdapterContract> ContractAsync(CommandKind kind, CancellationToken cancellationToken)
    {
        // Checks run in a fixed order: hover is always off, then a missing authority, then run
        // state, and only then the authority's own availability for the kind.
        // RefusalsAreDefinitive is false in every case.
        cancellationToken.ThrowIfCancellationRequested();
        if (kind == CommandKind.DeclareChampion)
            return Task.FromResult(
                new AdapterContract(ApprovedForWrites: false, RefusalsAreDefinitive: false, HoverOffText));
        if (_authority is null)
            return Task.FromResult(
                new AdapterContract(ApprovedForWrites: false, RefusalsAreDefinitive: false,
                    NoAuthorityText));
        if (!IsRunning)
            return Task.FromResult(
                new AdapterContract(ApprovedForWrites: false, RefusalsAreDefinitive: false,
                    NotStartedText));
        var refusal = _authority.AvailabilityRefusal(kind);
        // Approved exactly when the authority has no refusal; the message is then empty.
        return Task.FromResult(new AdapterContract(refusal is null, RefusalsAreDefinitive: false,
            refusal?.Message ?? ""));
    }

    /// <summary>
    /// Returns champion labels, or an empty dictionary when not running, with no connection, or on
    /// any non-200 answer. A decoding exception reaches the caller after the mutex is released.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, string>> ChampionLabelsAsync(
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<long, string> empty = new Dictionary<long, string>();
        if (!IsRunning) return empty;
        await _ops.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = await ConnectAsync().ConfigureAwait(false);
            if (connection is null) return empty;
            var response = await connection.Http
                .GetAsync(PhoneLcuEndpoint.ChampionSummary, cancellationToken).ConfigureAwait(false);
            return response is PhoneLcuResponse.Status { Code: 200 } ok
                ? PhoneLcuDecoding.ChampionSummary(ok.Body)
                : empty;
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// Lists rune pages only for the given account. The pages and inventory are read between
    /// account checks, and the page list is read once more inside a final bracket.
    /// </summary>
    public async Task<RunePagesRead> ListRunePagesAsync(
        AccountIdentity account,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (!IsRunning) return new RunePagesRead.Failed("League isn't reachable.");
        await _ops.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = await ConnectAsync().ConfigureAwait(false);
            if (connection is null) return new RunePagesRead.Failed("League isn't reachable.");
            // The failure side of the tuple is ignored; any unreadable or different account gives
            // the same "Another account" result.
            var (before, _) = await ReadAccountAsync(connection, cancellationToken).ConfigureAwait(false);
            if (before is null || before != account)
                return new RunePagesRead.Failed("Another account is signed in.");

            var pages = await connection.Http.GetAsync(PhoneLcuEndpoint.PerkPages, cancellationToken)
                .ConfigureAwait(false);
            var inventory = await connection.Http.GetAsync(PhoneLcuEndpoint.PerkInventory, cancellationToken)
                .ConfigureAwait(false);
            // The first page list must be readable and decodable; otherwise the method fails
            // before the second bracket.
            if (pages is not PhoneLcuResponse.Status { Code: 200 } pagesOk
                || inventory is not PhoneLcuResponse.Status { Code: 200 } inventoryOk
                || !TryDecode(() => PhoneLcuDecoding.RunePages(pagesOk.Body, inventoryOk.Body),
                    out var read))
            {
                return new RunePagesRead.Failed("Rune pages couldn't be read.");
            }

            // Account reads now sit before and after the first pages and inventory reads.
            var (after, _) = await ReadAccountAsync(connection, cancellationToken).ConfigureAwait(false);
            if (after is null || after != account)
                return new RunePagesRead.Failed("The League account changed during the rune page read.");

            // One response can straddle a switch/switch-back; the final
            // same-account bracket rejects a page list captured beyond it.
            var list = await connection.Http.GetAsync(PhoneLcuEndpoint.PerkPages, cancellationToken)
                .ConfigureAwait(false);
            var (last, _) = await ReadAccountAsync(connection, cancellationToken).ConfigureAwait(false);
            if (last is null || last != account)
                return new RunePagesRead.Failed("The League account changed during the rune page read.");
            // The page list returned is the one from the final read, decoded with the inventory
            // from the first bracket; the first decode only had to succeed.
            return list is PhoneLcuResponse.Status { Code: 200 } finalOk
                   && TryDecode(() => PhoneLcuDecoding.RunePages(finalOk.Body, inventoryOk.Body),
                       out read)
                ? read
                : new RunePagesRead.Failed("Rune pages couldn't be read.");
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// PATCH on the given action with a commit body. All checks and sending live in WriteAsync.
    /// </summary>
    public Task<WriteAttempt> CommitActionAsync(
        long actionID,
        long championID,
        LiveWritePermit permit) =>
        WriteAsync(PhoneLcuMethod.Patch, PhoneLcuEndpoint.ChampSelectAction(actionID),
            PhoneLcuBodies.Commit(championID), permit, decodeCreatedPage: false);

    /// <summary>
    /// PATCH on the own selection with both spell IDs.
    /// </summary>
    public Task<WriteAttempt> SetSpellsAsync(
        long spell1ID,
        long spell2ID,
        LiveWritePermit permit) =>
        WriteAsync(PhoneLcuMethod.Patch, PhoneLcuEndpoint.MySelection,
            PhoneLcuBodies.Spells(spell1ID, spell2ID), permit, decodeCreatedPage: false);

    /// <summary>
    /// The only write that asks Map to decode the created page's ID from a 2xx body.
    /// </summary>
    public Task<WriteAttempt> CreateRunePageAsync(
        string name,
        RunePageSpec content,
        LiveWritePermit permit)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(content);
        return WriteAsync(PhoneLcuMethod.Post, PhoneLcuEndpoint.PerkPages,
            PhoneLcuBodies.RunePage(null, name, content), permit, decodeCreatedPage: true);
    }

    /// <summary>
    /// PUT on the page's own endpoint, with the ID also passed to the body builder.
    /// </summary>
    public Task<WriteAttempt> UpdateRunePageAsync(
        long id,
        string name,
        RunePageSpec content,
        LiveWritePermit permit)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(content);
        return WriteAsync(PhoneLcuMethod.Put, PhoneLcuEndpoint.PerkPage(id),
            PhoneLcuBodies.RunePage(id, name, content), permit, decodeCreatedPage: false);
    }

    /// <summary>
    /// Shared path for all non-accept writes. It checks authority, permit ownership, endpoint and
    /// hook, then requires the already published connection to carry the permit's generation before
    /// starting the gated request.
    /// </summary>
    private async Task<WriteAttempt> WriteAsync(
        PhoneLcuMethod method,
        PhoneLcuEndpoint? endpoint,
        byte[] body,
        LiveWritePermit permit,
        bool decodeCreatedPage)
    {
        ArgumentNullException.ThrowIfNull(permit);
        // This early refusal leaves the permit as it is; every later refusal in this method closes
        // it.
        if (_authority is null)
            return new WriteAttempt.NotSubmitted(RefusalCode.RevokedBeforeSubmission, NoAuthorityText);
        if (!permit.BelongsTo(_authority))
            return RefuseForeign(permit);
        // A null endpoint is refused as malformed and the permit is closed.
        if (endpoint is not { } target)
        {
            permit.Close(InvalidRequestText);
            return new WriteAttempt.NotSubmitted(RefusalCode.Malformed, InvalidRequestText);
        }

        // The hook runs before the connection is read, so a hook that changes the connection is
        // seen by the checks below.
        if (BeforeStartHook is { } beforeStart)
            await beforeStart(method, target).ConfigureAwait(false);

        // Writes never call ConnectAsync or take _ops; a write needs a connection that a read has
        // already published.
        var connection = Volatile.Read(ref _connection);
        if (!IsRunning || connection is null || connection.Http.IsDisposed)
        {
            permit.Close(UnreachableWriteText);
            return new WriteAttempt.NotSubmitted(RefusalCode.SourceUnavailable, UnreachableWriteText);
        }

        var expected = permit.ClientGeneration;
        // A permit with no generation is refused the same way as one from an older connection.
        if (expected is null || !string.Equals(expected, connection.Generation, StringComparison.Ordinal))
        {
            permit.Close(RestartedWriteText);
            return new WriteAttempt.NotSubmitted(RefusalCode.ContextChanged, RestartedWriteText);
        }

        // AdapterCheck is handed over as a callback, so StartGated can recheck ownership and
        // connection identity itself.
        var start = connection.Http.StartGated(permit, method, target, body,
            () => AdapterCheck(permit, connection, expected));
        return start switch
        {
            PhoneLcuStart.Started started => new WriteAttempt.Sent(
                Map(await started.Response.ConfigureAwait(false), decodeCreatedPage)),
            _ => NotStartedAttempt(permit, start, PrepareFailedText)
        };
    }

    /// <summary>
    /// Returns null when the write may proceed. It refuses if the permit isn't this authority's, or
    /// if the connection was replaced, stopped, renamed or disposed since the permit's generation
    /// was checked.
    /// </summary>
    private LiveWriteRefusal? AdapterCheck(LiveWritePermit permit, Connection connection,
        string expectedGeneration)
    {
        if (!permit.BelongsTo(_authority))
            return new LiveWriteRefusal(RefusalCode.AuthorizationRevoked, ForeignPermitText);
        if (!ReferenceEquals(Volatile.Read(ref _connection), connection)
            || !IsRunning
            || !string.Equals(connection.Generation, expectedGeneration, StringComparison.Ordinal)
            || connection.Http.IsDisposed)
        {
            return new LiveWriteRefusal(RefusalCode.ContextChanged, RestartedWriteText);
        }

        return null;
    }

    /// <summary>
    /// Closes the permit with the foreign-permit text and reports AuthorizationRevoked.
    /// </summary>
    private static WriteAttempt.NotSubmitted RefuseForeign(LiveWritePermit permit)
    {
        permit.Close(ForeignPermitText);
        return new WriteAttempt.NotSubmitted(RefusalCode.AuthorizationRevoked, ForeignPermitText);
    }

    /// <summary>
    /// Builds the NotSubmitted result for a start that didn't begin.
    /// </summary>
    private static WriteAttempt.NotSubmitted NotStartedAttempt(
        LiveWritePermit permit, PhoneLcuStart start, string fallback)
    {
        // A missing-permit refusal from the start closes our permit while it
        // is still open and reports that refusal as is.
        if (start is PhoneLcuStart.NotStarted missing
            && missing.Code == RefusalCode.RevokedBeforeSubmission
            && permit.State == LiveWritePermitState.Open)
        {
            permit.Close(missing.Message);
            return new WriteAttempt.NotSubmitted(missing.Code, missing.Message);
        }

        // Otherwise the code comes from the permit. The message prefers the permit's closing
        // reason, then the start's own message, then the fallback; a permit already closed as
        // "expired" reports "expired" even if the start gave another text.
        var message = permit.ClosedReason ??
                      (start as PhoneLcuStart.NotStarted)?.Message ??
                      fallback;
        return new WriteAttempt.NotSubmitted(permit.NotBegunCode, message);
    }

    /// <summary>
    /// Example: 201 is Accepted, with a page ID only when decodeCreatedPage is set. 409 is
    /// Refused(409). A timeout is Lost with the timeout text, and every other non-status outcome is
    /// Lost as unconfirmed.
    /// </summary>
    private static WriteResponse Map(PhoneLcuResponse response, bool decodeCreatedPage) =>
        response switch
        {
            PhoneLcuResponse.Status { Code: >= 200 and < 300 } ok => new WriteResponse.Accepted(
                decodeCreatedPage ? PhoneLcuDecoding.CreatedPageID(ok.Body) : null),
            PhoneLcuResponse.Status genericStatus => new WriteResponse.Refused(genericStatus.Code,
                RefusedText),
            PhoneLcuResponse.TimedOut => new WriteResponse.Lost(LostTimeoutText),
            _ => new WriteResponse.Lost(LostUnconfirmedText)
        };

    /// <summary>Accepts the current ready check. Everything runs under the
    /// read/write mutex through the send: expectation recheck, fresh read
    /// and snapshot, fresh account and gameflow-id proof in both directions.
    /// The accept answer is awaited after the mutex is released.</summary>
    public async Task<WriteAttempt> AcceptReadyCheckAsync(
        ReadyCheckExpectation expected,
        LiveWritePermit gate)
    {
        // Refuses early, without touching the client, on a missing authority, a foreign gate, an
        // availability refusal or a gate generation that differs from the expectation's.
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(gate);
        if (_authority is null)
            return new WriteAttempt.NotSubmitted(RefusalCode.RevokedBeforeSubmission, NoAuthorityText);
        if (!gate.BelongsTo(_authority))
            return RefuseForeign(gate);
        var refusal = _authority.AvailabilityRefusal(CommandKind.AcceptReadyCheck);
        if (refusal is not null)
        {
            gate.Close(refusal.Message);
            return new WriteAttempt.NotSubmitted(refusal.Code, refusal.Message);
        }

        // A gate without a generation skips this early check; the expectation's generation is
        // still enforced against the connection later.
        var credentialGeneration = gate.ClientGeneration;
        if (credentialGeneration is not null &&
            !string.Equals(credentialGeneration, expected.ClientGeneration, StringComparison.Ordinal))
        {
            return Refuse(gate, RefusalCode.ContextChanged, "League restarted; nothing was sent.");
        }

        // The wait has no cancellation token and is bounded by AcceptGateWait, ten seconds.
        // Running past it refuses with a busy message and closes the gate.
        if (!await _ops.WaitAsync(AcceptGateWait).ConfigureAwait(false))
            return Refuse(gate, RefusalCode.SourceUnavailable, AcceptBusyText);
        Task<PhoneLcuResponse> response;
        try
        {
            var (preflight, started) = await PrepareAndStartAcceptAsync(expected, gate)
                .ConfigureAwait(false);
            if (preflight is not null) return preflight;
            // A null preflight always comes with a started task, so started is non-null here.
            response = started!;
        }
        finally
        {
            // The mutex is released before the accept answer is awaited, so reads can continue
            // while the request is pending.
            _ops.Release();
        }

        return new WriteAttempt.Sent(Map(await response.ConfigureAwait(false), false));
    }

    /// <summary>
    /// Runs under _ops and re-proves the expectation against fresh reads in order: connection and
    /// generation, phase, account, game ID, ready check and tracker lifecycle. Each failed step
    /// closes the gate and returns a refusal with no task.
    /// </summary>
    private async Task<(WriteAttempt?, Task<PhoneLcuResponse>?)> PrepareAndStartAcceptAsync(
        ReadyCheckExpectation expected,
        LiveWritePermit gate)
    {
        // The caller gives no token, so once the mutex is held this sequence runs to an outcome
        // rather than being cancelled.
        var cancellationToken = CancellationToken.None;
        var connection = IsRunning ? Volatile.Read(ref _connection) : null;
        if (connection is null || connection.Http.IsDisposed)
            return (Refuse(gate, RefusalCode.SourceUnavailable, UnreachableWriteText), null);
        if (!string.Equals(connection.Generation, expected.ClientGeneration, StringComparison.Ordinal))
            return (Refuse(gate, RefusalCode.ContextChanged, "League restarted; nothing was sent."), null);

        // The failure notes below use this stamp, the start of the preflight.
        var startedAt = _monotonicMs();
        var gameflow = await connection.Http.GetAsync(PhoneLcuEndpoint.GameflowPhase,
            cancellationToken).ConfigureAwait(false);
        string phase = "";
        switch (gameflow)
        {
            // TryDecode assigns phase inside the pattern guard; an undecodable body falls to the
            // default branch.
            case PhoneLcuResponse.Status { Code: 200 } ok when
                TryDecode(() => PhoneLcuDecoding.Phase(ok.Body), out phase):
                break;
            default:
                _tracker.NoteFailure(startedAt);
                return (Refuse(gate, RefusalCode.SourceUnavailable,
                    "The PC couldn't read League; nothing was sent."), null);
        }

        // A phase other than ReadyCheck is a changed context and is not noted in the tracker as a
        // failure.
        if (!string.Equals(phase, "ReadyCheck", StringComparison.Ordinal))
            return (Refuse(gate, RefusalCode.ContextChanged, "The ready check ended; nothing was sent."), null);

        // SameClient also confirms the published connection is still this one after the account
        // read was awaited.
        var (account, _) = await ReadAccountAsync(connection, cancellationToken).ConfigureAwait(false);
        if (account is null || account != expected.Account ||
            !SameClient(connection, expected.ClientGeneration))
        {
            _tracker.NoteFailure(startedAt);
            return (Refuse(gate, RefusalCode.AccountChanged,
                "The League account changed or couldn't be read; nothing was sent."), null);
        }

        // The current gameflow id must equal the id this match had.
        var gameID = await GameflowGameIDAsync(connection, cancellationToken).ConfigureAwait(false);
        // Skipped when the expectation has no game ID. Otherwise a null current ID and a different
        // ID each refuse, with different messages.
        if (expected.GameID is { } expectedGameID && gameID != expectedGameID)
        {
            return (Refuse(gate, RefusalCode.ContextChanged,
                gameID is null
                    ? "The PC couldn't confirm this is still the same match; nothing was sent."
                    : "This is a different match now; nothing was sent."), null);
        }

        // The ready check is read fresh, between two stamps, just as an observation would read it.
        var readStartedAt = _monotonicMs();
        var read = await connection.Http.GetAsync(PhoneLcuEndpoint.ReadyCheck,
            cancellationToken).ConfigureAwait(false);
        var readEndedAt = _monotonicMs();
        if (read is not PhoneLcuResponse.Status { Code: 200 } readOk ||
            !TryDecode(() => PhoneLcuDecoding.ReadyCheck(readOk.Body, gameID), out var rawRead))
        {
            _tracker.NoteFailure(readStartedAt);
            return (Refuse(gate, RefusalCode.SourceUnavailable,
                "The PC couldn't read the ready check; nothing was sent."), null);
        }

        // The tracker state is refreshed by this read before it is compared with the expectation.
        var state = _tracker.Observe(rawRead, account.StableID, connection.Generation,
            readStartedAt, readEndedAt, _makeID);
        // The lifecycle ID must match the one the expectation was built from, and the state must
        // still be actionable.
        if (!SameClient(connection, expected.ClientGeneration) ||
            !string.Equals(state.LifecycleID, expected.LifecycleID, StringComparison.Ordinal) ||
            !state.IsActionable)
        {
            return (Refuse(gate, RefusalCode.ContextChanged,
                "This match changed or was already answered; nothing was sent."), null);
        }

        // The tracked lifecycle must belong to the same match.
        if (state.LifecycleGameID is { } snapshotGameID && snapshotGameID != gameID)
        {
            // A lifecycle tied to a game ID must match the ID read in this preflight.
            return (Refuse(gate, RefusalCode.ContextChanged,
                "The PC couldn't confirm this is still the same match; nothing was sent."), null);
        }

        // The hook runs after every check and before the start, still under the mutex.
        var hook = BeforeAcceptStartHook;
        if (hook is not null) await hook().ConfigureAwait(false);

        // The accept is a POST with no body, started gated on the same AdapterCheck used by other
        // writes.
        var acceptStart = connection.Http.StartGated(gate, PhoneLcuMethod.Post,
            PhoneLcuEndpoint.ReadyCheckAccept, null,
            () => AdapterCheck(gate, connection, expected.ClientGeneration));
        return acceptStart is PhoneLcuStart.Started acceptStarted
            ? (null, acceptStarted.Response)
            : (NotStartedAttempt(gate, acceptStart, "Authorization ended; nothing was sent."), null);
    }

    /// <summary>
    /// True only while this exact connection is still published and carries the given generation.
    /// </summary>
    private bool SameClient(Connection connection, string? generation) =>
        ReferenceEquals(Volatile.Read(ref _connection), connection) &&
        string.Equals(connection.Generation, generation, StringComparison.Ordinal);

    /// <summary>
    /// Every refusal through here closes the permit with the same message it reports.
    /// </summary>
    private static WriteAttempt.NotSubmitted Refuse(LiveWritePermit permit, RefusalCode code, string message)
    {
        permit.Close(message);
        return new WriteAttempt.NotSubmitted(code, message);
    }

    /// <summary>
    /// Runs a decoder and turns any exception except cancellation into false with a default value;
    /// cancellation still propagates.
    /// </summary>
    private static bool TryDecode<T>(Func<T> decode, out T value)
    {
        try
        {
            value = decode();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            value = default!;
            return false;
        }
    }

    /// <summary>The bounded wait to enter the mutex for one accept. Exceeding
    /// it is a clean, nothing-sent busy refusal.</summary>
    internal static readonly TimeSpan AcceptGateWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Pairs an HTTP wrapper with the generation name it was published under. The name never
    /// changes for a given instance, so a new name always means a new connection.
    /// </summary>
    private sealed record Connection(PhoneLcuHttp Http, string Generation);

    /// <summary>The eligibility value is nullable: null means the fetch did
    /// not complete, and that must not be latched as a completed empty
    /// set.</summary>
    private sealed record EligibilityEntry(string Key, long AtMs, IReadOnlySet<long>? Ids);
}
