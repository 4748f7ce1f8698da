/*
 * Takes the place of an updater controller when nothing is ever checked or installed. Start
 * reports Idle to subscribers, the async check returns an Unavailable report with its message, and
 * the other operations do nothing. The phase monitor is only checked for null.
 */
using SelroTro.Domain.Relaunch;
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

/// <summary>
/// Selected when a distribution deliberately ships without NetSparkle updates.
/// </summary>
public sealed class NoOpUpdaterController : IUpdaterController
{
    public event Action<UpdateUIState>? UpdateStateChanged;

    public NoOpUpdaterController(GameflowPhaseMonitor gameflow,
        Action<UpdateUIState>? onUpdateStateChange = null)
    {
        ArgumentNullException.ThrowIfNull(gameflow);
        // The optional callback is subscribed here, before Start, so it receives the Idle state.
        if (onUpdateStateChange is not null) UpdateStateChanged += onUpdateStateChange;
    }

    public void Start() => UpdateStateChanged?.Invoke(UpdateUIState.Idle);

    public bool CanCheckForUpdates => false;

    public bool SupportsRecoveryUpdates => false;

    public void CheckForUpdates()
    {
    }

    public Task<UpdateCheckReport> CheckForUpdatesAsync() =>
        Task.FromResult(new UpdateCheckReport(
            UpdateCheckStatus.Unavailable, "Updates aren't available right now.", null));

    public void SetEnabled(bool enabled)
    {
    }

    public void InstallNow()
    {
    }

    public void Stop()
    {
    }
}
