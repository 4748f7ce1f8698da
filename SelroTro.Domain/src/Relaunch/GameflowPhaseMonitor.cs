using System;
using System.Threading;
using System.Threading.Tasks;
using SelroTro.Domain.League;

namespace SelroTro.Domain.Relaunch;

/// <summary>
/// Owns the discovered <see cref="LCUClient"/> and the polling lifecycle for
/// `/lol-gameflow/v1/session` reads, and maintains the rolled-forward
/// <see cref="RelaunchDecision"/> published through <see cref="SafetyChanged"/>. While no client
/// can be discovered, every cycle is observed as an unreachable fetch on <see cref="FetchObserved"/>.
/// </summary>
public sealed class GameflowPhaseMonitor : IDisposable
{
    private readonly Func<LCUClient?> _discover;
    private readonly Func<DateTimeOffset> _clock;
    private readonly int _intervalMs;
    private readonly Func<GameflowFetch?> _injectedFetch;
    private readonly Action<string>? _logError;
    private CancellationTokenSource? _loopCts;
    private LCUClient? _client;
    private GameflowFetch? _lastFetch;
    private DateTimeOffset? _lastFetchAt;
    private DateTimeOffset? _unreachableSince;
    private readonly object _observerGate = new();
    private readonly object _gate = new();

    public RelaunchDecision Safety { get; private set; } = RelaunchDecision.Defer;

    public GameflowPhaseMonitor(
        Func<LCUClient?> discover,
        Func<DateTimeOffset>? clock = null,
        int intervalMs = 6_000,
        Func<GameflowFetch?>? injectedFetch = null,
        Action<string>? logError = null)
    {
        _discover = discover ?? throw new ArgumentNullException(nameof(discover));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _intervalMs = intervalMs;
        _injectedFetch = injectedFetch ?? (() => null);
        _logError = logError;
    }

    /// <summary>The rolled-forward decision. Fires only when it actually changes: a re-confirmed
    /// decision fires nothing, even though <see cref="FetchObserved"/> fires every observation.</summary>
    public event Action<RelaunchDecision>? SafetyChanged;

    /// <summary>Every observed /lol-gameflow/v1/session fetch, including one equal to the
    /// previous.</summary>
    public event Action<GameflowFetch>? FetchObserved;

    /// <summary>Fires when a running loop is stopped.</summary>
    public event Action? Stopped;

    /// <summary>Starts polling. Idempotent.</summary>
    public void Start()
    {
        CancellationTokenSource cts;
        var resetPublished = false;
        lock (_gate)
        {
            // A second Start while a loop is running returns here, so only one loop and one token
            // source ever exist at a time.
            if (_loopCts is not null) return;
            cts = new CancellationTokenSource();
            _loopCts = cts;
            // Clears the previous run's state so a restarted loop never judges safety from a
            // reading taken before it started.
            _lastFetch = null;
            _lastFetchAt = null;
            _unreachableSince = null;
            // The reset is only recorded here; the loop raises SafetyChanged for it outside the
            // lock.
            if (Safety != RelaunchDecision.Defer)
            {
                Safety = RelaunchDecision.Defer;
                resetPublished = true;
            }
        }
        // Not awaited; every cycle's exceptions are caught inside the loop.
        _ = RunLoopAsync(cts, resetPublished);
    }

    /// <summary>Stops polling and disposes the discovered client.</summary>
    public void Stop()
    {
        CancellationTokenSource? cts;
        LCUClient? client;
        // The swap happens under the lock, so of two concurrent Stop calls only one gets the token
        // source and the client.
        lock (_gate) { cts = _loopCts; _loopCts = null; client = _client; _client = null; }
        cts?.Cancel();

        // Only a stop of a running loop raises Stopped, on the calling thread.
        if (cts is not null)
            lock (_observerGate) { try { Stopped?.Invoke(); } catch { /* isolate a crashing handler */ } }

        // The client is disposed after cancelling, so a fetch already in flight on it can still be
        // running.
        client?.Dispose();
    }

    /// <summary>True iff this is still the loop the monitor is currently running, by reference
    /// identity. Called with <see cref="_gate"/> held.</summary>
    private bool IsCurrent(CancellationTokenSource? loop)
    {
        // A call with no loop, such as a direct PollOnceAsync, always counts as current.
        return loop is null || ReferenceEquals(_loopCts, loop);
    }

