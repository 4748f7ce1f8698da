/*
 * Builds the beta update flow from a bag of callbacks and settings. The constructor creates a
 * NetSparkleUpdateEngine and hands it to an UpdateCoordinator. The coordinator's hooks are routed
 * here: BetaActive goes through a guard that swallows exceptions, Safety reads the gameflow
 * monitor, and state publication and quit requests go through PostToUi. Start subscribes to
 * gameflow safety changes so that each change re-evaluates the coordinator's gate. Stop runs its
 * work only once, and Dispose disposes the engine only while the coordinator has not committed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

public sealed class BetaUpdaterOptions
{
    /// <summary>
    /// Always read through SafeBetaActive, so a callback that throws counts as beta being inactive.
    /// </summary>
    public required Func<bool> BetaActive { get; init; }
    /// <summary>Build-matched public update key; null/invalid fails closed.</summary>
    public string? PublicKey { get; init; }
    /// <summary>Fresh per request; never serialized or logged.</summary>
    public Func<string?> Credential { get; init; } = static () => null;
    public SelroTro.Domain.Updates.UpdateFeedProfile Profile { get; init; }
        = SelroTro.Domain.Updates.UpdateFeedProfile.PrivateBeta;
    /// <summary>
    /// The coordinator's state publications and quit requests are dispatched through this callback
    /// rather than invoked directly on the calling thread.
    /// </summary>
    public required Action<Action> PostToUi { get; init; }
    public required Action RequestQuit { get; init; }
    public required Func<string> InstalledVersion { get; init; }
    public required string DownloadDirectory { get; init; }
    /// <summary>
    /// The default reports ready at once without doing any work; the coordinator receives whichever
    /// delegate is set here unchanged.
    /// </summary>
    public Func<CancellationToken, Task<bool>> PrepareForInstall { get; init; } = static _ => Task.FromResult(true);
    public Action CancelPreparation { get; init; } = static () => { };
    public Action<string> Log { get; init; } = static _ => { };
}

public sealed class BetaUpdaterController : IUpdaterController
{
    private readonly GameflowPhaseMonitor _gameflow;
    private readonly BetaUpdaterOptions _options;
    private readonly NetSparkleUpdateEngine _engine;
    private readonly UpdateCoordinator _coordinator;
    /// <summary>
    /// Holds 0 until Stop runs, then 1. Once it is set, Start returns early, so a stopped
    /// controller cannot be started again.
    /// </summary>
    private int _stopped;
    public event Action<UpdateUIState>? UpdateStateChanged;

    public BetaUpdaterController(
        GameflowPhaseMonitor gameflow, BetaUpdaterOptions options,
        Action<UpdateUIState>? onUpdateStateChange = null)
    {
        _gameflow = gameflow ?? throw new ArgumentNullException(nameof(gameflow));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        if (onUpdateStateChange is not null)
            UpdateStateChanged += onUpdateStateChange;
        _engine = new NetSparkleUpdateEngine(options.PublicKey, options.Credential,
            options.InstalledVersion, options.DownloadDirectory, options.Log, options.Profile);
        // Publish reads UpdateStateChanged only when the posted action runs, so handlers that
        // subscribe before the UI dispatch still receive the state.
        _coordinator = new UpdateCoordinator(_engine, new UpdateCoordinatorOptions
        {
            BetaActive = () => SafeBetaActive(),
            Safety = () => _gameflow.Safety,
            Publish = state => options.PostToUi(() => UpdateStateChanged?.Invoke(state)),
            RequestQuit = () => options.PostToUi(options.RequestQuit),
            PrepareForInstall = options.PrepareForInstall,
            CancelPreparation = options.CancelPreparation,
            Log = options.Log,
        });
    }

    public bool IsConfigured => _engine.IsConfigured;
    public void Start()
    {
        if (Volatile.Read(ref _stopped) != 0) return;
        if (!_engine.IsConfigured) _options.Log("[Updates] no usable update key in this build; checks fail closed");
        // Removing the handler before adding it keeps repeated Start calls from attaching it
        // twice.
        _gameflow.SafetyChanged -= OnSafetyChanged;
        _gameflow.SafetyChanged += OnSafetyChanged;
        _coordinator.Start();
    }
    public bool CanCheckForUpdates => _coordinator.CanCheck;
    public bool SupportsRecoveryUpdates => true;
    public void CheckForUpdates() => _coordinator.CheckNowAsync(true);
    public Task<UpdateCheckReport> CheckForUpdatesAsync() => _coordinator.CheckNowAsync(true);
    public void SetEnabled(bool enabled) => _coordinator.SetEnabled(enabled);
    public void NotifyGateChanged() => _coordinator.NotifyGateChanged();
    public void InstallNow() => _coordinator.InstallNowAsync();
    public void Stop()
    {
        // The exchange lets only the first caller, from any thread, unsubscribe and stop the
        // coordinator; later calls return.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        _gameflow.SafetyChanged -= OnSafetyChanged;
        _coordinator.Stop();
    }
    public void Dispose()
    {
        Stop();
        // A committed handoff owns the engine from here on, so only a
        // pre-launch engine is disposed here.
        if (!_coordinator.IsCommitted) _engine.Dispose();
    }
    private void OnSafetyChanged(RelaunchDecision _) => _coordinator.NotifyGateChanged();
    /// <summary>
    /// Any exception from the callback yields false, which keeps beta checks off.
    /// </summary>
    private bool SafeBetaActive() { try { return _options.BetaActive(); } catch { return false; } }
}
