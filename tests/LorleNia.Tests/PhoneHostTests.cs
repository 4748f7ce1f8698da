/*
 * Tests drive a BridgeHost end to end with in-memory fakes. A Rig wires MemoryStores (as
 * persistence, journal and ack store), a scripted League client and a settable clock into the
 * host, then pairs and greets Phone sinks that record every message the host sends. Most tests
 * follow the same order: pair, hello, grant access, poll once so a snapshot goes out, then send a
 * command built from that snapshot's epoch and token and wait for its result. The League fake
 * changes its observation after each write, so the next read shows the effect. One test checks
 * LiveWriteAuthority's single-operation gate directly.
 */
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;
using Xunit;

namespace LorleNia.Tests;

public class PhoneHostTests
{
    /// <summary>
    /// The one pickable champion besides 104. The fake draft fills it in once completed, and pick
    /// commands commit it.
    /// </summary>
    private const long Champion = 103;
    private static readonly AccountIdentity Player = new("puuid-1", "Player");

    /// <summary>The host's stores, held in memory.</summary>
    private sealed class MemoryStores : IHostPersistence, ILiveWriteJournal, IPresetAckStore
    {
        /// <summary>
        /// Created once and returned on every LoadHostInfo, so the host sees the same identity
        /// across loads.
        /// </summary>
        public readonly HostInfo Info = HostInfo.Fresh();
        /// <summary>
        /// SaveDevices replaces this with a copy (ToList), so a test reads what the host last
        /// saved, not a list the host still holds.
        /// </summary>
        public List<DeviceRecord> Devices = [];
        public RecoveryLedger Ledger = RecoveryLedger.Empty;
        /// <summary>
        /// PreparePending appends a marker. Resolve removes every marker with that operation id,
        /// whatever the clearance.
        /// </summary>
        public List<LiveWriteMarker> Pending = [];
        public List<PresetAckRecord> Acks = [];

        public HostInfo LoadHostInfo() => Info;
        public IReadOnlyList<DeviceRecord> LoadDevices() => Devices;
        public void SaveDevices(IReadOnlyList<DeviceRecord> devices) => Devices = devices.ToList();
        public RecoveryLedger LoadLedger() => Ledger;
        public void SaveLedger(RecoveryLedger ledger) => Ledger = ledger;
        public IReadOnlyList<LiveWriteMarker> LoadPending() => Pending;
        public void PreparePending(LiveWriteMarker marker) => Pending.Add(marker);
        public void Resolve(string operationID, LiveWriteClearance clearance) =>
            Pending.RemoveAll(m => m.OperationID == operationID);
        /// <summary>
        /// Implemented explicitly, so this Load is reachable only through IPresetAckStore.
        /// </summary>
        IReadOnlyList<PresetAckRecord> IPresetAckStore.Load() => Acks;
        public void Save(IReadOnlyList<PresetAckRecord> records) => Acks = records.ToList();
    }

    /// <summary>
    /// The League client as the host sees it: a champion select where the local player is picking,
    /// or a ready check. A lock or an accept changes what the next read shows, like the client does.
    /// </summary>
    private sealed class League : IClientPort
    {
        /// <summary>
        /// Starts in a draft whose pick is still open. Tests assign a ready check here before
        /// polling when they need one.
        /// </summary>
        public ClientObservation Observation = InDraft(completed: false);
        public readonly List<string> Writes = [];

        /// <summary>
        /// One cell for local cell 1 and one pick action with id 11. completed chooses between
        /// champion 0 and Champion in both, and flips the two following flags: false gives (false,
        /// true), true gives (true, false).
        /// </summary>
        public static ClientObservation InDraft(bool completed) => new ClientObservation.ChampSelect(Player, "gen-1",
            new ChampSelectState(
                GameID: 77, QueueID: 420, LocalCellID: 1, IsSpectating: false,
                Cells: [new ClientCell(1, true, "middle", completed ? Champion : 0, 0, 4, 14)],
                Actions: [new ClientAction(11, 1, completed ? Champion : 0, completed, !completed, true, ClientActionKind.Pick)],
                AllyBans: [], EnemyBans: [], TimerPhase: DraftPhase.BanPick, RemainingMs: null, TotalMs: null,
                IsInfinite: true, PickableChampionIDs: new HashSet<long> { Champion, 104 },
                BannableChampionIDs: new HashSet<long>(), AllowedSpellIDs: [4, 14]));