    private async Task RunLoopAsync(CancellationTokenSource loop, bool notifyResetToDefer)
    {
        var token = loop.Token;

        if (notifyResetToDefer && !token.IsCancellationRequested)
        {
            try { SafetyChanged?.Invoke(RelaunchDecision.Defer); }
            catch (Exception ex) { _logError?.Invoke($"GameflowPhaseMonitor: SafetyChanged handler failed on start reset (polling continues): {ex}"); }
        }

        while (!token.IsCancellationRequested)
        {
            try { await PollOnceAsync(loop).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // A throw out of PollOnceAsync is contained to that one cycle: the loop keeps
                // going and retries on the next interval.
                if (!token.IsCancellationRequested)
                    _logError?.Invoke($"GameflowPhaseMonitor: poll cycle failed (retrying next interval): {ex}");
            }
            // The delay starts after the poll finishes, so a cycle takes the poll time plus the
            // interval, e.g. 2 s + 6 s = 8 s.
            try { await Task.Delay(_intervalMs, token).ConfigureAwait(false); }
            catch (TaskCanceledException) { return; }
        }
    }

    /// <summary>One poll cycle. Uses the injected fetch provider alone when it returns non-null,
    /// skipping real discovery/HTTP.</summary>
    internal async Task PollOnceAsync(CancellationTokenSource? loop = null)
    {
        if (_injectedFetch() is { } injected)
        {
            Ingest(injected, _clock(), loop);
            return;
        }

        LCUClient? client;
        lock (_gate)
        {
            if (!IsCurrent(loop)) return;
            client = _client;
        }

        if (client is null)
        {
            // Discovery runs on the thread pool so that a slow discovery never runs on the
            // caller's thread.
            var discovered = await Task.Run(() => _discover()).ConfigureAwait(false);
            LCUClient? orphan = null;
            var loopSuperseded = false;
            lock (_gate)
            {
                // If the loop was stopped or restarted during discovery, the new client is
                // disposed and the cycle ends without ingesting.
                if (!IsCurrent(loop)) { orphan = discovered; loopSuperseded = true; }
                else if (_client is null) { _client = discovered; client = discovered; }
                else { orphan = discovered; client = _client; }
            }
            orphan?.Dispose();
            if (loopSuperseded) return;
        }

        if (client is null)
        {
            // No client could be discovered: observe the cycle as unreachable.
            Ingest(GameflowFetch.Unreachable, _clock(), loop);
            return;
        }

        var fetch = await client.GameflowFetchAsync().ConfigureAwait(false);
        if (fetch is GameflowFetch.UndecodableFetch)
            _logError?.Invoke("gameflow phase monitor: payload shape drifted (undecodable) — treating as unsafe to relaunch");

        // Only a genuine connection fault discards the client and rediscovers next cycle — an HTTP
        // 4xx/5xx (NotInGame/Undecodable) is a live LCU answering normally and is kept.
        if (fetch is GameflowFetch.UnreachableFetch)
        {
            var discarded = false;
            lock (_gate)
            {
                // The client is cleared only if it is still the stored one, because another cycle
                // may already have replaced it.
                if (ReferenceEquals(_client, client)) { _client = null; discarded = true; }
            }
            if (discarded) client.Dispose();
        }

        Ingest(fetch, _clock(), loop);
    }

    private void Ingest(GameflowFetch fetch, DateTimeOffset now, CancellationTokenSource? loop)
    {
        RelaunchDecision newSafety;
        // FetchObserved is delivered under _observerGate and outside _gate, so a handler can
        // still call Start()/Stop() freely; SafetyChanged is raised after both are released.
        bool changed;
        lock (_gate)
        {
            if (!IsCurrent(loop)) return;
            changed = IngestLocked(fetch, now, out newSafety);
        }
        lock (_observerGate)
        {
            bool emitFetch;
            // Checked again because Stop can run between the two locks; once stopped, a loop
            // raises no further FetchObserved.
            lock (_gate) { emitFetch = IsCurrent(loop); }
            if (emitFetch)
            {
                try { FetchObserved?.Invoke(fetch); }
                catch { /* isolate a faulting observer */ }
            }
        }
        // Not caught here; a throwing handler fails only this cycle, which the loop logs before
        // the next interval.
        if (changed) SafetyChanged?.Invoke(newSafety);
    }

    /// <summary>Mutates the rolled-forward decision. Called with <see cref="_gate"/> held.</summary>
    private bool IngestLocked(GameflowFetch fetch, DateTimeOffset now, out RelaunchDecision newSafety)
    {
        // ??= keeps the time of the first unreachable reading, and any other kind of fetch ends
        // the streak. With readings at 0, 6, 12 and 18 s, the streak is 18 s.
        if (fetch is GameflowFetch.UnreachableFetch)
            _unreachableSince ??= now;
        else
            _unreachableSince = null;

        _lastFetch = fetch;
        _lastFetchAt = now;

        var ageSeconds = _lastFetchAt is { } at ? (now - at).TotalSeconds : 0;
        var unreachableSeconds = _unreachableSince is { } since ? (now - since).TotalSeconds : 0;

        var previous = Safety;
        // 30 and 15 are the same freshness window and grace as the Evaluate defaults.
        Safety = RelaunchSafety.Evaluate(
            _lastFetch,
            ageSeconds,
            unreachableSeconds,
            30,
            15);
        newSafety = Safety;
        return previous != Safety;
    }

    public void Dispose() => Stop();
}
