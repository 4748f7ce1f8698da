/*
 * Runs the host's lifecycle and its phone connections. Initialize loads stored identity, trusted
 * devices, the recovery ledger, the write journal and preset data; Start then mints a fresh epoch
 * and opens the host, and StopAsync closes the write authority, revokes tokens, closes sessions
 * and waits for tracked tasks. Receive takes each incoming frame and hands hello, pair, ping,
 * goodbye and the other message kinds to their handlers. Shared state is guarded by _gate, and
 * Initialize takes _persistGate around it. The shown public entry points call RaiseStatus only
 * after releasing the lock, and pairing validates under the gate, saves outside it, then re-checks
 * the session.
 */
using System.Globalization;
using System.Text;
using System.Threading;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// The PC side of Rift for iPhone: identity, the phone-trust list, pairing, protected
/// sessions, and the presets this PC's League account actually has.
/// </summary>
public sealed partial class BridgeHost
{
    /// <summary>
    /// Guards sessions, devices, lifecycle, the pairing offer and most other fields; the methods
    /// here whose names end in Locked are called with it held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Serializes Initialize's loading; in this file _gate is taken inside it and never around it,
    /// which keeps the lock order fixed.
    /// </summary>
    private readonly object _persistGate = new();
    /// <summary>
    /// Account salt decoded from base64url, or the raw UTF-8 bytes of the stored string when it
    /// doesn't decode; empty until an identity load succeeds.
    /// </summary>
    private byte[] _saltBytes = [];
    /// <summary>
    /// Replaced by a new random identifier on each successful Start and returned to phones in every
    /// accepted hello result.
    /// </summary>
    private string _epoch = "";
    private readonly Dictionary<string, DeviceRecord> _devices = new(StringComparer.Ordinal);
    /// <summary>
    /// Devices listed here are refused at hello as unknown, even though they are still present in
    /// _devices.
    /// </summary>
    private readonly HashSet<string> _removalPending = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the id that OpenSession returns; a session leaves this map when it is closed,
    /// refused or evicted.
    /// </summary>
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<OperationRef, OperationRecord> _operations = [];
    private readonly Dictionary<string, Queue<long>> _rateWindow = new(StringComparer.Ordinal);
    private readonly HashSet<string> _executingAccounts = new(StringComparer.Ordinal);
    private readonly HashSet<Task> _tasks = [];
    private EligibilityStamp _stamp = EligibilityStamp.Closed;
    private long _accessGeneration = long.MinValue;
    private readonly Dictionary<Guid, DraftPermitEntry> _draftPermits = [];
    private readonly Dictionary<string, PresetIssue> _presetDevices = new(StringComparer.Ordinal);
    private Dictionary<string, PresetAckRecord> _presetReceipts = new(StringComparer.Ordinal);
    private readonly HashSet<string> _sendingReadyChecks = new(StringComparer.Ordinal);
    private readonly ReadyCheckConsumedIDs _consumedReadyChecks = new();
    private readonly Dictionary<Guid, ReadyCheckGateEntry> _readyCheckGates = [];
    private readonly Dictionary<CommandKind, AdapterContract> _contracts = [];
    private Dictionary<long, string> _labels = [];
    private readonly Dictionary<string, TokenRecord> _tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled by StopAsync; a disposed source is tolerated there.
    /// </summary>
    private readonly CancellationTokenSource _stopCts = new();

