namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Host-owned bounded time.
///
/// <para>The account lease is the narrowest of the grant deadline and the
/// configured bound; request arrival and the absolute commit are checked
/// against this one continuous clock, never <c>DateTime</c> or <c>Stopwatch</c>
/// each on their own.</para>
///
/// <para>The clock is monotonic: a regression is raised once as a closed
/// fault and every later decision fails closed. A negative time is a
/// fail-closed fault as well.</para>
/// </summary>
public sealed class HostClock
{
    /// <summary>Bounded activity of one account read.</summary>
    // A single account lease is capped here at two minutes of continuous time.
    // A faulted clock cannot open a new lease.
    public const long MaxLeaseMs = 120_000L;

    /// <summary>
    /// The source is expected to be continuous milliseconds since some start; every reading is
    /// checked for sign and order.
    /// </summary>
    private readonly Func<long> _source;
    /// <summary>
    /// One lock covers the read, the comparison and the store of _last, so two readers cannot each
    /// pass with out-of-order values.
    /// </summary>
    private readonly object _gate = new();
    private string? _fault;
    // Seeded below zero: uptime is non-negative, so the first observed
    // uptime is accepted and every later one is compared against it.
    private long _last = -1L;

    public HostClock(Func<long> continuousMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(continuousMilliseconds);
        _source = continuousMilliseconds;
    }

    /// <summary>Whether a regression or source failure has faulted the clock.</summary>
    public bool IsFaulted { get { lock (_gate) return _fault is not null; } }

    /// <summary>The closed fault reason, or <c>null</c> while the clock is sound.</summary>
    public string? FaultReason { get { lock (_gate) return _fault; } }

    /// <summary>
    /// Reads the continuous monotonic clock in milliseconds.
    /// </summary>
    public bool TryNow(out long nowMs)
    {
        lock (_gate)
        {
            // The out value is zero on every failure path, so a caller that ignores the result
            // never gets a stale time.
            nowMs = 0;
            // Once faulted the source is never read again; the first fault reason is kept.
            if (_fault is not null) return false;
            long now;
            try { now = _source(); }
            catch (Exception)
            {
                _fault = "The continuous clock failed.";
                return false;
            }
            if (now < 0)
            {
                _fault = "The continuous clock returned a negative time.";
                return false;
            }
            // An equal reading is accepted; only a strictly smaller one faults.
            if (now < _last)
            {
                _fault = "The continuous clock went backwards.";
                return false;
            }
            _last = now;
            nowMs = now;
            return true;
        }
    }

    /// <summary>The continuous time now, or <c>null</c> once faulted.</summary>
    public long? Now => TryNow(out var now) ? now : null;

    /// <summary>Whether the deadline has been reached; a faulted clock counts as reached.</summary>
    public bool HasReached(long deadlineMs) => !TryNow(out var now) || now >= deadlineMs;

    /// <summary>
    /// Advances an instant by a non-negative duration. An advance that would
    /// exceed the representable clock fails closed by returning <c>null</c>:
    /// an impossibly large duration cannot wrap, saturate, or be confused with
    /// being near now, and it leaves the clock itself sound.
    /// </summary>
    public static long? Add(long instantMs, long durationMs)
    {
        if (durationMs < 0 || instantMs < 0) return null;
        // Checks overflow before adding: with instant 10 and duration long.MaxValue - 5 this
        // returns null rather than wrapping negative.
        if (instantMs > long.MaxValue - durationMs) return null;
        return instantMs + durationMs;
    }

    /// <summary>
    /// A lease advanced to "now", clipped to the bounded maximum and to the
    /// grant deadline. <c>null</c> on a faulted clock.
    /// </summary>
    public HostLease? Lease(long accountDeadlineMs)
    {
        if (!TryNow(out var now)) return null;
        // A deadline already reached opens no lease, even a zero-length one.
        if (accountDeadlineMs <= now) return null;
        var bounded = Add(now, MaxLeaseMs);
        // Null only if now plus two minutes overflows, which also opens no lease.
        if (bounded is not { } end) return null;
        // With now 1_000 and a deadline of 500_000, the lease ends at 121_000; with a deadline of
        // 50_000 it ends at 50_000.
        return new HostLease(Math.Min(accountDeadlineMs, end));
    }
}

/// <summary>An absolute account lease.</summary>
public readonly record struct HostLease(long DeadlineMs)
{
    /// <summary>Whether the account may still be read at the clock's now.</summary>
    public bool IsOpen(HostClock clock) =>
        (clock ?? throw new ArgumentNullException(nameof(clock))).HasReached(DeadlineMs) is false;

    /// <summary>Milliseconds of lease remaining at the clock's now; zero once closed.</summary>
    public long RemainingMs(HostClock clock)
    {
        if (clock is null) throw new ArgumentNullException(nameof(clock));
        // A faulted clock reports no time left rather than failing.
        if (!clock.TryNow(out var now)) return 0;
        return now >= DeadlineMs ? 0 : DeadlineMs - now;
    }
}
