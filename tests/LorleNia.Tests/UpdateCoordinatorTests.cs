/*
 * Checks UpdateCoordinator against ScriptedEngine, a fake whose check result and download side
 * effect each test sets, and which records each final-gate answer at launch. Build wires the
 * coordinator to a safety callback, a list of published UI states, a quit signal and a clock. It
 * also replaces delays so that only zero waits finish, which leaves the schedule idle and lets
 * CheckNowAsync drive every check. The tests cover a game starting mid-download, a gate change
 * letting the install go on, and a rate limit holding checks off until its retry time passes.
 */
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Updates;
using Xunit;

namespace LorleNia.Tests;

public class UpdateCoordinatorTests
{
    /// <summary>
    /// The one candidate that scripted checks offer. The fake download returns a fixed path without
    /// fetching its URL.
    /// </summary>
    private static readonly UpdateCandidate Candidate =
        new("1.5.0", "beta", "windows", "https://updates.example/1.5.0.exe", "sig", 1024, false);

    /// <summary>An update engine whose steps the test scripts.</summary>
    private sealed class ScriptedEngine : IUpdateEngine
    {
        /// <summary>
        /// Settable, so a test can switch later checks to a failure or an up-to-date result.
        /// </summary>
        public Func<UpdateCheckResult> Check { get; set; } = () => UpdateCheckResult.Available(Candidate);
        /// <summary>
        /// Runs inside DownloadAsync, letting a test change game safety between the check and the
        /// launch.
        /// </summary>
        public Action? DuringDownload { get; set; }
        /// <summary>
        /// Incremented with Interlocked because downloads may run off the test thread.
        /// </summary>
        public int Downloads;
        public List<bool> LaunchGates { get; } = [];

        public Task<UpdateCheckResult> CheckAsync() => Task.FromResult(Check());

        public Task<UpdateDownloadResult> DownloadAsync(UpdateCandidate candidate, CancellationToken deferral)
        {
            Interlocked.Increment(ref Downloads);
            DuringDownload?.Invoke();
            return Task.FromResult(UpdateDownloadResult.Ready("/tmp/LorleNia-1.5.0.exe"));
        }

        public Task<UpdateLaunchResult> LaunchInstallerAsync(UpdateCandidate candidate, string installerPath, Func<bool> finalGate)
        {
            // Asks the final gate once per launch attempt and records the answer. A closed gate
            // yields GateClosed and no launch.
            var open = finalGate();
            lock (LaunchGates) LaunchGates.Add(open);
            return Task.FromResult(open ? UpdateLaunchResult.Launched : UpdateLaunchResult.GateClosed);
        }

        public void Cancel() { }
    }

    private static (UpdateCoordinator Coordinator, List<UpdateUIState> Published, TaskCompletionSource Quit) Build(
        ScriptedEngine engine, Func<RelaunchDecision> safety, Func<long>? now = null)
    {
        // Locked on each publish, since states can arrive from the coordinator's own tasks while
        // the test reads the list.
        var published = new List<UpdateUIState>();
        var quit = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var coordinator = new UpdateCoordinator(engine, new UpdateCoordinatorOptions
        {
            BetaActive = () => true,
            Safety = safety,
            Publish = s => { lock (published) published.Add(s); },
            RequestQuit = () => quit.TrySetResult(),
            NoticeDelay = TimeSpan.Zero,
            InitialDelay = TimeSpan.FromHours(1),
            // The schedule never fires on its own; only the zero notice delay passes.
            Delay = (t, ct) => t == TimeSpan.Zero ? Task.CompletedTask : Task.Delay(Timeout.Infinite, ct),
            NowMs = now ?? (() => 0),
        });
        return (coordinator, published, quit);
    }

    [Fact]
    public async Task InstallWaitsWhileAGameRunsThenStartsOnceSafe()
    {
        // Starts Safe so the check goes on to download. The download hook then flips it to Defer,
        // so the launch must wait.
        var safety = RelaunchDecision.Safe;
        // The game starts while the installer downloads.
        var engine = new ScriptedEngine { DuringDownload = () => safety = RelaunchDecision.Defer };
        var (coordinator, published, quit) = Build(engine, () => safety);
        coordinator.Start();

        var report = await coordinator.CheckNowAsync(userInitiated: true);

        Assert.Equal(UpdateCheckStatus.UpdateReady, report.Status);
        // LaunchInstallerAsync was never called, so the deferred safety held the install back
        // before the engine's final gate was asked.
        Assert.Empty(engine.LaunchGates);
        lock (published) Assert.Equal(UpdateUIState.AwaitingSafePhase(false), published[^1]);

        safety = RelaunchDecision.Safe;
        // The test flips safety and then notifies. The coordinator then launches the installer and
        // requests quit, which the wait below observes.
        coordinator.NotifyGateChanged();
        await quit.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // One launch through an open gate and still only one download, so the installer that was
        // already downloaded is the one launched.
        Assert.Equal([true], engine.LaunchGates);
        Assert.Equal(1, engine.Downloads);
        Assert.True(coordinator.IsCommitted);
        Assert.Equal(UpdateCheckStatus.Installing, (await coordinator.InstallNowAsync()).Status);
    }

    [Fact]
    public async Task NoDownloadDuringAGameAndARateLimitIsHonoured()
    {
        // Milliseconds returned by the NowMs clock. The test moves it forward to step past the
        // retry window.
        long now = 0;
        var engine = new ScriptedEngine();
        var (coordinator, _, _) = Build(engine, () => RelaunchDecision.Defer, () => now);
        coordinator.Start();

        // A deferred safety makes the check report UpdateDeferred before any download.
        Assert.Equal(UpdateCheckStatus.UpdateDeferred, (await coordinator.CheckNowAsync(false)).Status);
        Assert.Equal(0, engine.Downloads);

        engine.Check = () => UpdateCheckResult.Failed(UpdateFailureKind.RateLimited, TimeSpan.FromSeconds(90));
        var limited = await coordinator.CheckNowAsync(false);
        Assert.Equal((UpdateCheckStatus.Throttled, UpdateMessages.For(UpdateFailureKind.RateLimited)), (limited.Status, limited.Message));
        // The rate-limited reply at now 0 asked for 90 s. At 89 000 ms the window is still open
        // and the check stays Throttled. At 91 000 ms it has passed, and the engine's UpToDate
        // comes through.
        now = 89_000;
        Assert.Equal(UpdateCheckStatus.Throttled, (await coordinator.CheckNowAsync(false)).Status);
        now = 91_000;
        engine.Check = () => UpdateCheckResult.UpToDate;
        Assert.Equal(UpdateCheckStatus.UpToDate, (await coordinator.CheckNowAsync(false)).Status);
        coordinator.Stop();
    }
}
