namespace LorleNia.Windows.Integration;

/// <summary>
/// The poll loops' shared cycle: polls, then waits <c>interval</c> after the cycle ends (not at a
/// fixed rate), until cancelled. One bad cycle must not end live data for the rest of the app's
/// life: a failed cycle is logged and the next tick retries from scratch.
/// </summary>
internal static class PollCycle
{
    public static async Task RunAsync(
        string owner, Func<CancellationToken, Task> pollOnce, TimeSpan interval,
        Action<string>? logError, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await pollOnce(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logError?.Invoke($"{owner}: poll cycle failed (retrying next interval): {ex}");
            }
            try
            {
                await Task.Delay(interval, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }
    }
}
