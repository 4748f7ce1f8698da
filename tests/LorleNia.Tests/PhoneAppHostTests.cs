/*
 * Runs PhoneRuntime end to end with test ports. An in-process account service answers sign-in and
 * entitlement, and memory stores hold the host records. A League port records commits, and the
 * real PhoneNativeTransport listens with TLS on loopback. The test walks the order the runtime
 * needs: opt in while signed out, sign in with the code, wait for hosting, and begin pairing. A
 * phone pinned to the offered certificate hash then connects, pairs, says hello and sends a pick.
 * That command is refused while the service reports no subscription and reaches the League port
 * once it reports one.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LorleNia.Windows.Phone.Platform;
using LorleNia.Windows.Phone.Presets;
using LorleNia.Windows.Phone.Runtime;
using SelroTro.Domain.Account;
using SelroTro.Domain.Phone.Host;
using SelroTro.Domain.Phone.Presets;
using SelroTro.Domain.Phone.Protocol;
using SelroTro.Domain.Storage;
using System.Text;
using System.Text.Json;
using Xunit;

namespace LorleNia.Tests;

/// <summary>
/// The phone runtime as the app joins it, on ports made by the test where the native ones need
/// Windows (the private store, the key store, the League process): the runtime signs in through an
/// account service answering like the real one, starts BridgeHost and the phone transport's TLS
/// listener on 127.0.0.1, and a phone made by the test pairs, says hello and sends commands. The
/// host identity is made here and handed to the real transport.
/// </summary>
public sealed class PhoneAppHostTests
{
    /// <summary>
    /// TickCount64 is a monotonic millisecond count, used by the ports and by the account
    /// controller as their continuous clock.
    /// </summary>
    private static readonly Func<long> Clock = () => Environment.TickCount64;

    [Fact]
    public async Task Runtime_hosts_pairs_over_tls_and_gates_commands_on_the_subscription()
    {
        var service = new AccountService();
        var ports = new TestPorts(service);
        // The post delegate runs each callback at once on the calling thread, so no dispatcher
        // needs pumping.
        var runtime = new PhoneRuntime(ports, new InMemoryKeyValueStore(), post => post());
        try
        {
            // Opting in returns no error, but the runtime stays idle as SignedOut until an account
            // exists.
            Assert.Null(await runtime.OptInAsync());
            Assert.Equal(PhoneIdleReason.SignedOut, runtime.Snapshot.IdleReason);

            // Signing in opens the gate; the runtime starts the host and its TLS listener.
            Assert.Null(await runtime.BeginSignInAsync("player@example.com"));
            // AccountService accepts only this code; any other email code gets a 400 with
            // invalid_code.
            Assert.Null(await runtime.SubmitSignInCodeAsync("123456"));
            // Hosting starts in the background after sign-in, so the test polls until the Hosting
            // phase has its listener up.
            await Eventually(() => runtime.Snapshot is { Phase: PhoneRuntimePhase.Hosting, Transport.Listening: true });

            var pairing = await runtime.BeginPairingAsync();
            Assert.Null(pairing.Error);
            // Decoding takes the current time and yields the address, port, certificate hash,
            // pairing id and secret used below.
            var code = PairingPayload.Decode(pairing.Offer!.Payload, DateTimeOffset.UtcNow);
            await using var phone = await Phone.ConnectAsync(code);

            // Pair with the code's secret, then say hello with the new device's secret.
            var deviceSecret = RandomNumberGenerator.GetBytes(32);
            // Protocol version 2. The code's secret goes in as the pairing proof. The 32 random
            // bytes become the device's own secret, which hello must repeat.
            await phone.SendAsync(new ClientMessage.Pair(new PairRequest(2, code.PairingID,
                ProtocolBytes.Base64Url(code.Secret.ToArray()), ProtocolBytes.Base64Url(deviceSecret), "Test iPhone")));
            var paired = (await phone.ReceiveAsync<HostMessage.PairResultMessage>()).Result;
            Assert.True(paired.Accepted, paired.Refusal);
            // Hello quotes the device id the host assigned and asks for hostAccess.1. Its reply
            // carries the bridge epoch that every command must quote.
            await phone.SendAsync(new ClientMessage.Hello(new HelloRequest(2, paired.DeviceID,
                ProtocolBytes.Base64Url(deviceSecret), new[] { "hostAccess.1" })));
            var hello = (await phone.ReceiveAsync<HostMessage.HelloResultMessage>()).Result;
            Assert.True(hello.Accepted, hello.Refusal);

            // Billing answers "not subscribed": the command is refused and League is never asked.
            Assert.Null(await runtime.RefreshSubscriptionAsync());
            // Picks champion 103 on action 7, the pick action League's observation shows for this
            // player.
            var commit = new CommandPayload.CommitAction(League.ActionID, ActionType.Pick, League.Champion);
            await phone.SendAsync(new ClientMessage.Command(CommandEnvelope.Make(hello.BridgeEpoch, "none", commit)));
            var refused = (await phone.ReceiveAsync<HostMessage.CommandResultMessage>()).Result;
            // The command is refused with AuthorizationRevoked, and the League port saw no commit.
            Assert.Equal(RefusalCode.AuthorizationRevoked, refused.Outcome.Code);
            Assert.Empty(ports.League.Commits);

            // Subscribed: access opens, the draft snapshot reaches the phone once the host has
            // re-read what League allows, and its command reaches the League client port.
            service.Subscribed = true;
            Assert.Null(await runtime.RefreshSubscriptionAsync());
            // Snapshots are skipped until one carries an authorization and shows CommitAction
            // available. Messages read past on the way are discarded.
            var snapshot = (await phone.ReceiveAsync<HostMessage.Snapshot>(s =>
                s.Value.Authorization is not null && s.Value.Capability(CommandKind.CommitAction)?.Available == true)).Value;
            // This time the command carries the snapshot's authorization token.
            await phone.SendAsync(new ClientMessage.Command(CommandEnvelope.Make(hello.BridgeEpoch, snapshot.Authorization!.Token, commit)));
            // Results are skipped until one is settled.
            var done = (await phone.ReceiveAsync<HostMessage.CommandResultMessage>(r => r.Result.Outcome.IsSettled)).Result.Outcome;
            // done.Message becomes the failure text if the commit count is wrong.
            Assert.True(ports.League.Commits.Count == 1, done.Message);
            Assert.Equal((League.ActionID, League.Champion), ports.League.Commits.Single());
        }
        finally
        {
            // Runs even when an assertion above failed, and the shutdown must still report
            // success.
            Assert.True(await runtime.ShutdownAsync());
        }
    }

    private static async Task Eventually(Func<bool> condition)
    {
        // Up to 200 checks 50 ms apart, about ten seconds, then one final assert.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    private static PhoneHostIdentity TestIdentity()
    {
        // Uses an ephemeral P-256 key. The certificate is valid from a day ago to a day ahead,
        // which absorbs small clock differences.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Test Host", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The self-signed certificate is exported to PKCS#12 and loaded again. The made copy is
        // disposed when the method returns.
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        // The pin is the lower-case hex SHA-256 of the DER certificate. Phone.ConnectAsync
        // compares that same digest against the pairing code.
        var pin = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
        // offline: true builds the context without fetching chain data over the network.
        return new PhoneHostIdentity(certificate, key, SslStreamCertificateContext.Create(certificate, null, offline: true), pin, "test");
    }

    /// <summary>The runtime's ports: memory stores, the test League port, the real transport on loopback.</summary>
    private sealed class TestPorts(AccountService service) : IPhoneRuntimePorts
    {
        /// <summary>
        /// One MemoryHostStore backs Persistence, Journal, PresetAcks and Recovery.
        /// </summary>
        private readonly MemoryHostStore store = new();
        public League League { get; } = new();
        public Func<long> ContinuousMilliseconds => Clock;
        public bool HostingSupported => true;
        public string HostName => "Test PC";
        public PhoneStoreOpen OpenPhoneOwner() => PhoneStoreOpen.Opened;
        public PhoneStoreOpen OpenAccountStore() => PhoneStoreOpen.Opened;
        /// <summary>
        /// The account controller gets the test service, an in-memory session, a delay that never
        /// ends on its own and a browser that never opens.
        /// </summary>
        public RcAccountController CreateAccount(Func<bool> hostingSupported) =>
            new(RcAccountConfig.Phone, service, new MemorySession(), new RcMemoryRestoreGate(), Clock,
                new WaitForever(), new NoBrowser(), hostingSupported, true, null);
        public IHostPersistence Persistence => store;
        public ILiveWriteJournal Journal => store;
        public IPresetAckStore PresetAcks => store;
        public IHostRecoveryPort Recovery => store;
        /// <summary>
        /// Live actions default to on, and saved preferences are dropped.
        /// </summary>
        public LiveActionPreferences LoadPreferences() => LiveActionPreferences.DefaultOn;
        public void SavePreferences(LiveActionPreferences preferences) { }
        public void PreserveUnreadable(PhoneRuntimeRecord record) { }
        public ILoadoutCatalog Catalog => PresetLoadoutCatalog.Shared;
        public IPreparationCandidateProvider Candidates => null!;
        public IPhonePresetPort? Presets => null;
        public IPhoneLeagueRun CreateLeague(LiveWriteAuthority authority) => new LeagueRun(League);
        /// <summary>
        /// The real native transport, with its private store in a temp folder, wrapped so it starts
        /// with the test identity.
        /// </summary>
        public IPhoneTransportRun CreateTransport(BridgeHost host, string hostID, Action changed) =>
            new LoopbackTransport(new PhoneNativeTransport(host, hostID, changed,
                new PhonePrivateStoreOptions(Path.Combine(Path.GetTempPath(), "phone-host-test"), "Test", 1024)));
        /// <summary>
        /// Reports that the host identity was not reset.
        /// </summary>
        public bool ResetHostIdentity() => false;
        public PhoneCallbackScheme CheckCallbackScheme() => PhoneCallbackScheme.Registered;
        public PhoneCallbackScheme RegisterCallbackScheme() => PhoneCallbackScheme.Registered;
        /// <summary>
        /// Runtime delays are real waits that can be cancelled.
        /// </summary>
        public Task DelayAsync(long milliseconds, CancellationToken cancellationToken) => Task.Delay(TimeSpan.FromMilliseconds(milliseconds), cancellationToken);
        public void ReleaseAccountStore() { }
        public void ReleasePhoneOwner() { }
    }

    /// <summary>The real transport, started with the test identity on loopback and without DNS-SD.</summary>
    private sealed class LoopbackTransport(PhoneNativeTransport inner) : IPhoneTransportRun
    {
        public PhoneTransportStatus Status => inner.Status;
        /// <summary>
        /// Start is synchronous, so its result goes into a completed task. advertise: false keeps
        /// the listener from announcing itself.
        /// </summary>
        public Task<PhoneTransportStart> StartAsync(CancellationToken cancellationToken) =>
            Task.FromResult(inner.Start(TestIdentity(), new PhoneTlsServerOptions
            {
                LoopbackOnly = true,
                // The TLS policy of a current Windows release (TLS 1.3 only).
                OsVersion = new Version(10, 0, 22631),
            }, advertise: false));
        /// <summary>
        /// The pairing offer lists only loopback, and Phone.ConnectAsync dials its first address.
        /// </summary>
        public IReadOnlyList<string> PairingAddresses() => ["127.0.0.1"];
        public Task<bool> StopAsync(TimeSpan timeout) => inner.StopAsync(timeout);
    }

    /// <summary>
    /// Hands the League port to the runtime; Start, Stop and DisposeAsync do nothing.
    /// </summary>
    private sealed class LeagueRun(IClientPort port) : IPhoneLeagueRun
    {
        public IClientPort Port => port;
        public void Start() { }
        public void Stop() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Answers like the phone account service: email sign-in with code 123456; "not subscribed" until the test sets <see cref="Subscribed"/>.</summary>
    private sealed class AccountService : IRcHttpTransport
    {
        private const string AccountId = "rcp_12345678-1234-1234-1234-123456789abc";
        /// <summary>
        /// Volatile because the test sets it while runtime requests may read it on other threads.
        /// </summary>
        public volatile bool Subscribed;
        /// <summary>
        /// Counts grants so each one issues distinct access and refresh tokens.
        /// </summary>
        private int issued;

        public Task<RcHttpResponse> SendAsync(RcHttpRequest request, CancellationToken cancellationToken)
        {
            // An empty body leaves a default element; only the /token branch reads the body.
            var body = request.Body is { Length: > 0 } b ? JsonDocument.Parse(b).RootElement : default;
            var path = request.Url.AbsolutePath;
            var serverNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Sign-in start answers 202 with a flow id, a 600 s expiry and a 30 s resend delay.
            if (path.EndsWith("/start", StringComparison.Ordinal))
                return Reply(request, 202, new { flow_id = new string('A', 43), expires_in = 600, resend_after = 30 });
            if (path.EndsWith("/token", StringComparison.Ordinal))
            {
                // Only the email_code grant is checked; any other grant type always succeeds.
                if (body.GetProperty("grant_type").GetString() == "email_code" && body.GetProperty("code").GetString() != "123456")
                    return Reply(request, 400, new { error = "invalid_code", attempts_left = 4 });
                // Interlocked keeps the count exact under concurrent token requests.
                var n = Interlocked.Increment(ref issued);
                return Reply(request, 200, new
                {
                    access_token = $"head.access{n}.sig", token_type = "Bearer", expires_in = 900,
                    refresh_token = $"refresh-token-{n}-" + new string('r', 32),
                    account = new { id = AccountId, email = "player@example.com" },
                });
            }
            // When active, the subscription is paid through one day ahead, and phone access has a
            // 120 s lease valid for an hour. Otherwise both say none, with null dates, and
            // subscribing is offered.
            if (path.EndsWith("/entitlement", StringComparison.Ordinal))
            {
                // Subscribed is read once, so every field of one reply agrees.
                var active = Subscribed;
                return Reply(request, 200, new Dictionary<string, object?>
                {
                    ["version"] = 2, ["purpose"] = "phone_subscription", ["paymentEnvironment"] = "test",
                    ["accountId"] = AccountId, ["serverNow"] = serverNow,
                    ["subscription"] = new { status = active ? "active" : "none", paidThrough = active ? serverNow + 86_400 : (long?)null, cancelAtPeriodEnd = false },
                    ["phoneAccess"] = new { state = active ? "active" : "none", leaseSeconds = active ? 120 : 0, validUntil = active ? serverNow + 3_600 : (long?)null },
                    ["canSubscribe"] = !active, ["canManage"] = active,
                    ["accessSource"] = active ? "subscription" : "none",
                });
            }
            // Any other path gets 404.
            return Reply(request, 404, new { error = "not_found" });
        }

        /// <summary>
        /// Serializes the body as UTF-8 JSON and echoes the request URL.
        /// </summary>
        private static Task<RcHttpResponse> Reply(RcHttpRequest request, int status, object body) =>
            Task.FromResult(new RcHttpResponse(request.Url, status, "application/json", null,
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body))));
    }

    /// <summary>
    /// Keeps the session in one field; Delete always reports success.
    /// </summary>
    private sealed class MemorySession : IRcSessionStorage
    {
        private byte[]? value;
        public byte[]? Read() => value;
        public void Write(byte[] data) => value = data;
        public bool Delete() { value = null; return true; }
    }

    private sealed class NoBrowser : IRcBrowser
    {
        /// <summary>
        /// Reports that no browser was opened.
        /// </summary>
        public bool Open(Uri url) => false;
    }

    private sealed class WaitForever : IRcDelay
    {
        /// <summary>
        /// Never completes except through cancellation.
        /// </summary>
        public Task DelayAsync(long milliseconds, CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite, cancellationToken);
    }

    /// <summary>The phone: TLS pinned to the pairing code's certificate hash, framed wire messages.</summary>
    private sealed class Phone : IAsyncDisposable
    {
        private readonly TcpClient tcp;
        private readonly SslStream tls;
        /// <summary>
        /// Rebuilds framed messages from TLS reads, bounded by RiftProtocol.MaxFrameBytes.
        /// </summary>
        private readonly FrameDecoder decoder = new(RiftProtocol.MaxFrameBytes);
        /// <summary>
        /// Holds decoded host messages not yet consumed, since one read can yield several.
        /// </summary>
        private readonly Queue<HostMessage> received = new();
        private readonly byte[] buffer = new byte[16 * 1024];

        private Phone(TcpClient tcp, SslStream tls)
        {
            this.tcp = tcp;
            this.tls = tls;
        }

        public static async Task<Phone> ConnectAsync(PairingPayload code)
        {
            var tcp = new TcpClient();
            // Dials the first address the pairing code lists.
            await tcp.ConnectAsync(code.Addresses[0], code.Port);
            var pin = code.CertificateSHA256.ToArray();
            // Accepts the certificate only when its SHA-256 equals the code's pin, whatever the
            // chain or name errors. Default validation would reject the self-signed host
            // certificate.
            var tls = new SslStream(tcp.GetStream(), false,
                (_, certificate, _, _) => certificate is not null && SHA256.HashData(certificate.GetRawCertData()).AsSpan().SequenceEqual(pin));
            // TargetHost is a fixed name, not the address. Only TLS 1.3 is offered, matching the
            // host policy set in LoopbackTransport.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "riftdraft-host",
                EnabledSslProtocols = SslProtocols.Tls13,
            });
            return new Phone(tcp, tls);
        }

        public async Task SendAsync(ClientMessage message)
        {
            // Flushes so the frame is sent before the caller waits for a reply.
            await tls.WriteAsync(WireCodec.Frame(message));
            await tls.FlushAsync();
        }

        /// <summary>
        /// Returns the first queued or newly read message of type T that passes match.
        /// </summary>
        public async Task<T> ReceiveAsync<T>(Func<T, bool>? match = null) where T : HostMessage
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (true)
            {
                while (received.Count > 0)
                {
                    // Messages of another type, or that fail match, are dropped rather than kept
                    // for later calls.
                    if (received.Dequeue() is T message && (match is null || match(message))) return message;
                }
                // The 10 s token bounds the whole wait; when it expires, the read throws
                // OperationCanceledException.
                var read = await tls.ReadAsync(buffer, timeout.Token);
                // Zero bytes means the host closed the stream.
                Assert.True(read > 0, "The host closed the connection.");
                // A read may hold part of a frame or several frames; the decoder keeps any
                // remainder for the next read.
                foreach (var frame in decoder.Append(buffer.AsSpan(0, read)))
                    received.Enqueue(WireCodec.DecodeHostMessage(frame));
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Disposes the TLS stream first, then the socket under it.
            await tls.DisposeAsync();
            tcp.Dispose();
        }
    }

    /// <summary>The League client port: one champion select with this player's pick in progress; records the writes it is asked for.</summary>
    private sealed class League : IClientPort
    {
        public const long ActionID = 7;
        public const long Champion = 103;
        private static readonly AccountIdentity Account = new("puuid-1", "Tester#EUW");

        public List<(long, long)> Commits { get; } = new();

        public SnapshotSource Source => SnapshotSource.Live;

        public Task<ClientObservation> ObserveAsync(CancellationToken cancellationToken)
        {
            // The state follows Commits: once a commit is recorded, the pick's champion and its
            // two flags flip.
            var picked = Commits.Count > 0;
            var state = new ChampSelectState(4242, 420, 1, false,
                [new ClientCell(1, true, "top", picked ? Champion : 0, Champion, 4, 12), new ClientCell(6, false, null!, 0, 0, null, null)],
                [new ClientAction(ActionID, 1, picked ? Champion : 0, picked, !picked, true, ClientActionKind.Pick)],
                [], [], DraftPhase.BanPick, 30_000, 30_000, false,
                new HashSet<long> { Champion, 55 }, new HashSet<long>(), BundledSpellCatalog.ClassicIDs);
            return Task.FromResult<ClientObservation>(new ClientObservation.ChampSelect(Account, "generation-1", state));
        }

        /// <summary>
        /// Only CommitAction is reported supported; every other kind returns the reason "Not in
        /// this test."
        /// </summary>
        public Task<AdapterContract> ContractAsync(CommandKind kind, CancellationToken cancellationToken) =>
            Task.FromResult(new AdapterContract(kind == CommandKind.CommitAction, true, kind == CommandKind.CommitAction ? "" : "Not in this test."));

        public Task<WriteAttempt> CommitActionAsync(long actionID, long championID, LiveWritePermit permit)
        {
            // Locked because host writes may arrive on another thread.
            lock (Commits) Commits.Add((actionID, championID));
            // Every commit is accepted.
            return Task.FromResult<WriteAttempt>(new WriteAttempt.Sent(new WriteResponse.Accepted()));
        }

        public Task<WriteAttempt> SetSpellsAsync(long spell1ID, long spell2ID, LiveWritePermit permit) => Unused();
        public Task<RunePagesRead> ListRunePagesAsync(AccountIdentity account, CancellationToken cancellationToken) =>
            Task.FromResult<RunePagesRead>(new RunePagesRead.Failed("Not in this test."));
        public Task<WriteAttempt> CreateRunePageAsync(string name, RunePageSpec content, LiveWritePermit permit) => Unused();
        public Task<WriteAttempt> UpdateRunePageAsync(long id, string name, RunePageSpec content, LiveWritePermit permit) => Unused();
        public Task<WriteAttempt> AcceptReadyCheckAsync(ReadyCheckExpectation expected, LiveWritePermit gate) => Unused();
        /// <summary>
        /// Gives a label only for champion 103.
        /// </summary>
        public Task<IReadOnlyDictionary<long, string>> ChampionLabelsAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyDictionary<long, string>>(new Dictionary<long, string> { [Champion] = "Test Champion" });

        /// <summary>
        /// Writes the test never makes are refused with CapabilityUnavailable.
        /// </summary>
        private static Task<WriteAttempt> Unused() =>
            Task.FromResult<WriteAttempt>(new WriteAttempt.NotSubmitted(RefusalCode.CapabilityUnavailable, "Not in this test."));
    }

    /// <summary>The host's records in memory (the private store needs Windows).</summary>
    private sealed class MemoryHostStore : IHostPersistence, ILiveWriteJournal, IPresetAckStore, IHostRecoveryPort
    {
        private readonly HostInfo info = HostInfo.Fresh();
        private IReadOnlyList<DeviceRecord> devices = [];
        private RecoveryLedger ledger = RecoveryLedger.Empty;
        private readonly List<LiveWriteMarker> pending = new();
        private IReadOnlyList<PresetAckRecord> acks = [];

        public HostInfo LoadHostInfo() => info;
        public IReadOnlyList<DeviceRecord> LoadDevices() => devices;
        /// <summary>
        /// Saves copy the list, so later changes by the caller don't show through.
        /// </summary>
        public void SaveDevices(IReadOnlyList<DeviceRecord> value) => devices = value.ToArray();
        public RecoveryLedger LoadLedger() => ledger;
        public void SaveLedger(RecoveryLedger value) => ledger = value;
        /// <summary>
        /// The pending journal is locked, and reads return a copy.
        /// </summary>
        public IReadOnlyList<LiveWriteMarker> LoadPending() { lock (pending) return pending.ToArray(); }
        public void PreparePending(LiveWriteMarker marker) { lock (pending) pending.Add(marker); }
        /// <summary>
        /// Removes every marker with this operation id; the clearance value is ignored.
        /// </summary>
        public void Resolve(string operationID, LiveWriteClearance clearance) { lock (pending) pending.RemoveAll(m => m.OperationID == operationID); }
        IReadOnlyList<PresetAckRecord> IPresetAckStore.Load() => acks;
        public void Save(IReadOnlyList<PresetAckRecord> records) => acks = records.ToArray();
        /// <summary>
        /// An unreadable ledger or journal is replaced by an empty one.
        /// </summary>
        public void PreserveUnreadableLedger() => ledger = RecoveryLedger.Empty;
        public void PreserveUnreadableJournal() { lock (pending) pending.Clear(); }
    }
}
