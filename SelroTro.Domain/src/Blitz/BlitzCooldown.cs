namespace SelroTro.Domain.Blitz;

/// <summary>
/// The client side of the global-fetch cooldown: one instance per process. After a
/// 403/429 it waits the server's <c>Retry-After</c> (clamped to a sane floor and
/// ceiling); after three consecutive other failures (except an oversized body) it waits
/// <see cref="FailureStreakWait"/>; any success resets the streak. While cooling down
/// the CLI does no network at all — no bypassing the server limit, no hammering it.
/// </summary>
public sealed class BlitzCooldown
{
    public const int FailureStreakThreshold = 3;

    public static readonly TimeSpan DefaultRateLimitWait = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan MinRateLimitWait = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaxRateLimitWait = TimeSpan.FromMinutes(60);
    public static readonly TimeSpan FailureStreakWait = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Record and IsCoolingDown share the cooldown deadline and the streak, so both take this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _now;
    private DateTimeOffset? _until;
    private int _streak;

    public BlitzCooldown(Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsCoolingDown
    {
        get
        {
            lock (_gate)
            {
                // An expired deadline is left in place. It simply compares false from then on.
                return _until is { } u && _now() < u;
            }
        }
    }

    public void Record(BlitzTransportResult result)
    {
        lock (_gate)
        {
            switch (result)
            {
                case BlitzTransportResult.Success:
                    _streak = 0;
                    break;

                case BlitzTransportResult.Failure
                    {
                        // 403 is treated as rate limiting, the same as 429.
                        Kind: BlitzTransportFailureKind.Http,
                        Status: 429 or 403,
                    } f:
                    var wait = f.RetryAfter ?? DefaultRateLimitWait;
                    // Example: a missing Retry-After gives 10 min, and 2 h is cut to 60 min. A
                    // zero or negative wait from a past date rises to 30 s.
                    if (wait < MinRateLimitWait) wait = MinRateLimitWait;
                    if (wait > MaxRateLimitWait) wait = MaxRateLimitWait;
                    // This replaces any current deadline, even a later one.
                    _until = _now() + wait;
                    _streak = 0;
                    break;

                // TooLarge falls through every case, so it neither adds to the streak nor resets
                // it.
                case BlitzTransportResult.Failure
                    { Kind: not BlitzTransportFailureKind.TooLarge }:
                    _streak += 1;
                    // The third consecutive failure starts a 2-minute wait. The streak then
                    // restarts, so three more failures are needed to trigger the next wait.
                    if (_streak >= FailureStreakThreshold)
                    {
                        _until = _now() + FailureStreakWait;
                        _streak = 0;
                    }
                    break;

                // TooLarge is a content outcome, not a throttling signal: no cooldown.
            }
        }
    }
}