        /// <summary>
        /// A response of None reads as InProgress, and any other response as EveryoneReady. After
        /// an accept, the next read shows EveryoneReady with Accepted.
        /// </summary>
        public static ClientObservation InReadyCheck(ReadyCheckResponse response) => new ClientObservation.ReadyCheck(Player, "gen-1",
            new ReadyCheckState(
                new ReadyCheckRead(response == ReadyCheckResponse.None ? ReadyCheckClientState.InProgress : ReadyCheckClientState.EveryoneReady,
                    response, 2_000, null),
                "lifecycle-1", ReadyCheckContinuity.Stable, null, null));

        public SnapshotSource Source => SnapshotSource.Live;
        /// <summary>
        /// Returns the current field with no delay, so whatever a test or a write last assigned is
        /// what the host's next poll sees.
        /// </summary>
        public Task<ClientObservation> ObserveAsync(CancellationToken cancellationToken) => Task.FromResult(Observation);
        public Task<AdapterContract> ContractAsync(CommandKind kind, CancellationToken cancellationToken) =>
            Task.FromResult(new AdapterContract(true, true, "approved"));

        /// <summary>
        /// Records the write as text, for example "commit 11 103", then switches to a completed
        /// draft so the next observation shows the pick locked. The reply is Accepted.
        /// </summary>
        public Task<WriteAttempt> CommitActionAsync(long actionID, long championID, LiveWritePermit permit)
        {
            Writes.Add($"commit {actionID} {championID}");
            Observation = InDraft(completed: true);
            return Task.FromResult<WriteAttempt>(new WriteAttempt.Sent(new WriteResponse.Accepted()));
        }

        /// <summary>
        /// Same pattern as a pick: records "accept" and makes later reads show an accepted ready
        /// check.
        /// </summary>
        public Task<WriteAttempt> AcceptReadyCheckAsync(ReadyCheckExpectation expected, LiveWritePermit gate)
        {
            Writes.Add("accept");
            Observation = InReadyCheck(ReadyCheckResponse.Accepted);
            return Task.FromResult<WriteAttempt>(new WriteAttempt.Sent(new WriteResponse.Accepted()));
        }

        /// <summary>
        /// Operations these tests never reach throw, so an unexpected call fails the test instead
        /// of passing silently.
        /// </summary>
        public Task<WriteAttempt> SetSpellsAsync(long spell1ID, long spell2ID, LiveWritePermit permit) => throw new NotSupportedException();
        /// <summary>
        /// Reports 20 with an empty page list and makes no writes.
        /// </summary>
        public Task<RunePagesRead> ListRunePagesAsync(AccountIdentity account, CancellationToken cancellationToken) =>
            Task.FromResult<RunePagesRead>(new RunePagesRead.Pages(20, []));
        public Task<WriteAttempt> CreateRunePageAsync(string name, RunePageSpec content, LiveWritePermit permit) => throw new NotSupportedException();
        public Task<WriteAttempt> UpdateRunePageAsync(long id, string name, RunePageSpec content, LiveWritePermit permit) => throw new NotSupportedException();
        public Task<IReadOnlyDictionary<long, string>> ChampionLabelsAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyDictionary<long, string>>(new Dictionary<long, string> { [Champion] = "Ahri" });
    }

    /// <summary>One phone connection: what the host sent it.</summary>
    private sealed class Phone : IHostSessionSink
    {
        /// <summary>
        /// Send and All take the same lock, so a read returns a consistent copy even while the host
        /// is still sending.
        /// </summary>
        private readonly List<HostMessage> _received = [];
        public string? ClosedWith;
        /// <summary>
        /// Filled by Rig.Connect with the session id the host returned.
        /// </summary>
        public string Id = "";

        public void Send(HostMessage message) { lock (_received) _received.Add(message); }
        public void Close(string reason) => ClosedWith = reason;

        public IReadOnlyList<T> All<T>() where T : HostMessage { lock (_received) return _received.OfType<T>().ToList(); }
        /// <summary>
        /// Enumerable.Last throws if no message of type T arrived, so a missing message fails the
        /// test at this call.
        /// </summary>
        public T Last<T>() where T : HostMessage => All<T>().Last();

        /// <summary>
        /// Polls every 10 ms up to 500 times, about five seconds, for the first result with this
        /// command id. It throws TimeoutException if none arrives.
        /// </summary>
        public async Task<CommandResult> ResultAsync(string commandID)
        {
            for (var i = 0; i < 500; i++)
            {
                if (All<HostMessage.CommandResultMessage>().FirstOrDefault(r => r.Result.CommandID == commandID) is { } found)
                    return found.Result;
                await Task.Delay(10);
            }
            throw new TimeoutException("no command result");
        }
    }

