using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Workspace;

/// <summary>
/// Fetch-once lane index: concurrent asks share one fetch, and its answer is kept.
/// Raw lane texts are never held — only the decoded rows.
/// </summary>
public sealed class LaneIndexStore
{
    readonly ILaneIndexFetcher _fetcher;
    readonly Func<DateTimeOffset> _now;
    readonly object _gate = new();
    Outcome? _outcome;
    Task<Outcome>? _inFlight;

    public LaneIndexStore(ILaneIndexFetcher fetcher, Func<DateTimeOffset>? now = null)
    {
        _fetcher = fetcher;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Number of fetches started.</summary>
    public int RequestCount { get; private set; }

    public async Task<LaneIndexState> StateAsync(ChampionCatalog catalog, CancellationToken ct = default)
    {
        // A non-null pending means this caller must await the shared fetch; otherwise the stored
        // outcome is used directly.
        Task<Outcome>? pending = null;
        Outcome? outcome;
        lock (_gate)
        {
            outcome = _outcome;
            if (outcome == null)
            {
                if (_inFlight == null)
                {
                    // The fetch runs with the first caller's token; if that caller cancels, every
                    // waiter shares the failed outcome until RetryAsync clears it.
                    _inFlight = FetchAsync(ct);
                    RequestCount++;
                }
                pending = _inFlight;
            }
        }

        if (pending != null)
        {
            Outcome done;
            try
            {
                done = await pending.ConfigureAwait(false);
            }
            catch
            {
                // A thrown fetch is not kept, so the next call starts a new one.
                lock (_gate)
                    if (ReferenceEquals(_inFlight, pending)) _inFlight = null;
                throw;
            }
            lock (_gate)
            {
                // Keeps an outcome already stored by another waiter, so all callers of one fetch
                // see the same answer.
                _outcome ??= done;
                outcome = _outcome;
                // Clears only this fetch; a newer fetch started after a retry stays in flight.
                if (ReferenceEquals(_inFlight, pending)) _inFlight = null;
            }
        }

        // A failure without a message still yields the generic unavailable text.
        return outcome!.Rows != null
            ? LaneIndexState.Available(LaneIndexDecoder.Index(outcome.Rows, catalog, outcome.At))
            : LaneIndexState.Unavailable(outcome.Failure ?? "Position lists are unavailable right now.");
    }

    /// <summary>
    /// Forget a failed outcome so the next <see cref="StateAsync"/> fetches again. Decoded
    /// rows are kept.
    /// </summary>
    public Task<LaneIndexState> RetryAsync(ChampionCatalog catalog, CancellationToken ct = default)
    {
        lock (_gate)
            if (_outcome?.Rows == null) _outcome = null;
        return StateAsync(catalog, ct);
    }

    async Task<Outcome> FetchAsync(CancellationToken ct)
    {
        string? text;
        try
        {
            text = await _fetcher.FetchLaneListTextAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is stored as an ordinary failure rather than rethrown, so waiters never
            // see the exception.
            return new Outcome(null, _now(), "Position lists are unavailable right now.");
        }

        if (text == null)
            return new Outcome(null, _now(), "Position lists are unavailable right now.");

        var decoded = LaneIndexDecoder.Rows(text);
        // An empty list and an unreadable list get different messages; both count as failures that
        // RetryAsync can clear.
        return decoded.Rows != null
            ? new Outcome(decoded.Rows, _now(), null)
            : new Outcome(null, _now(),
                decoded.Error == LaneIndexDecoder.Failure.Empty
                    ? "No positions were listed."
                    : "Position lists couldn't be read.");
    }

    /// <summary>The one answer for a started fetch — kept whole, failures included.</summary>
    sealed record Outcome(IReadOnlyList<LaneIndexDecoder.Row>? Rows, DateTimeOffset At, string? Failure);
}
