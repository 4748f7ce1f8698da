/*
 * Runs the real update stack against an in-memory update host. A fresh Ed25519 key signs both the
 * feed and the installer, and FeedHandler serves the published bytes by URL. Engine builds a
 * NetSparkleUpdateEngine that downloads into a per-test temp directory and records installer
 * starts instead of running them. Publish writes the feed, its detached signature and the
 * installer body into the handler's routes, while Coordinator reads game safety from a
 * GameflowPhaseMonitor. The tests cover a full install, waiting out a game, a feed signed by a
 * foreign key, channel and version filtering, and installers that differ from the signed one.
 */
using System.Net;
using System.Text;
using LorleNia.Windows.Updates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Updates;
using Xunit;

namespace LorleNia.Tests;

/// <summary>The update engine as the app joins it (coordinator, NetSparkle engine, transport, launcher), with the
/// feed and installer answered by a handler and signed by a key pair made here.</summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Every URL, channel and installer file name below comes from this profile, so the feed, the
    /// routes and the assertions stay in step.
    /// </summary>
    private static readonly UpdateFeedProfile Profile = UpdateFeedProfile.PublicBeta;
    /// <summary>
    /// The version the engine reports as installed. Next is one beta build later, and the installer
    /// route serves Next only.
    /// </summary>
    private const string Installed = "1.0.0-windows-public-beta.1";
    private const string Next = "1.0.0-windows-public-beta.2";

    /// <summary>
    /// A new random key for each test instance. Its public half is given to the engine, so only
    /// bytes signed here verify.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    /// <summary>
    /// Named with a GUID so that separate runs never share downloads. Dispose deletes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lorlenia-upd-" + Guid.NewGuid().ToString("N"));
    private readonly FeedHandler _feed = new();
    /// <summary>
    /// Installer start requests that the engine hands over in place of launching a process.
    /// </summary>
    private readonly List<InstallerStartRequest> _started = [];
    /// <summary>
    /// The genuine installer: 4096 bytes of 'x', which the item's signature and length describe.
    /// </summary>
    private readonly byte[] _installer = Encoding.ASCII.GetBytes(new string('x', 4096));

    public void Dispose()
    {
        // A test that never downloads may leave no directory, so that case is ignored.
        try { Directory.Delete(_dir, true); } catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// The raw public key bytes in Base64, which is the form the engine is given.
    /// </summary>
    private string PublicKey => Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded());

    /// <summary>
    /// Signs the whole byte array and returns the signature in Base64. It is used for both the
    /// enclosure's signature and the feed's detached signature.
    /// </summary>
    private static string Sign(Ed25519PrivateKeyParameters key, byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>
    /// One appcast item. Its version and channel decide whether the engine picks it, and the
    /// enclosure's length and signature describe the installer it must accept.
    /// </summary>
    private static string Item(string version, string channel, string signature, long length) => $"""
        <item><title>LorleNia {version}</title><sparkle:channel>{channel}</sparkle:channel>
        <enclosure url="{Profile.InstallerUrl(version)}" length="{length}" sparkle:version="{version}"
          sparkle:os="windows-x64" sparkle:signature="{signature}" type="application/octet-stream" /></item>
        """;

    /// <summary>Serves a feed of the given items (signed by <paramref name="feedKey"/>, the test's key by default)
    /// and the installer bytes at the newest item's URL.</summary>
    private void Publish(string items, byte[] installerBody, Ed25519PrivateKeyParameters? feedKey = null)
    {
        var xml = $"""<?xml version="1.0" encoding="utf-8"?><rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel><title>LorleNia</title>{items}</channel></rss>""";
        // The signature covers these exact UTF-8 bytes, and the handler serves the same array.
        var bytes = Encoding.UTF8.GetBytes(xml);
        _feed.Routes[Profile.AppcastUrl] = bytes;
        // The feed signature is served as Base64 text at its own URL. A foreign feedKey makes it
        // fail against the engine's public key.
        _feed.Routes[Profile.AppcastSignatureUrl] = Encoding.ASCII.GetBytes(Sign(feedKey ?? _key, bytes));
        // The installer is routed at Next's URL, whatever versions the items name.
        _feed.Routes[Profile.InstallerUrl(Next)] = installerBody;
    }

    private void PublishNext() =>
        Publish(Item(Next, Profile.Channel, Sign(_key, _installer), _installer.Length), _installer);

    /// <summary>
    /// The start callback records the request and returns true, so the engine counts the installer
    /// as started without running any process.
    /// </summary>
    private NetSparkleUpdateEngine Engine() => new(PublicKey, () => null, () => Installed, _dir, null, _feed,
        request => { lock (_started) _started.Add(request); return true; }, Profile);

    /// <summary>The coordinator as BetaUpdaterController builds it, with game safety from the monitor.</summary>
    private static UpdateCoordinator Coordinator(IUpdateEngine engine, GameflowPhaseMonitor monitor, Action quit) =>
        new(engine, new UpdateCoordinatorOptions
        {
            BetaActive = () => true,
            Safety = () => monitor.Safety,
            Publish = _ => { },
            RequestQuit = quit,
            NoticeDelay = TimeSpan.Zero,
        });

    private static async Task WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms, up to 1000 times (about ten seconds), then asserts once more so that
        // a timeout fails with the condition's final value.
        for (var i = 0; i < 1000 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task FoundUpdateIsDownloadedVerifiedAndHandedToTheInstaller()
    {
        PublishNext();
        // The fetch is injected as NotInGame, so safety turns Safe without a running game client.
        // The wait below makes sure the gate is open before any check.
        using var monitor = new GameflowPhaseMonitor(() => null, intervalMs: 10, injectedFetch: () => GameflowFetch.NotInGame);
        monitor.Start();
        await WaitFor(() => monitor.Safety == RelaunchDecision.Safe);
        var quit = 0;
        using var engine = Engine();
        var coordinator = Coordinator(engine, monitor, () => quit++);
        coordinator.Start();

        // On a safe gate, one user check runs the check, download, verification and launch, and
        // ends in Installing.
        var report = await coordinator.CheckNowAsync(true);
        coordinator.Stop();

        Assert.Equal(UpdateCheckStatus.Installing, report.Status);
        var start = Assert.Single(_started);
        // The start names the file downloaded into the test directory under the profile's name and
        // passes the launcher's silent arguments. That file holds exactly the signed bytes.
        Assert.Equal(Path.Combine(_dir, Profile.InstallerFileName(Next)), start.FileName);
        Assert.Equal(VerifiedInstallerLauncher.SilentArguments, start.Arguments);
        Assert.Equal(_installer, File.ReadAllBytes(start.FileName));
        Assert.Equal(1, quit);
    }

    [Fact]
    public async Task InstallWaitsWhileAGameIsRunningAndGoesOnWhenItEnds()
    {
        PublishNext();
        // Read and written through Volatile because the monitor polls it from its own thread.
        var phase = "InProgress";
        using var monitor = new GameflowPhaseMonitor(() => null, intervalMs: 10,
            injectedFetch: () => GameflowFetch.FromSession(new GameflowSession(Volatile.Read(ref phase), null, null)));
        using var engine = Engine();
        var coordinator = Coordinator(engine, monitor, () => { });
        // As BetaUpdaterController joins them: a change of game safety reopens the gate.
        monitor.SafetyChanged += _ => coordinator.NotifyGateChanged();
        monitor.Start();
        coordinator.Start();

        var waiting = await coordinator.CheckNowAsync(true);
        // InProgress makes safety Defer, so the check stops short of the installer start.
        Assert.Equal(UpdateCheckStatus.UpdateDeferred, waiting.Status);
        Assert.Empty(_started);

        // Leaving the game changes safety, and the SafetyChanged handler notifies the coordinator.
        // The install then goes ahead without another CheckNowAsync.
        Volatile.Write(ref phase, "Lobby");
        await WaitFor(() => { lock (_started) return _started.Count == 1; });
        coordinator.Stop();
        Assert.True(coordinator.IsCommitted);
    }

    [Fact]
    public async Task FeedWithAForeignSignatureIsRefused()
    {
        // The items and installer are valid and only the feed signature comes from another key.
        // The engine still rejects the whole feed as InvalidFeed.
        Publish(Item(Next, Profile.Channel, Sign(_key, _installer), _installer.Length), _installer,
            feedKey: new Ed25519PrivateKeyParameters(new SecureRandom()));
        using var engine = Engine();

        var result = await engine.CheckAsync();

        var failed = Assert.IsType<UpdateCheckResult.FailedResult>(result);
        Assert.Equal(UpdateFailureKind.InvalidFeed, failed.Kind);
    }

    [Fact]
    public async Task ItemsForAnotherChannelOrOlderAreFilteredOut()
    {
        var signature = Sign(_key, _installer);
        // The first feed holds an item on another channel and the installed version itself.
        // Neither qualifies, so the check is UpToDate.
        Publish(Item("1.0.0-windows-beta.9", "windows-beta", signature, _installer.Length)
            + Item(Installed, Profile.Channel, signature, _installer.Length), _installer);
        using var engine = Engine();
        Assert.IsType<UpdateCheckResult.UpToDateResult>(await engine.CheckAsync());

        // Same engine, new feed: Next becomes the found candidate, while the other-channel item is
        // still passed over.
        Publish(Item("1.0.0-windows-beta.9", "windows-beta", signature, _installer.Length)
            + Item(Next, Profile.Channel, signature, _installer.Length), _installer);
        var found = Assert.IsType<UpdateCheckResult.AvailableResult>(await engine.CheckAsync());
        Assert.Equal(Next, found.Candidate.Version);
    }

    [Theory]
    [InlineData(1)]   // oversized
    [InlineData(-1)]  // truncated
    [InlineData(0)]   // same length, other bytes: the signature fails
    public async Task InstallerThatIsNotTheSignedOneIsRefused(int extra)
    {
        // The served body differs from the signed one: one byte longer, one byte shorter, or the
        // same length with other bytes. Each case is InvalidInstaller.
        var body = new byte[_installer.Length + extra];
        Array.Fill(body, (byte)'y');
        Publish(Item(Next, Profile.Channel, Sign(_key, _installer), _installer.Length), body);
        using var engine = Engine();
        var candidate = Assert.IsType<UpdateCheckResult.AvailableResult>(await engine.CheckAsync()).Candidate;

        var result = await engine.DownloadAsync(candidate, CancellationToken.None);

        Assert.Equal(UpdateFailureKind.InvalidInstaller, Assert.IsType<UpdateDownloadResult.FailedResult>(result).Kind);
        // A refused download leaves no installer under its final file name.
        Assert.False(File.Exists(Path.Combine(_dir, Profile.InstallerFileName(Next))));
    }

    /// <summary>Answers the update host's URLs from <see cref="Routes"/>; anything else is a 404.</summary>
    private sealed class FeedHandler : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by absolute URI; each entry holds the bytes served for that URL.
        /// </summary>
        public Dictionary<string, byte[]> Routes { get; } = [];

        /// <summary>
        /// Matches on the full absolute URI, so a URL the engine builds differently from the
        /// profile's gets a 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(Routes.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