    /// <summary>
    /// Requires the dependencies, configuration, persistence, journal, monotonic clock and live
    /// gate, plus exactly one of Client or ClientFactory. The write authority is built before the
    /// client because the factory receives it.
    /// </summary>
    public BridgeHost(BridgeHostDependencies dependencies)
    {
        ArgumentNullException.ThrowIfNull(dependencies);
        _config = (dependencies.Configuration ?? throw new ArgumentNullException(nameof(dependencies.Configuration))).Validated();
        // The two null checks are equal exactly when both are null or both are set, so this
        // rejects both of those cases.
        if ((dependencies.Client is null) == (dependencies.ClientFactory is null))
        {
            throw new ArgumentException("Set exactly one of Client and ClientFactory.", nameof(dependencies));
        }
        _persistence = dependencies.Persistence ?? throw new ArgumentNullException(nameof(dependencies.Persistence));
        var journal = dependencies.Journal ?? throw new ArgumentNullException(nameof(dependencies.Journal));
        var continuousClock = dependencies.ContinuousMilliseconds ?? throw new ArgumentNullException(nameof(dependencies.ContinuousMilliseconds));
        _externalLiveGate = dependencies.LiveGate ?? throw new ArgumentNullException(nameof(dependencies.LiveGate));
        _clock = new HostClock(continuousClock);
        // Wall-clock time is used only for the pairing payload's expiry and a device's PairedAt;
        // all timing here goes through the monotonic HostClock.
        _wallClock = dependencies.WallClock ?? (() => DateTimeOffset.UtcNow);
        _catalog = dependencies.Catalog;
        _candidateProvider = dependencies.Candidates;
        _presetProvider = dependencies.PresetLibrary;
        _presetAcks = dependencies.PresetAcks;
        _recovery = dependencies.Recovery;
        _statusChanged = dependencies.StatusChanged;
        _authority = new LiveWriteAuthority(_clock, journal, LiveGateHook, dependencies.Preferences ?? LiveActionPreferences.DefaultOn);
        // The null-forgiving factory call holds because the earlier check guarantees the factory
        // is set whenever Client is null; a factory that returns null fails construction.
        _client = dependencies.Client ?? dependencies.ClientFactory!(_authority)
            ?? throw new InvalidOperationException("The client factory returned no League port.");
    }

    /// <summary>The host's monotonic clock.</summary>
    public HostClock Clock => _clock;

    /// <summary>The live epoch for the current host run.  Empty before <see cref="Start"/>.</summary>
    public string BridgeEpoch { get { lock (_gate) return _epoch; } }

    /// <summary>
    /// Loads identity, the ledger, the recovery journal, and the preset library.  Safe to
    /// call more than once; already-loaded pieces keep their state.  Never binds a port.
    /// </summary>
    public HostInitializeResult Initialize()
    {
        HostInitializeResult result;
        // Holding _persistGate for the whole load keeps two concurrent Initialize calls from
        // reading and saving persistence at the same time.
        lock (_persistGate)
        {
            lock (_gate)
            {
                // Once the host is running or stopped, nothing is reloaded; the call only reports
                // the current state.
                if (_lifecycle == HostLifecycle.Running || _lifecycle == HostLifecycle.Stopped)
                {
                    return CurrentInitializeResultLocked();
                }
            }
            // Identity is reloaded when the last attempt failed, so calling Initialize again can
            // recover from a transient persistence error.
            if (_hostInfo is null || _identityProblem is not null)
            {
                LoadIdentity();
            }
            if (_ledger is null)
            {
                LoadLedger();
            }
            if (!_authority.IsJournalLoaded)
            {
                _authority.LoadJournal();
            }
            // Preset acknowledgements and the preset library are refreshed on every call, unlike
            // identity, ledger and journal, which load once.
            LoadPresetAcks();
            RefreshPresetLibrary();
            lock (_gate)
            {
                // Only Created moves forward, so repeat calls leave an Initialized host as it is.
                if (_lifecycle == HostLifecycle.Created)
                {
                    _lifecycle = HostLifecycle.Initialized;
                }
                result = CurrentInitializeResultLocked();
            }
        }
        RaiseStatus();
        return result;
    }

    /// <summary>
    /// Ready depends only on identity. Ledger, journal and preset-ack problems are reported but
    /// don't block Start. A journal that isn't loaded reports its unreadable detail, or the
    /// fallback text when it has none.
    /// </summary>
    private HostInitializeResult CurrentInitializeResultLocked()
        => new(
            Ready: _identityProblem is null && _hostInfo is not null,
            IdentityProblem: _identityProblem,
            LedgerProblem: _ledgerProblem,
            JournalProblem: _authority.IsJournalLoaded
                ? null
                : _authority.JournalUnreadableDetail ?? "This PC hasn't opened its shared safety record yet; nothing was sent.",
            PresetAckProblem: _presetReceiptProblem);

