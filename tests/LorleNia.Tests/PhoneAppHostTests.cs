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
using Xunit;

namespace LorleNia.Tests;

/// <summary>
/// The host side as the runtime joins it: the phone transport's TLS listener on 127.0.0.1 in
/// front of a BridgeHost, the runtime gate deciding phone access, and a phone made by the test.
/// The host identity is made here: the Windows key store that provisions it can't run on this
/// machine, so the test hands its certificate to the real transport.
/// </summary>
public sealed class PhoneAppHostTests
{
    private static readonly Func<long> Clock = () => Environment.TickCount64;

    [Fact]
    public async Task Phone_pairs_over_tls_and_commands_follow_phone_access()
    {
        var gate = new PhoneRuntimeGate(Clock, hostingSupported: true);
        var league = new League();
        var store = new MemoryHostStore();
        var host = new BridgeHost(new BridgeHostDependencies
        {
            Configuration = new HostConfiguration("Test PC"),
            Client = league,
            Persistence = store,
            Journal = store,
            ContinuousMilliseconds = Clock,
            LiveGate = gate.Check,
            Catalog = PresetLoadoutCatalog.Shared,
            PresetAcks = store,
            Recovery = store,
            Preferences = LiveActionPreferences.DefaultOn,
        });
        host.Initialize();
        Assert.True(host.Start());

        var transport = new PhoneNativeTransport(host, store.LoadHostInfo().HostID, () => { },
            new PhonePrivateStoreOptions(Path.Combine(Path.GetTempPath(), "phone-host-test"), "Test", 1024));
        var start = transport.Start(TestIdentity(), new PhoneTlsServerOptions
        {
            LoopbackOnly = true,
            // The TLS policy of a current Windows release (TLS 1.3 only).
            OsVersion = new Version(10, 0, 22631),
        }, advertise: false);
        Assert.True(start.Listening);
        try
        {
            var offer = host.BeginPairing(["127.0.0.1"], start.Port, start.CertificateSha256!).Offer;
            var code = PairingPayload.Decode(offer.Payload, DateTimeOffset.UtcNow);
            await using var phone = await Phone.ConnectAsync(code);

            // Pair with the code's secret, then say hello with the new device's secret.
            var deviceSecret = RandomNumberGenerator.GetBytes(32);
            await phone.SendAsync(new ClientMessage.Pair(new PairRequest(2, code.PairingID,
                ProtocolBytes.Base64Url(code.Secret.ToArray()), ProtocolBytes.Base64Url(deviceSecret), "Test iPhone")));
            var paired = (await phone.ReceiveAsync<HostMessage.PairResultMessage>()).Result;
            Assert.True(paired.Accepted, paired.Refusal);
            await phone.SendAsync(new ClientMessage.Hello(new HelloRequest(2, paired.DeviceID,
                ProtocolBytes.Base64Url(deviceSecret), new[] { "hostAccess.1" })));
            Assert.True((await phone.ReceiveAsync<HostMessage.HelloResultMessage>()).Result.Accepted);

            // Signed in, but billing answers "not subscribed": the command is refused and League
            // is never asked.
            gate.Update(s => s with { HasSession = true });
            host.SetHostAccess(PhoneRuntimeGate.Decide(1, gate.Current, new RcPhoneAccess.Locked(RcPhoneLockReason.NotSubscribed)));
            var commit = new CommandPayload.CommitAction(League.ActionID, ActionType.Pick, League.Champion);
            await phone.SendAsync(new ClientMessage.Command(CommandEnvelope.Make(host.BridgeEpoch, "none", commit)));
            var refused = (await phone.ReceiveAsync<HostMessage.CommandResultMessage>()).Result;
            Assert.Equal(RefusalCode.AuthorizationRevoked, refused.Outcome.Code);
            Assert.Empty(league.Commits);

            // Access granted: a snapshot with the draft reaches the phone, and its command
            // reaches the League client port.
            var deadline = Clock() + 60_000;
            gate.Update(s => s with { GrantDeadlineMs = deadline });
            host.SetHostAccess(PhoneRuntimeGate.Decide(2, gate.Current, new RcPhoneAccess.Granted(deadline, null)));
            await host.PollOnceAsync();
            var snapshot = (await phone.ReceiveAsync<HostMessage.Snapshot>(s => s.Value.Authorization is not null)).Value;
            await phone.SendAsync(new ClientMessage.Command(CommandEnvelope.Make(host.BridgeEpoch, snapshot.Authorization!.Token, commit)));
            await phone.ReceiveAsync<HostMessage.CommandResultMessage>(r => r.Result.Outcome.IsSettled);
            Assert.Equal((League.ActionID, League.Champion), league.Commits.Single());
        }
        finally
        {
            await host.StopAsync();
            Assert.True(await transport.StopAsync(TimeSpan.FromSeconds(5)));
        }
    }

