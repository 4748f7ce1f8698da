namespace LorleNia.Windows.Shell;

public static class DraftTimerDisplay
{
    /// <summary>
    /// Upper bound for the server capture value; anything larger would make
    /// FromUnixTimeMilliseconds throw, so such values fall back to observedAt.
    /// </summary>
    private static readonly long MaxEpochMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    /// <summary>
    /// Turns the last poll's timer fields into the reading shown for the current
    /// instant. Nulls mean the poll did not report that field; `observedAt` is when
    /// that poll happened, `now` is the current instant.
    /// </summary>
    public static DraftTimerReading Compute(
        bool live,
        int? adjustedTimeLeftInPhaseMs,
        bool? isInfinite,
        long? internalNowInEpochMs,
        DateTimeOffset observedAt,
        DateTimeOffset now)
    {
        // No observation, not live, or an observation stamped after now: unknown
        // rather than a negative or made-up countdown.
        if (!live || observedAt == default || now == default || observedAt > now)
        {
            return DraftTimerReading.Unknown;
        }
        if (isInfinite == true)
        {
            // Untimed phase: no countdown to tick.
            return new DraftTimerReading(DraftTimerKind.Infinite);
        }
        // A missing or negative time-left cannot be counted down, so the reading stays unknown
        // instead of showing zero or expired.
        if (adjustedTimeLeftInPhaseMs is not { } timeLeftMs || timeLeftMs < 0)
        {
            return DraftTimerReading.Unknown;
        }

        // The poll anchor, preferring the server's own capture instant when it is a
        // positive, representable epoch that is neither after now nor later than our
        // own observation instant, so the countdown never ticks up.
        var anchor = observedAt;
        if (internalNowInEpochMs is > 0 and var captureMs && captureMs <= MaxEpochMs)
        {
            var serverAnchor = DateTimeOffset.FromUnixTimeMilliseconds(captureMs);
            // Only an earlier server instant replaces the anchor, which can only lengthen elapsed
            // time; the countdown therefore never jumps upward between frames.
            if (serverAnchor <= now && serverAnchor < anchor)
            {
                anchor = serverAnchor;
            }
        }

        // Remaining time is the reported time left minus what has elapsed since the anchor.
        var elapsedSeconds = (now - anchor).TotalSeconds;
        // Example: 30000 ms reported, 4.3 s elapsed since the anchor gives 25.7 s remaining, shown
        // as 25 after flooring.
        var remainingSeconds = timeLeftMs / 1000.0 - elapsedSeconds;
        if (remainingSeconds <= 0)
        {
            // Past its deadline and waiting for the next poll's value.
            return new DraftTimerReading(DraftTimerKind.Expired);
        }
        // Floor rather than round, so the display reaches 0 only once the deadline has actually
        // passed; fractions below one second show as 0 while still running.
        return new DraftTimerReading(DraftTimerKind.Running, (int)Math.Floor(remainingSeconds));
    }
}