    private void LoadIdentity()
    {
        try
        {
            // Both loads finish before any field changes, so if either one throws, the previous
            // host info and device map are left untouched and only _identityProblem is set.
            var info = _persistence.LoadHostInfo();
            var devices = _persistence.LoadDevices();
            lock (_gate)
            {
                _hostInfo = info;
                _saltBytes = ProtocolBytes.FromBase64Url(info.AccountSalt) ?? Encoding.UTF8.GetBytes(info.AccountSalt);
                // The trusted-device map is rebuilt from the stored list; a repeated DeviceID
                // keeps the last record read.
                _devices.Clear();
                foreach (var device in devices)
                {
                    _devices[device.DeviceID] = device;
                }
                _identityProblem = null;
            }
        }
        catch (HostPersistenceException error)
        {
            // Only persistence failures are caught here; any other exception propagates out of
            // Initialize.
            lock (_gate) _identityProblem = error.Detail;
        }
    }

    private void LoadLedger()
    {
        try
        {
            // Intents still Reserved at load time never got a confirmation. Each one is rewritten
            // as Unknown with an explanatory note, and a Replacing call that returns null leaves
            // the ledger unchanged for that intent.
            var ledger = _persistence.LoadLedger();
            var repaired = ledger;
            foreach (var intent in ledger.Intents.Where(i => i.Status == RecoveryIntentStatus.Reserved).ToList())
            {
                repaired = repaired.Replacing(intent with
                {
                    Status = RecoveryIntentStatus.Unknown,
                    Note = "This PC stopped before League confirmed this change.",
                }) ?? repaired;
            }
            // Saves only when at least one intent changed; for example, two Reserved intents give
            // two replacements and one save. A failed save is recorded in _storeProblem, but the
            // repaired ledger is still used in memory.
            if (!ReferenceEquals(repaired, ledger))
            {
                try { _persistence.SaveLedger(repaired); }
                catch (HostPersistenceException error) { lock (_gate) _storeProblem = error.Detail; }
            }
            lock (_gate) { _ledger = repaired; _ledgerProblem = null; }
        }
        catch (HostPersistenceException error)
        {
            lock (_gate) { _ledger = null; _ledgerProblem = error.Detail; }
        }
        catch (ArgumentException error)
        {
            // Argument errors raised while loading or repairing are treated as an unreadable
            // ledger rather than escaping Initialize.
            lock (_gate) { _ledger = null; _ledgerProblem = error.Message; }
        }
    }

    /// <summary>Opens the host for phone sessions.  Returns false when it isn't initialized or has no usable identity.</summary>
    public bool Start()
    {
        lock (_gate)
        {
            // Calling Start while already running succeeds and keeps the existing epoch.
            if (_lifecycle == HostLifecycle.Running)
            {
                return true;
            }
            // Only an Initialized host with usable identity can start. Nothing in this file leaves
            // Stopped, and Initialize returns early once stopped, so a stopped host cannot be
            // started again.
            if (_lifecycle != HostLifecycle.Initialized || _hostInfo is null || _identityProblem is not null)
            {
                return false;
            }
            _epoch = ProtocolBytes.RandomIdentifier();
            _lifecycle = HostLifecycle.Running;
            PublishStampLocked();
        }
        RaiseStatus();
        return true;
    }

    /// <summary>Stops the host: closes every session and cancels in-flight work.</summary>
    public async Task StopAsync()
    {
        Task[] pending;
        lock (_gate)
        {
            if (_lifecycle != HostLifecycle.Stopped)
            {
                // The write authority is closed with the stopped text before any session is torn
                // down.
                _authority.Close(StoppedRefusalText);
                _lifecycle = HostLifecycle.Stopped;
                PublishStampLocked();
                RevokeAllTokensLocked(null);
                // Iterates over a copy because the map is cleared afterwards. Each session gets a
                // closing message and then its sink is closed.
                foreach (var session in _sessions.Values.ToList())
                {
                    CancelCandidateLocked(session);
                    session.Sink.Send(new HostMessage.ClosingMessage(new Closing(StoppedText)));
                    session.Sink.Close(StoppedText);
                }
                _sessions.Clear();
                _offer = null;
                PublishStampLocked();
            }
            // Tasks are copied under the lock and awaited outside it, because C# does not allow
            // await inside a lock statement.
            pending = [.. _tasks];
        }
        try { _stopCts.Cancel(); } catch (ObjectDisposedException) { }
        // Every exception from the pending tasks is swallowed, so a second StopAsync call skips
        // teardown but still waits and raises status.
        try { await Task.WhenAll(pending).ConfigureAwait(false); } catch { }
        RaiseStatus();
    }