    private sealed class Rig
    {
        public readonly MemoryStores Stores = new();
        public readonly League League = new();
        public readonly BridgeHost Host;
        /// <summary>
        /// Read by the host through ContinuousMilliseconds. Grant expires 60_000 after it: at
        /// 10_000, access runs to 70_000.
        /// </summary>
        public long Now = 10_000;
        /// <summary>
        /// Pre-incremented, so the decisions carry generations 1, 2, 3… in call order. A later
        /// Grant or Deny always has a higher generation than the one before.
        /// </summary>
        private long _generation;

        public Rig(IPresetLibraryProvider? presets = null)
        {
            // One MemoryStores serves as persistence, journal and preset-ack store, so tests can
            // check everything the host saved in one place.
            Host = new BridgeHost(new BridgeHostDependencies
            {
                Configuration = new HostConfiguration("Test PC"),
                Client = League,
                Persistence = Stores,
                Journal = Stores,
                PresetAcks = Stores,
                PresetLibrary = presets,
                ContinuousMilliseconds = () => Now,
                LiveGate = _ => null!,
            });
            // Initialize must report Ready and Start must succeed before any session is opened. A
            // failure stops the test here.
            Assert.True(Host.Initialize().Ready);
            Assert.True(Host.Start());
        }

        public void Grant() => Host.SetHostAccess(new HostAccessDecision.Granted(++_generation, Now + 60_000));
        public void Deny() => Host.SetHostAccess(new HostAccessDecision.Denied(++_generation, HostAccessReason.NotSubscribed));

        public Phone Connect()
        {
            var phone = new Phone();
            // OpenSession returns null when it refuses a connection. Connect turns that into an
            // exception.
            phone.Id = Host.OpenSession(phone) ?? throw new InvalidOperationException("host refused the session");
            return phone;
        }

        /// <summary>Pairs a phone through a fresh pairing code; returns its device id and secret.</summary>
        public (string DeviceID, byte[] Secret) Pair()
        {
            // The offer payload is decoded as a phone would decode it, at the current UTC time, to
            // get the pairing id and pairing secret.
            var offer = Host.BeginPairing(["pc-host.local"], 4443, ProtocolBytes.Random(32)).Offer!;
            var code = PairingPayload.Decode(offer.Payload, DateTimeOffset.UtcNow);
            var secret = ProtocolBytes.Random(32);
            var phone = Connect();
            // Sends the offer's own secret with a fresh device secret. That device secret is
            // returned so Hello can authenticate with it later.
            Host.Receive(phone.Id, new ClientMessage.Pair(PairRequest.Make(
                code.PairingID, ProtocolBytes.Base64Url(code.Secret.ToArray()), ProtocolBytes.Base64Url(secret), "Test iPhone")));
            var result = phone.Last<HostMessage.PairResultMessage>().Result;
            Assert.True(result.Accepted, result.Refusal);
            // DeviceID is dereferenced only after Accepted is asserted.
            return (result.DeviceID!, secret);
        }

        public Phone Hello((string DeviceID, byte[] Secret) device, params string[] features)
        {
            var phone = Connect();
            // Always advertises hostAccess.1 first, followed by any extra features such as
            // presetSync.1.
            Host.Receive(phone.Id, new ClientMessage.Hello(HelloRequest.Make(device.DeviceID,
                ProtocolBytes.Base64Url(device.Secret), new ProtocolList<string>(["hostAccess.1", .. features]))));
            return phone;
        }

        /// <summary>
        /// The envelope carries the snapshot's BridgeEpoch and an authorization token, so a command
        /// is tied to the snapshot it was built from.
        /// </summary>
        public ClientMessage.Command Command(DraftSnapshot snapshot, string token, CommandPayload payload) =>
            new(CommandEnvelope.Make(snapshot.BridgeEpoch, token, payload));
    }

