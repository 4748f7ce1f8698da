/*
 * Checks the start-up helpers that run without a window, giving each one scripted input and
 * asserting its verdict. Launch switches and phone launches are classified from plain argument
 * lists. The install guard is driven by injected signal and pause callbacks. The usage ping posts
 * to a recording handler and keeps its state in an in-memory store. Relaunch reads a process-wide
 * environment variable and waits on a named mutex.
 */
using System.Net;
using System.Text.Json;
using LorleNia.Windows;
using LorleNia.Windows.Simulation;
using SelroTro.Domain.Settings;
using SelroTro.Domain.Storage;
using SelroTro.Domain.Telemetry;
using SelroTro.Domain.Updates;
using Xunit;

namespace LorleNia.Tests;

/// <summary>The start path's joins that run without WPF: launch switches, the install guard,
/// the phone launch classification, the usage ping and the relaunch hand-over.</summary>
public class StartTests
{
    /// <summary>
    /// An installed-style executable path with no mode in its file name. The Simulate row shows
    /// that the executable name alone can select a mode.
    /// </summary>
    private const string Exe = @"C:\Program Files\LorleNia\LorleNia.Windows.exe";
    /// <summary>
    /// A callback URI that counts as a Callback launch only when it is the sole argument. With an
    /// extra argument, or with another host on the same scheme, the launch only shows the app.
    /// </summary>
    private const string Callback = "com.lorlenia.app.account://billing/return";

    /// <summary>
    /// The rows show several rules. Switches are case-sensitive, so a capitalised one is a near
    /// miss. Two mode switches conflict. --simulation-fixtures with no following path is a near
    /// miss, but with a path it is Simulate. A Verify-named executable given a callback argument
    /// selects no mode.
    /// </summary>
    [Theory]
    [InlineData(Exe, LaunchSwitch.None)]
    [InlineData(Exe, LaunchSwitch.Verify, "--verify-overlays")]
    [InlineData(@"C:\x\LorleNia.Windows.Simulate.exe", LaunchSwitch.Simulate)]
    [InlineData(Exe, LaunchSwitch.Conflict, "--verify-ui", "--simulate-league")]
    [InlineData(Exe, LaunchSwitch.NearMiss, "--Simulate-League")]
    [InlineData(Exe, LaunchSwitch.NearMiss, "--simulate-league", "--simulation-fixtures")]
    [InlineData(Exe, LaunchSwitch.Simulate, "--simulate-league", "--simulation-fixtures", @"C:\fixtures")]
    [InlineData(@"C:\x\LorleNia.Windows.Verify.exe", LaunchSwitch.None, Callback)]
    public void LaunchSwitchRecognizerClassifiesTheRealArguments(string exe, LaunchSwitch expected, params string[] args)
    {
        Assert.Equal(expected, LaunchSwitchRecognizer.Classify(args, exe));
    }

    [Fact]
    public void InstallGuardWaitsOutASetupThatNeverReadiesItsFiles()
    {
        // Counts calls to the pause callback. The setup signal stays Present and the files stay
        // Absent, so the guard refuses to start. With the bound of 3, the test expects two pauses,
        // one fewer than the bound.
        var pauses = 0;
        Assert.False(InstallStartupGuard.ShouldStart(
            () => InstallSignal.Present, () => InstallSignal.Absent, () => pauses++, 3));
        Assert.Equal(2, pauses);

        // An unreadable setup mutex is not the absence of one; files ready lets the start go on.
        var looks = 0;
        // looks counts the file-readiness checks: Unknown on the first, Present from the second
        // on. The start goes ahead within the bound of 3 even though the setup mutex never reads
        // as anything but Unknown.
        Assert.True(InstallStartupGuard.ShouldStart(
            () => InstallSignal.Unknown,
            () => ++looks < 2 ? InstallSignal.Unknown : InstallSignal.Present,
            () => { }, 3));
    }

    [Fact]
    public void PhoneAppLaunchSortsCallbackShowAndOrdinaryLaunches()
    {
        // The activation carries the lone URI's text unchanged.
        var callback = PhoneAppLaunch.Classify(new[] { Callback });
        Assert.Equal(PhoneAppLaunchKind.Callback, callback.Kind);
        Assert.Equal(Callback, callback.Activation!.CallbackText);

        // A second argument turns a valid callback into ShowOnly, and so does a URI on the same
        // scheme with another host.
        Assert.Equal(PhoneAppLaunchKind.ShowOnly, PhoneAppLaunch.Classify(new[] { Callback, "--extra" }).Kind);
        Assert.Equal(PhoneAppLaunchKind.ShowOnly, PhoneAppLaunch.Classify(new[] { "com.lorlenia.app.account://nowhere" }).Kind);

        // No arguments gives an ordinary launch with no activation at all.
        var ordinary = PhoneAppLaunch.Classify(Array.Empty<string>());
        Assert.Equal(PhoneAppLaunchKind.Ordinary, ordinary.Kind);
        Assert.Null(ordinary.Activation);
    }