    /// <summary>Registers a connection and returns its id (null when the host isn't running).</summary>
    public string? OpenSession(IHostSessionSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_gate)
        {
            if (_lifecycle != HostLifecycle.Running)
            {
                return null;
            }
            // The cap counts every open session, including ones that haven't sent hello yet.
            if (_sessions.Count >= _config.MaxSessions)
            {
                return null;
            }
            // For example, the seventh opened session gets an id of "s7-" followed by a random
            // identifier. The ordinal is also stored on the session and used to find the oldest
            // sessions per device.
            var id = "s" + (++_sessionOrdinal).ToString(CultureInfo.InvariantCulture) + "-" + ProtocolBytes.RandomIdentifier();
            _sessions[id] = new Session(id, sink, _sessionOrdinal);
            return id;
        }
    }

    /// <summary>Ends a connection.  Idempotent.</summary>
    public void CloseSession(string sessionID)
    {
        lock (_gate)
        {
            // An unknown or already-closed id returns without publishing or raising status.
            if (!_sessions.Remove(sessionID, out var session))
            {
                return;
            }
            DropSessionLocked(session);
            PublishStampLocked();
        }
        RaiseStatus();
    }

    /// <summary>True when the connection is hello-authenticated and its device is still trusted.</summary>
    public bool IsAuthenticatedSession(string sessionID)
    {
        lock (_gate)
        {
            // A session authenticated earlier fails here once its device stops being trusted, even
            // though its Authenticated flag is still set.
            return _lifecycle == HostLifecycle.Running
                && _sessions.TryGetValue(sessionID, out var session)
                && session.Authenticated
                && session.DeviceID is { } deviceID
                && IsTrustedLocked(deviceID);
        }
    }

    /// <summary>Handles one transport frame.</summary>
    public void Receive(string sessionID, ClientMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        switch (message)
        {
            case ClientMessage.Hello(var request):
                HandleHello(sessionID, request);
                break;
            case ClientMessage.Pair(var request):
                HandlePair(sessionID, request);
                break;
            case ClientMessage.PingMessage(var ping):
                // Pings are answered without any authentication check; an unknown session id is
                // ignored.
                lock (_gate)
                {
                    if (_sessions.TryGetValue(sessionID, out var session))
                    {
                        session.Sink.Send(new HostMessage.Pong(ping));
                    }
                }
                break;
            case ClientMessage.Goodbye:
                lock (_gate)
                {
                    if (_sessions.TryGetValue(sessionID, out var session))
                    {
                        // The sink is closed under the lock, and CloseSession then removes and
                        // drops the session. The early return avoids a second RaiseStatus, since
                        // CloseSession has already raised one.
                        session.Sink.Close(GoodbyeText);
                    }
                }
                CloseSession(sessionID);
                return;
            case ClientMessage.RequestSnapshot:
                HandleRequestSnapshot(sessionID);
                break;
            case ClientMessage.Command(var envelope):
                HandleCommand(sessionID, envelope);
                break;
            case ClientMessage.RequestCandidates(var request):
                HandleCandidateRequest(sessionID, request);
                break;
            case ClientMessage.PresetAck(var frame):
                HandlePresetAck(sessionID, frame);
                break;
        }
        RaiseStatus();
    }

    /// <summary>
    /// Removes the session, not only closes it, so later frames on this id find nothing.
    /// </summary>
    private void RejectUnauthenticatedLocked(Session session)
    {
        session.Sink.Send(new HostMessage.ClosingMessage(new Closing(NotAuthenticatedText)));
        session.Sink.Close(NotAuthenticatedText);
        _sessions.Remove(session.Id);
        DropSessionLocked(session);
        PublishStampLocked();
    }

    private void DropSessionLocked(Session session)
    {
        // Flags are cleared because callers may still hold this Session object; HandlePair's
        // re-check is one example.
        session.Authenticated = false;
        session.ProtectedOpen = false;
        CancelCandidateLocked(session);
        // The matching tokens are copied to a list before revoking, so the loop does not enumerate
        // _tokens while revoking from it.
        foreach (var token in _tokens.Values.Where(t => t.SessionID == session.Id).ToList())
        {
            RevokeTokenLocked(token, null);
        }
    }

    /// <summary>
    /// A session that exists but is no longer authenticated or trusted is rejected and removed as a
    /// side effect; an unknown id just returns false.
    /// </summary>
    private bool TryAuthenticatedSessionLocked(string sessionID, out Session session)
    {
        if (!_sessions.TryGetValue(sessionID, out session!))
        {
            return false;
        }
        if (session.Authenticated && session.DeviceID is { } deviceID && IsTrustedLocked(deviceID))
        {
            return true;
        }
        RejectUnauthenticatedLocked(session);
        return false;
    }

    private void HandleHello(string sessionID, HelloRequest request)
    {
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionID, out var session))
            {
                return;
            }
            if (_lifecycle != HostLifecycle.Running || _hostInfo is null)
            {
                RefuseHelloLocked(session, HostNotReadyText);
                return;
            }
            // A second hello, or a hello sent while a pairing save is in progress, is treated as a
            // protocol violation and closes the session.
            if (session.Authenticated || session.Pairing)
            {
                RefuseHelloLocked(session, ProtocolViolationText);
                return;
            }
            // Only protocol version 2 is accepted; other versions get the mismatch refusal text
            // for that version.
            if (request.ProtocolVersion != 2)
            {
                RefuseHelloLocked(session, RiftProtocol.MismatchRefusalFor(request.ProtocolVersion));
                return;
            }
            if (!WireFeature.IsValid(request.Features) || !ProtocolBytes.IsIdentifier(request.DeviceID, RiftProtocol.IdentifierBytes))
            {
                RefuseHelloLocked(session, MalformedHelloText);
                return;
            }
            // Devices pending removal get the same refusal as unknown devices.
            if (!_devices.TryGetValue(request.DeviceID, out var device) || _removalPending.Contains(request.DeviceID))
            {
                RefuseHelloLocked(session, UnknownDeviceText);
                return;
            }
            var secret = ProtocolBytes.FromBase64Url(request.DeviceSecret);
            // The secret must decode, have exactly the protocol length and pass the device's
            // verifier; all three failures give the same refusal.
            if (secret is null || secret.Length != RiftProtocol.DeviceSecretBytes || !device.Verifies(secret))
            {
                RefuseHelloLocked(session, BadCredentialText);
                return;
            }
            if (!request.Offers("hostAccess.1"))
            {
                RefuseHelloLocked(session, "Update LorleNia on your iPhone to use iPhone features with this PC.");
                return;
            }
            // Bounded sessions per device: close the oldest sessions for this device first.
            var sameDevice = _sessions.Values
                .Where(s => s.Authenticated && s.DeviceID == device.DeviceID)
                .OrderBy(s => s.Ordinal)
                .ToList();
            // The current session is not yet authenticated, so it isn't in this list. For example,
            // with a limit of 2 and two existing sessions, the oldest one is closed, leaving one
            // and making room for this one.
            while (sameDevice.Count >= _config.MaxSessionsPerDevice)
            {
                var oldest = sameDevice[0];
                sameDevice.RemoveAt(0);
                oldest.Sink.Send(new HostMessage.ClosingMessage(new Closing(ReplacedSessionText)));
                oldest.Sink.Close(ReplacedSessionText);
                _sessions.Remove(oldest.Id);
                DropSessionLocked(oldest);
            }
            // hostAccess.1 is echoed back in every accepted hello; the optional features are
            // echoed only when the phone offered them.
            var features = new List<string> { "hostAccess.1" };
            var offersPresets = request.Offers("presetSync.1");
            if (offersPresets)
            {
                features.Add("presetSync.1");
            }
            var offersQuiet = request.Offers("quietIdle.1");
            if (offersQuiet)
            {
                features.Add("quietIdle.1");
            }
            session.DeviceID = device.DeviceID;
            session.Authenticated = true;
            session.OffersPresetSync = offersPresets;
            session.QuietIdle = offersQuiet;
            session.ProtectedOpen = false;
            PublishStampLocked();
            session.Sink.Send(new HostMessage.HelloResultMessage(new HelloResult(
                Accepted: true,
                BridgeEpoch: _epoch,
                HostName: _config.HostName,
                Refusal: null,
                Features: features)));
            // The phone first receives a Locked access state, and the protected channel is opened
            // right after only when access is currently open.
            session.Sink.Send(new HostMessage.HostAccess(HostAccessState.Locked(NextAccessRevisionLocked(), LockReasonLocked())));
            if (AccessOpenLocked())
            {
                OpenProtectedLocked(session);
            }
        }
    }

    private void RefuseHelloLocked(Session session, string refusal)
    {
        // A refused hello carries no epoch, host name or features, and the session is removed just
        // as for other refusals.
        session.Sink.Send(new HostMessage.HelloResultMessage(new HelloResult(false, null, null, refusal, null)));
        session.Sink.Close(refusal);
        _sessions.Remove(session.Id);
        DropSessionLocked(session);
        PublishStampLocked();
    }

    // MARK: - Pairing

    /// <summary>
    /// Opens a pairing window and mints the single-use payload.  The secret comes from
    /// <see cref="ProtocolBytes.Random"/>; the host keeps only its SHA-256 hash.
    /// </summary>
    public PairingStart BeginPairing(IReadOnlyList<string> addresses, ushort port, byte[] certificateSHA256)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        ArgumentNullException.ThrowIfNull(certificateSHA256);
        PairingStart result;
        lock (_gate)
        {
            // The offer expires 120,000 ms later on the monotonic clock. It fails as not ready
            // when the host isn't running or the clock or the addition gives no value.
            if (_lifecycle != HostLifecycle.Running || _hostInfo is null
                || _clock.Now is not { } now || HostClock.Add(now, 120_000) is not { } expires)
            {
                return new PairingStart(null, PairingStartError.HostNotReady);
            }
            var pairingID = ProtocolBytes.RandomIdentifier();
            var secret = ProtocolBytes.Random(RiftProtocol.PairingSecretBytes);
            string encoded;
            try
            {
                // The payload's expiry is wall-clock Unix seconds with a fraction; for example,
                // 1,234,567 ms becomes 1234.567.
                var expiresSeconds = _wallClock().AddSeconds(120).ToUnixTimeMilliseconds() / 1000.0;
                encoded = new PairingPayload(_hostInfo.HostID, _config.HostName, addresses, port, certificateSHA256, pairingID, secret, expiresSeconds, 2).Encoded();
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or FormatException)
            {
                return new PairingStart(null, PairingStartError.HostNotReady);
            }
            // Only the secret's hash is kept. Creating an offer replaces any earlier one, which
            // invalidates that earlier payload.
            _offer = new PairingOffer(pairingID, ProtocolBytes.Sha256(secret), expires, encoded);
            // The raw secret bytes are zeroed once they have been hashed and encoded.
            Array.Clear(secret);
            result = new PairingStart(PairingStatusLocked(), null);
        }
        RaiseStatus();
        return result;
    }

    /// <summary>Closes a pairing window without pairing anyone.  Invalidates the payload; existing sessions and devices are untouched.</summary>
    public void CancelPairing()
    {
        lock (_gate) _offer = null;
        RaiseStatus();
    }

    private PairingStatus? PairingStatusLocked()
    {
        var offer = _offer;
        if (offer is null)
        {
            return null;
        }
        // Expiry is applied lazily: an expired offer, or one checked while the clock gives no
        // value, is cleared the moment its status is read.
        if (_clock.Now is not long now || now >= offer.ExpiresAtMs)
        {
            _offer = null;
            return null;
        }
        // Remaining time is the expiry minus now; for example, an expiry of 500,000 with now at
        // 440,000 leaves 60,000 ms.
        return new PairingStatus(offer.PairingID, offer.Payload, offer.ExpiresAtMs, offer.ExpiresAtMs - now);
    }

    private void HandlePair(string sessionID, PairRequest request)
    {
        Session session;
        DeviceRecord device;
        string hostID;
        lock (_gate)
        {
            if (!_sessions.TryGetValue(sessionID, out session!))
            {
                return;
            }
            // Sessions that are already authenticated or already pairing are ignored silently,
            // with no refusal.
            if (session.Authenticated || session.DeviceID is not null || session.Pairing)
            {
                return;
            }
            if (_hostInfo is null || _lifecycle != HostLifecycle.Running)
            {
                RefusePairLocked(session, HostNotReadyText);
                return;
            }
            hostID = _hostInfo.HostID;
            if (request.ProtocolVersion != 2)
            {
                RefusePairLocked(session, RiftProtocol.MismatchRefusalFor(request.ProtocolVersion));
                return;
            }
            // The status call may clear an expired offer, so _offer is read only after it.
            if (PairingStatusLocked() is null || _offer is not { } offer)
            {
                RefusePairLocked(session, PairingUnavailableText);
                return;
            }
            var pairingSecret = ProtocolBytes.FromBase64Url(request.PairingSecret);
            var idMatches = string.Equals(request.PairingID, offer.PairingID, StringComparison.Ordinal);
            // The received secret is hashed and compared in constant time with the stored hash; a
            // secret of the wrong length never matches.
            var secretMatches = pairingSecret is { Length: RiftProtocol.PairingSecretBytes }
                && ProtocolBytes.ConstantTimeEqual(ProtocolBytes.Sha256(pairingSecret), offer.SecretSHA256);
            if (!idMatches || !secretMatches)
            {
                // Failures are counted on the offer itself. With a limit of 3, the third wrong
                // attempt closes the pairing window for everyone.
                offer.Failures++;
                if (offer.Failures >= _config.MaxPairingFailures)
                {
                    _offer = null;
                }
                RefusePairLocked(session, PairingUnavailableText);
                return;
            }
            var deviceSecret = ProtocolBytes.FromBase64Url(request.DeviceSecret);
            // A weak or malformed device secret refuses this session but doesn't consume the offer
            // or count as a failure.
            if (deviceSecret is null || deviceSecret.Length != RiftProtocol.DeviceSecretBytes || !ProtocolBytes.LooksRandom(deviceSecret, 12))
            {
                RefusePairLocked(session, WeakSecretText);
                return;
            }
            _offer = null; // single use, consumed only on a valid match
            var trimmedName = PairRequest.SanitizedDeviceName(request.DeviceName);
            // The device id is generated here, not taken from the request, and only the verifier
            // derived from the secret is stored.
            device = new DeviceRecord(
                DeviceID: ProtocolBytes.RandomIdentifier(),
                Name: trimmedName.Length == 0 ? "iPhone" : trimmedName,
                VerifierHex: DeviceRecord.VerifierFor(deviceSecret),
                PairedAt: _wallClock(),
                AuthorizationGeneration: 1);
            Array.Clear(deviceSecret);
            // Marking the session as pairing blocks hello and a second pair attempt on it while
            // the save runs without the lock.
            session.Pairing = true;
            // Save outside _gate; the session is re-checked under the gate below.
        }
        // The device is appended to the stored list outside _gate, so the persistence call doesn't
        // block other sessions.
        var saved = SaveDevicesWith(devices => devices.Append(device).ToList(), out _);
        lock (_gate)
        {
            session.Pairing = false;
            // If the session was closed or replaced during the save, no result is sent, and a
            // completed save is not undone here.
            if (!_sessions.TryGetValue(sessionID, out var stillHere) || !ReferenceEquals(stillHere, session))
            {
                return;
            }
            if (!saved)
            {
                // A failed save refuses and closes the session; the offer was already consumed
                // before the save.
                RefusePairLocked(session, PairingSaveFailedText);
                return;
            }
            session.Sink.Send(new HostMessage.PairResultMessage(new PairResult(true, device.DeviceID, hostID, _config.HostName, null)));
        }
        RaiseStatus();
    }

    private void RefusePairLocked(Session session, string refusal)
    {
        // The refusal still carries the host name, and an empty host id when no identity is
        // loaded.
        session.Sink.Send(new HostMessage.PairResultMessage(new PairResult(false, null, _hostInfo?.HostID ?? "", _config.HostName, refusal)));
        session.Sink.Close(refusal);
        _sessions.Remove(session.Id);
        DropSessionLocked(session);
        PublishStampLocked();
    }
}