    [Fact]
    public void PairingOfferAcceptsTheRightSecretOnlyAndHelloAuthenticatesThePairedPhone()
    {
        // The wrong pairing secret is refused, the session is closed and no device is stored. The
        // right one stores exactly one device. Hello then authenticates only with the matching
        // device secret.
        var rig = new Rig();
        var offer = rig.Host.BeginPairing(["pc-host.local"], 4443, ProtocolBytes.Random(32)).Offer!;
        var code = PairingPayload.Decode(offer.Payload, DateTimeOffset.UtcNow);
        var deviceSecret = ProtocolBytes.Random(32);

        var guesser = rig.Connect();
        // A random secret stands in for a guess at the pairing secret. The device secret itself is
        // valid.
        rig.Host.Receive(guesser.Id, new ClientMessage.Pair(PairRequest.Make(code.PairingID,
            ProtocolBytes.Base64Url(ProtocolBytes.Random(32)), ProtocolBytes.Base64Url(deviceSecret), "Guess")));
        Assert.False(guesser.Last<HostMessage.PairResultMessage>().Result.Accepted);
        Assert.NotNull(guesser.ClosedWith);
        Assert.Empty(rig.Stores.Devices);

        var phone = rig.Connect();
        rig.Host.Receive(phone.Id, new ClientMessage.Pair(PairRequest.Make(code.PairingID,
            ProtocolBytes.Base64Url(code.Secret.ToArray()), ProtocolBytes.Base64Url(deviceSecret), "Test iPhone")));
        var paired = phone.Last<HostMessage.PairResultMessage>().Result;
        Assert.True(paired.Accepted);
        Assert.Equal(paired.DeviceID, Assert.Single(rig.Stores.Devices).DeviceID);
        Assert.Equal("Test iPhone", Assert.Single(rig.Host.Status().Devices).Name);

        var reconnect = rig.Hello((paired.DeviceID!, deviceSecret));
        Assert.True(reconnect.Last<HostMessage.HelloResultMessage>().Result.Accepted);
        Assert.True(rig.Host.IsAuthenticatedSession(reconnect.Id));
        // Access is locked until the account grants it.
        Assert.Equal(HostAccessAvailability.Locked, reconnect.Last<HostMessage.HostAccess>().State.State);

        // Right device id with a random secret. This must be refused and the session must stay
        // unauthenticated.
        var impostor = rig.Hello((paired.DeviceID!, ProtocolBytes.Random(32)));
        Assert.False(impostor.Last<HostMessage.HelloResultMessage>().Result.Accepted);
        Assert.False(rig.Host.IsAuthenticatedSession(impostor.Id));
    }

    [Fact]
    public async Task PickIsRefusedWhileAccessIsLockedAndLockedInThroughTheClientWhenGranted()
    {
        // A token is taken while access is granted, then access is denied before the command is
        // sent. That must be refused as AuthorizationRevoked with no write. After a new grant,
        // only a freshly polled snapshot's token produces a real pick.
        var rig = new Rig();
        var phone = rig.Hello(rig.Pair());
        rig.Grant();
        await rig.Host.PollOnceAsync();
        var snapshot = phone.Last<HostMessage.Snapshot>().Value;
        Assert.Equal(ClientStatus.InDraft, snapshot.Status);
        var token = snapshot.Authorization!.Token;
        var pick = new CommandPayload.CommitAction(11, ActionType.Pick, Champion);

        // Deny comes with a higher generation than the grant, so the earlier token no longer
        // carries authority.
        rig.Deny();
        var refused = rig.Command(snapshot, token, pick);
        rig.Host.Receive(phone.Id, refused);
        var refusal = (await phone.ResultAsync(refused.Envelope.CommandID)).Outcome;
        Assert.Equal(OutcomeKind.NotSubmitted, refusal.Kind);
        Assert.Equal(RefusalCode.AuthorizationRevoked, refusal.Code);
        Assert.Empty(rig.League.Writes);

        rig.Grant();
        // Polls again so the phone receives a snapshot and token issued under the new grant.
        await rig.Host.PollOnceAsync();
        var fresh = phone.Last<HostMessage.Snapshot>().Value;
        var command = rig.Command(fresh, fresh.Authorization!.Token, pick);
        rig.Host.Receive(phone.Id, command);
        var outcome = (await phone.ResultAsync(command.Envelope.CommandID)).Outcome;

        Assert.Equal(OutcomeKind.EffectObserved, outcome.Kind);
        Assert.Equal($"commit 11 {Champion}", Assert.Single(rig.League.Writes));
        // After the effect is observed, no recovery intent is left in the saved ledger.
        Assert.Empty(rig.Stores.Ledger.Intents);
    }

    [Fact]
    public async Task ReadyCheckIsAcceptedThroughTheClient()
    {
        var rig = new Rig();
        var phone = rig.Hello(rig.Pair());
        // Set before Grant and polling, so the first snapshot the phone receives already shows the
        // ready check.
        rig.League.Observation = League.InReadyCheck(ReadyCheckResponse.None);
        rig.Grant();
        await rig.Host.PollOnceAsync();
        var snapshot = phone.Last<HostMessage.Snapshot>().Value;
        var view = snapshot.ReadyCheck!;
        Assert.Equal(ReadyCheckAcceptance.Available, view.Acceptance);
        Assert.True(snapshot.Capability(CommandKind.AcceptReadyCheck)?.Available);

        // The command uses the ready-check view's own token and CheckID, not the snapshot's draft
        // authorization.
        var accept = rig.Command(snapshot, view.Authorization!.Token, new CommandPayload.AcceptReadyCheck(view.CheckID!));
        rig.Host.Receive(phone.Id, accept);
        var outcome = (await phone.ResultAsync(accept.Envelope.CommandID)).Outcome;

        Assert.Equal(OutcomeKind.EffectObserved, outcome.Kind);
        Assert.Equal("accept", Assert.Single(rig.League.Writes));
    }

