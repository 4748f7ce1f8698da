namespace SelroTro.Domain.Workspace;

/// <summary>Keyed loading in one place that can be tested without a browser.
///
///   - a load can be superseded, and a superseded one neither changes state nor
///     fills the cache;
///   - switching away cancels, and the cancelled load reports nothing;
///   - only a settled answer is cached - "not enough data" must not become a
///     verdict that survives a reload;
///   - the number of requests is observable, so the test is "two requests for
///     three names" and not "it looked right".
/// </summary>
public sealed class KeyedAdviceCoordinator<TKey, TResult> where TKey : notnull
{
    private readonly Func<TKey, CancellationToken, Task<TResult>> _fetch;
    private readonly Func<TResult, bool> _isSettled;
    private readonly Dictionary<TKey, TResult> _cache = new();
    private readonly object _gate = new();
    private CancellationTokenSource? _active;
    private long _generation;

    public KeyedAdviceCoordinator(Func<TKey, CancellationToken, Task<TResult>> fetch, Func<TResult, bool> isSettled)
    {
        _fetch = fetch;
        _isSettled = isSettled;
    }

    public int FetchCount { get; private set; }

    /// <summary>what a renderer may draw immediately, with no flash and no spinner</summary>
    public bool TryGetCached(TKey key, out TResult result)
    {
        lock (_gate) return _cache.TryGetValue(key, out result!);
    }

    /// <summary>Returns (result, superseded). When superseded the result must be discarded.</summary>
    public async Task<(TResult? result, bool superseded)> LoadAsync(TKey key, bool forceRefresh = false)
    {
        CancellationTokenSource cts;
        long generation;
        lock (_gate)
        {
            // Every call cancels the previous load, even one answered from the cache, because only
            // the most recent key may deliver a result.
            _active?.Cancel();
            // The generation number marks this call as the newest one. Any older load that
            // finishes later will see the mismatch and report itself superseded.
            generation = ++_generation;

            if (!forceRefresh && _cache.TryGetValue(key, out var cached))
            {
                // A cache hit leaves no active load, so a later Cancel has nothing to cancel for
                // this key.
                _active = null;
                return (cached, false);
            }

            cts = _active = new CancellationTokenSource();
            FetchCount++;
        }

        try
        {
            var result = await _fetch(key, cts.Token).ConfigureAwait(false);
            lock (_gate)
            {
                // The generation is checked as well as the token, because a fetch that ignores
                // cancellation can still finish after it has been replaced.
                if (generation != _generation || cts.IsCancellationRequested)
                    return (default, true);
                // Unsettled results are returned to the caller but not cached, so the next load
                // asks again.
                if (_isSettled(result)) _cache[key] = result;
                return (result, false);
            }
        }
        catch (OperationCanceledException) { return (default, true); }
        finally
        {
            // Clear _active only if it is still this source. A newer load has already installed
            // its own, and that one must stay.
            lock (_gate) { if (ReferenceEquals(_active, cts)) _active = null; }
            cts.Dispose();
        }
    }

    public void Cancel()
    {
        lock (_gate)
        {
            // Bumping the generation makes an in-flight load report superseded, even if its fetch
            // completes without checking the token.
            _generation++;
            _active?.Cancel();
        }
    }
}
