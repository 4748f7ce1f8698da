/*
 * Holds the phone host's tuning settings with defaults: token timing, operation and session
 * limits, command rate, poll and heartbeat intervals, and supported queue IDs. Values are set
 * through init. Validated returns a copy with most timing fields clamped into fixed ranges and the
 * host name cut to a grapheme prefix. PerDeviceOperationLimit, HostOperationLimit,
 * CommandsPerSecond, the session limits, MaxPairingFailures, DraftHeartbeatMs and IdleHeartbeatMs
 * pass through Validated unchanged.
 */
namespace SelroTro.Domain.Phone.Host;

using SelroTro.Domain.Phone.Protocol;

public sealed record HostConfiguration
{
    /// <summary>
    /// One set shared as the default by every instance that does not override SupportedQueueIDs.
    /// </summary>
    private static readonly IReadOnlySet<int> DefaultQueues = new HashSet<int> { 400, 420, 440 };

    /// <summary>
    /// A null host name throws here; its length is not limited until Validated runs.
    /// </summary>
    public HostConfiguration(string hostName)
    {
        ArgumentNullException.ThrowIfNull(hostName);
        HostName = hostName;
    }

    public string HostName { get; init; }
    public int TokenLifetimeMs { get; init; } = 2_000;
    public int TokenRenewBeforeMs { get; init; } = 1_000;
    public int TokenSafetyMarginMs { get; init; } = 300;
    public int MinimumTokenMs { get; init; } = 250;
    public int PerDeviceOperationLimit { get; init; } = 256;
    public int HostOperationLimit { get; init; } = 1_024;
    public int SettledRetentionMs { get; init; } = 32_000;
    public int CommandsPerSecond { get; init; } = 8;
    public int MaxSessions { get; init; } = 16;
    public int MaxSessionsPerDevice { get; init; } = 2;
    public int MaxPairingFailures { get; init; } = 5;
    public IReadOnlySet<int> SupportedQueueIDs { get; init; } = DefaultQueues;
    public int ActivePollMs { get; init; } = 300;
    public int DraftPollMs { get; init; } = 500;
    public int IdlePollMs { get; init; } = 2_000;
    public int AbsentPollMs { get; init; } = 5_000;
    public int DraftHeartbeatMs { get; init; } = 1_000;
    public int IdleHeartbeatMs { get; init; } = 5_000;
    public int QuietIdleHeartbeatMs { get; init; } = 30_000;
    public int MaxAuthorizingReadAgeMs { get; init; } = 1_500;
    public int CandidateTimeoutMs { get; init; } = 20_000;
    public int CommandsInFlightPerSession { get; init; } = 4;

    public HostConfiguration Validated()
    {
        // The lifetime is clamped first because later bounds depend on it. For example, a lifetime
        // of 20_000 becomes 10_000, so a TokenRenewBeforeMs of 15_000 also becomes 10_000. With
        // the default 2_000 lifetime, a SettledRetentionMs of 500 is raised to 2_000.
        var tokenLifetime = Clamp(TokenLifetimeMs, 1, 10_000);
        // The with expression copies the record, so fields not listed keep their values. The queue
        // IDs are rebuilt into a new HashSet, which detaches the result from whatever set the
        // caller supplied.
        return this with
        {
            HostName = ProtocolText.PrefixGraphemes(HostName, PairingPayload.MaxHostNameLength),
            TokenLifetimeMs = tokenLifetime,
            TokenRenewBeforeMs = Clamp(TokenRenewBeforeMs, 0, tokenLifetime),
            TokenSafetyMarginMs = Clamp(TokenSafetyMarginMs, 0, 600_000),
            MinimumTokenMs = Clamp(MinimumTokenMs, 1, tokenLifetime),
            SettledRetentionMs = Clamp(SettledRetentionMs, tokenLifetime, 600_000),
            ActivePollMs = Clamp(ActivePollMs, 50, WireLimits.MaxPollIntervalMs),
            DraftPollMs = Clamp(DraftPollMs, 50, WireLimits.MaxPollIntervalMs),
            IdlePollMs = Clamp(IdlePollMs, 50, WireLimits.MaxPollIntervalMs),
            AbsentPollMs = Clamp(AbsentPollMs, 50, WireLimits.MaxPollIntervalMs),
            QuietIdleHeartbeatMs = Clamp(QuietIdleHeartbeatMs, 1, WireFeature.QuietIdleMaxHeartbeatMs),
            MaxAuthorizingReadAgeMs = Clamp(MaxAuthorizingReadAgeMs, 50, 10_000),
            CandidateTimeoutMs = Clamp(CandidateTimeoutMs, 100, 60_000),
            CommandsInFlightPerSession = Clamp(CommandsInFlightPerSession, 1, WireLimits.MaxCommandsInFlightPerSession),
            SupportedQueueIDs = new HashSet<int>(SupportedQueueIDs)
        };
    }

    /// <summary>
    /// The lower bound is applied first, then the upper. For example, Clamp(0, 1, 10_000) gives 1
    /// and Clamp(12_000, 1, 10_000) gives 10_000.
    /// </summary>
    private static int Clamp(int value, int min, int max) =>
        Math.Min(Math.Max(value, min), max);
}
