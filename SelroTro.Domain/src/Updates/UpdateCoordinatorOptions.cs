/*
 * Holds the hooks and timings an update coordinator is built with. Four hooks are required: beta
 * state, relaunch safety, publishing UI state and asking the app to quit. The optional hooks
 * default to preparation that succeeds at once, a no-op cancel, Task.Delay, the system tick count
 * and a discarded log line.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.Relaunch;

namespace SelroTro.Domain.Updates;

public sealed class UpdateCoordinatorOptions
{
    public required Func<bool> BetaActive { get; init; }
    public required Func<RelaunchDecision> Safety { get; init; }
    public required Action<UpdateUIState> Publish { get; init; }
    public required Action RequestQuit { get; init; }
    public Func<CancellationToken, Task<bool>> PrepareForInstall { get; init; } =
        static _ => Task.FromResult(true);
    public Action CancelPreparation { get; init; } = static () => { };
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    /// <summary>
    /// Environment.TickCount64 counts milliseconds since system start, so elapsed times do not jump
    /// when the wall clock is changed.
    /// </summary>
    public Func<long> NowMs { get; init; } = static () => Environment.TickCount64;
    public Action<string> Log { get; init; } = static _ => { };
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromMinutes(30);
    public TimeSpan NoticeDelay { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan MinCheckSpacing { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan RetryBase { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan MinRateLimitWait { get; init; } = TimeSpan.FromSeconds(60);
}
