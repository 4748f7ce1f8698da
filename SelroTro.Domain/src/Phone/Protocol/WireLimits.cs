namespace SelroTro.Domain.Phone.Protocol;

/// <summary>
/// Numeric bounds enforced at both decoding and use.
/// </summary>
public static class WireLimits
{
    // Wall-clock observations: evidence, not an authority for transition changes.
    public const int MaxObservationAgeMs = 600_000;
    public const int MaxPollIntervalMs = 60_000;
    public const int MaxPhaseMs = 600_000;
    public const int MaxAuthorizationMs = 10_000;
    public const int MaxOneWayMs = 5_000;

    // Backpressure accounting.
    public const int MaxQueuedFrames = 64;
    public const int MaxPendingSendBytes = 524_288;
    public const int MaxCommandsInFlightPerSession = 4;

    /// <summary>
    /// Both ends are inclusive, and negatives always fail, so a zero duration is valid.
    /// </summary>
    public static bool IsValid(long value, long max)
    {
        return value >= 0 && value <= max;
    }
}