    [Fact]
    public void OneWriteGateAdmitsTheNextOperationOnlyOnceTheFirstIsCleared()
    {
        // Clock fixed at 0, empty stores and a gate that returns null. LoadJournal must succeed
        // before operations begin. A null from BeginOperation means the operation was admitted.
        var authority = new LiveWriteAuthority(new HostClock(() => 0), new MemoryStores(), _ => null, LiveActionPreferences.DefaultOn);
        Assert.True(authority.LoadJournal());
        var spells = new LiveWriteMarker("op-b", "intent-b", new IntendedEffect.Spells(4, 14));

        Assert.Null(authority.BeginOperation(new LiveWriteMarker("op-a", "intent-a", new IntendedEffect.CommitAction(11))));
        // A second operation is refused as Busy while op-a is open, even though it targets a
        // different effect.
        Assert.Equal(RefusalCode.Busy, authority.BeginOperation(spells)?.Code);
        // Clearing op-a with ProvenNoSubmission frees the gate, so the same spells marker that was
        // refused is now admitted.
        Assert.True(authority.Clear("op-a", new LiveWriteClearance.ProvenNoSubmission()));
        Assert.Null(authority.BeginOperation(spells));
    }

    /// <summary>
    /// Returns the same snapshot on every call, so the library never changes during a test.
    /// </summary>
    private sealed class OneLibrary(PresetLibrarySnapshot snapshot) : IPresetLibraryProvider
    {
        public PresetLibrarySnapshot CurrentLibrary() => snapshot;
    }

    [Fact]
    public async Task PresetLibraryIsSentAndTheAckIsRecorded()
    {
        // Load, BeginNew and Save on an empty in-memory file produce a saved library whose
        // snapshot carries a triple for the host to send.
        var presets = new PresetLibraryController(new PresetLibraryStore(new MemoryPresetFile()));
        presets.Load();
        presets.BeginNew();
        presets.Save();
        var library = presets.Library!.Snapshot;
        var rig = new Rig(new OneLibrary(library));
        var device = rig.Pair();
        // presetSync.1 is requested at hello. The library frame checked below arrives on this
        // session after the grant and poll.
        var phone = rig.Hello(device, "presetSync.1");
        rig.Grant();
        await rig.Host.PollOnceAsync();

        var sent = phone.Last<HostMessage.PresetLibrary>().Frame.Snapshot!;
        Assert.Equal(library.Triple, sent.Triple);
        // The device stays in Sending until it acknowledges the triple it was sent.
        Assert.Equal(PresetDeviceSyncState.Sending, Assert.Single(rig.Host.Status().PresetSync.Devices).State);

        // The ack echoes the sent triple as Stored. That moves the device to Synced and saves one
        // ack record under its device id.
        rig.Host.Receive(phone.Id, new ClientMessage.PresetAck(new PresetAckFrame(
            new PresetLibraryAck(sent.Triple, PresetAckResult.Stored))));

        var synced = Assert.Single(rig.Host.Status().PresetSync.Devices);
        Assert.Equal(PresetDeviceSyncState.Synced, synced.State);
        Assert.Equal(library.Triple, synced.AckedTriple);
        Assert.Equal(device.DeviceID, Assert.Single(rig.Stores.Acks).DeviceID);
    }

    /// <summary>
    /// Exclusive runs the body directly with this object as the transaction, without locking. Read
    /// reports Absent until the first WriteDurably. MoveAside drops the data whatever fileName is
    /// given.
    /// </summary>
    private sealed class MemoryPresetFile : IPresetLibraryStorage, IPresetLibraryTransaction
    {
        private byte[]? _data;
        public T Exclusive<T>(Func<IPresetLibraryTransaction, T> body) => body(this);
        public PresetStorageRead Read() => _data is null ? PresetStorageRead.Absent.Instance : new PresetStorageRead.Present(_data);
        public void WriteDurably(byte[] data) => _data = data;
        public void MoveAside(string fileName) => _data = null;
    }
}