    private static PhoneHostIdentity TestIdentity()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Test Host", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        var pin = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
        return new PhoneHostIdentity(certificate, key, SslStreamCertificateContext.Create(certificate, null, offline: true), pin, "test");
    }

    /// <summary>The phone: TLS pinned to the pairing code's certificate hash, framed wire messages.</summary>
    private sealed class Phone : IAsyncDisposable
    {
        private readonly TcpClient tcp;
        private readonly SslStream tls;
        private readonly FrameDecoder decoder = new(RiftProtocol.MaxFrameBytes);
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
            await tcp.ConnectAsync(code.Addresses[0], code.Port);
            var pin = code.CertificateSHA256.ToArray();
            var tls = new SslStream(tcp.GetStream(), false,
                (_, certificate, _, _) => certificate is not null && SHA256.HashData(certificate.GetRawCertData()).AsSpan().SequenceEqual(pin));
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "riftdraft-host",
                EnabledSslProtocols = SslProtocols.Tls13,
            });
            return new Phone(tcp, tls);
        }

        public async Task SendAsync(ClientMessage message)
        {
            await tls.WriteAsync(WireCodec.Frame(message));
            await tls.FlushAsync();
        }

        public async Task<T> ReceiveAsync<T>(Func<T, bool>? match = null) where T : HostMessage
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (true)
            {
                while (received.Count > 0)
                {
                    if (received.Dequeue() is T message && (match is null || match(message))) return message;
                }
                var read = await tls.ReadAsync(buffer, timeout.Token);
                Assert.True(read > 0, "The host closed the connection.");
                foreach (var frame in decoder.Append(buffer.AsSpan(0, read)))
                    received.Enqueue(WireCodec.DecodeHostMessage(frame));
            }
        }

        public async ValueTask DisposeAsync()
        {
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
            var picked = Commits.Count > 0;
            var state = new ChampSelectState(4242, 420, 1, false,
                [new ClientCell(1, true, "top", picked ? Champion : 0, Champion, 4, 12), new ClientCell(6, false, null!, 0, 0, null, null)],
                [new ClientAction(ActionID, 1, picked ? Champion : 0, picked, !picked, true, ClientActionKind.Pick)],
                [], [], DraftPhase.BanPick, 30_000, 30_000, false,
                new HashSet<long> { Champion, 55 }, new HashSet<long>(), BundledSpellCatalog.ClassicIDs);
            return Task.FromResult<ClientObservation>(new ClientObservation.ChampSelect(Account, "generation-1", state));
        }

        public Task<AdapterContract> ContractAsync(CommandKind kind, CancellationToken cancellationToken) =>
            Task.FromResult(new AdapterContract(kind == CommandKind.CommitAction, true, kind == CommandKind.CommitAction ? "" : "Not in this test."));

        public Task<WriteAttempt> CommitActionAsync(long actionID, long championID, LiveWritePermit permit)
        {
            lock (Commits) Commits.Add((actionID, championID));
            return Task.FromResult<WriteAttempt>(new WriteAttempt.Sent(new WriteResponse.Accepted()));
        }

        public Task<WriteAttempt> SetSpellsAsync(long spell1ID, long spell2ID, LiveWritePermit permit) => Unused();
        public Task<RunePagesRead> ListRunePagesAsync(AccountIdentity account, CancellationToken cancellationToken) =>
            Task.FromResult<RunePagesRead>(new RunePagesRead.Failed("Not in this test."));
        public Task<WriteAttempt> CreateRunePageAsync(string name, RunePageSpec content, LiveWritePermit permit) => Unused();
        public Task<WriteAttempt> UpdateRunePageAsync(long id, string name, RunePageSpec content, LiveWritePermit permit) => Unused();
        public Task<WriteAttempt> AcceptReadyCheckAsync(ReadyCheckExpectation expected, LiveWritePermit gate) => Unused();
        public Task<IReadOnlyDictionary<long, string>> ChampionLabelsAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyDictionary<long, string>>(new Dictionary<long, string> { [Champion] = "Test Champion" });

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
        public void SaveDevices(IReadOnlyList<DeviceRecord> value) => devices = value.ToArray();
        public RecoveryLedger LoadLedger() => ledger;
        public void SaveLedger(RecoveryLedger value) => ledger = value;
        public IReadOnlyList<LiveWriteMarker> LoadPending() { lock (pending) return pending.ToArray(); }
        public void PreparePending(LiveWriteMarker marker) { lock (pending) pending.Add(marker); }
        public void Resolve(string operationID, LiveWriteClearance clearance) { lock (pending) pending.RemoveAll(m => m.OperationID == operationID); }
        IReadOnlyList<PresetAckRecord> IPresetAckStore.Load() => acks;
        public void Save(IReadOnlyList<PresetAckRecord> records) => acks = records.ToArray();
        public void PreserveUnreadableLedger() => ledger = RecoveryLedger.Empty;
        public void PreserveUnreadableJournal() { lock (pending) pending.Clear(); }
    }
}