    [Fact]
    public async Task UsagePingSendsTheCountsWithTheSharedInstallId()
    {
        // Seeds the install id under the store key the ping reads. The id in the body therefore
        // shows that the stored id is reused rather than a new one made.
        var store = new InMemoryKeyValueStore();
        store.SetString("usagePing.installID", "install-1");
        var handler = new RecordingHandler(HttpStatusCode.OK);
        using var ping = new UsagePing(store, "1.2.3", handler, null, TimeSpan.Zero, TimeSpan.FromHours(1), "public");

        // Two RuneApply features, one Opgg timeout and one Tick are counted before Start. The body
        // must show RuneApply 2, the source keyed as "Opgg.Timeout" with 1, and one Idle phase
        // tick. So a Tick with no phase set counts as Idle.
        ping.Telemetry.Feature(TelemetryFeature.RuneApply);
        ping.Telemetry.Feature(TelemetryFeature.RuneApply);
        ping.Telemetry.Source(TelemetrySource.Opgg, TelemetryOutcome.Timeout);
        ping.Telemetry.Tick();
        ping.Start();

        // Bounds the wait at ten seconds, so a ping that never sends fails the test instead of
        // hanging it.
        var body = await handler.FirstBody.Task.WaitAsync(TimeSpan.FromSeconds(10));
        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        Assert.Equal("install-1", root.GetProperty("id").GetString());
        Assert.Equal("1.2.3", root.GetProperty("v").GetString());
        Assert.Equal(2, root.GetProperty("features").GetProperty("RuneApply").GetInt32());
        Assert.Equal(1, root.GetProperty("sources").GetProperty("Opgg.Timeout").GetInt32());
        Assert.Equal(1, root.GetProperty("phaseTicks").GetProperty("Idle").GetInt32());
    }

    [Fact]
    public async Task UsagePingSendsNothingWhenTheUserTurnedItOff()
    {
        var store = new InMemoryKeyValueStore();
        // The settings store writes into the same key-value store the ping is built on, which is
        // how the ping sees that it is turned off.
        new OverlaySettingsStore(store).UsagePingEnabled = false;
        var handler = new RecordingHandler(HttpStatusCode.OK);
        using var ping = new UsagePing(store, "1.2.3", handler, null, TimeSpan.Zero, TimeSpan.FromHours(1), "public");
        ping.Telemetry.Feature(TelemetryFeature.ItemExport);

        // Calls SendAsync directly rather than Start, so the refusal is checked without any timer.
        Assert.False(await ping.SendAsync());
        Assert.Equal(0, handler.Calls);
        // Counts made while the ping was off are not sent later.
        Assert.Empty(ping.Telemetry.TakeSnapshot().Features);
    }

    [Fact]
    public void AppRelaunchHandsTheParentPidOnOnce()
    {
        // The variable is process-wide, so the finally block clears it even when an assertion
        // fails, keeping it out of other tests.
        Environment.SetEnvironmentVariable(AppRelaunch.ParentPidVariable, "4242");
        try
        {
            // The first take parses 4242 and the second returns null, so the value is consumed on
            // read and a later take cannot pick up the same parent again.
            Assert.Equal(4242, AppRelaunch.TakeParentPid());
            Assert.Null(AppRelaunch.TakeParentPid());
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppRelaunch.ParentPidVariable, null);
        }
    }

    [Fact]
    public void AppRelaunchTakesTheMutexOnceThePredecessorIsGone()
    {
        var name = "LorleNia.Tests.Relaunch." + Guid.NewGuid().ToString("N");
        // The GUID suffix keeps this named mutex from clashing across runs. It is created unowned,
        // so WaitForPredecessor has to acquire it itself.
        using var mutex = new Mutex(false, name);
        // A process id that names no running process: the predecessor has already exited.
        Assert.True(AppRelaunch.WaitForPredecessor(mutex, int.MaxValue, TimeSpan.FromSeconds(2)));
        // ReleaseMutex throws unless the calling thread owns the mutex, so this line also proves
        // the wait acquired it on this thread.
        mutex.ReleaseMutex();
    }

    /// <summary>
    /// Counts every request and completes FirstBody with the first request's body. TrySetResult
    /// ignores the bodies of later sends.
    /// </summary>
    private sealed class RecordingHandler(HttpStatusCode status) : HttpMessageHandler
    {
        public int Calls;
        /// <summary>
        /// Asynchronous continuations keep the test's awaiting code from running inline inside the
        /// ping's send.
        /// </summary>
        public TaskCompletionSource<string> FirstBody { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Interlocked, because the ping can send from another thread while the test reads
            // Calls.
            Interlocked.Increment(ref Calls);
            FirstBody.TrySetResult(await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(status);
        }
    }
}
