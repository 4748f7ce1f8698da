/*
 * Defines two immutable wire records, host access and paid access. Each is built through static
 * factories that keep its rules, written by ToJson, and read by FromJson. FromJson checks the key
 * set, reads every field through WireRead, then rejects the result unless IsConsistent holds. The
 * host decoder demands exactly its four keys. The paid decoder only rejects unknown keys and
 * leaves absent ones to the WireRead readers. Both reject any version other than CurrentVersion.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SelroTro.Domain.Phone.Protocol;

/// <summary>Host access as carried on the wire. Decoding fails on unknown, missing or inconsistent fields.</summary>
public sealed partial record HostAccessState
{
    public const long CurrentVersion = 1;

    /// <summary>
    /// Decoding requires the incoming key set to equal this set exactly. The comparison is ordinal,
    /// so a key differing only in case counts as unknown.
    /// </summary>
    private static readonly HashSet<string> AllNames = new(StringComparer.Ordinal)
    {
        "version", "revision", "state", "reason",
    };

    private HostAccessState(long version, ulong revision, HostAccessAvailability state, HostAccessReason? reason)
    {
        Version = version;
        Revision = revision;
        State = state;
        Reason = reason;
    }

    public long Version { get; }

    public ulong Revision { get; }

    public HostAccessAvailability State { get; }

    public HostAccessReason? Reason { get; }

    /// <summary>Revision 0 is the unset marker and is never minted.</summary>
    public static HostAccessState Available(ulong revision)
        => new(CurrentVersion, System.Math.Max(revision, 1UL), HostAccessAvailability.Available, null);

    /// <summary>
    /// The revision is clamped like Available's, so Locked(0, r) carries revision 1. The
    /// non-nullable reason keeps the locked state consistent.
    /// </summary>
    public static HostAccessState Locked(ulong revision, HostAccessReason reason)
        => new(CurrentVersion, System.Math.Max(revision, 1UL), HostAccessAvailability.Locked, reason);

    internal JObject ToJson()
    {
        var json = new JObject()
            .Int("version", Version).UInt("revision", Revision)
            .Enum("state", State);
        // The reason key is written even when there is no reason, as an explicit null. FromJson's
        // SetEquals check would reject a payload that omitted it.
        return Reason is { } reason ? json.Enum("reason", reason) : json.Null("reason");
    }

    internal static HostAccessState FromJson(JsonElement e)
    {
        WireRead.Object(e);
        // A payload with an extra key fails here, and so does one missing a key. For example, an
        // available state sent without "reason" is rejected.
        if (!WireRead.Keys(e).SetEquals(AllNames))
        {
            throw new WireDecodeFailure("Unknown or missing host access field");
        }
        var state = new HostAccessState(
            WireRead.Int(e, "version"),
            WireRead.UInt(e, "revision"),
            WireRead.Enum<HostAccessAvailability>(e, "state"),
            WireRead.OptEnum<HostAccessReason>(e, "reason"));
        // Field-level reads can succeed yet still fail here. Examples are revision 0, a locked
        // state without a reason, or an available state with one.
        return state.IsConsistent ? state : throw new WireDecodeFailure("Inconsistent host access state");
    }
}

/// <summary>Paid access as carried on the wire: granted with a bounded lease, or locked with a reason.
/// <c>simulated=true</c> marks store-free access.</summary>
public sealed partial record PaidAccessState
{
    public const long CurrentVersion = 1;

    /// <summary>Upper bound for a granted lease, in milliseconds.</summary>
    public const long MaxLeaseMs = 120_000;

    /// <summary>
    /// Unlike the host set, this is only checked as a superset of the incoming keys.
    /// </summary>
    private static readonly HashSet<string> AllNames = new(StringComparer.Ordinal)
    {
        "version", "simulated", "revision", "status", "leaseMs", "reason",
    };

    private PaidAccessState(
        long version,
        bool simulated,
        ulong revision,
        PaidAccessStatus status,
        long? leaseMs,
        PaidAccessReason? reason)
    {
        Version = version;
        Simulated = simulated;
        Revision = revision;
        Status = status;
        LeaseMs = leaseMs;
        Reason = reason;
    }

    public long Version { get; }

    public bool Simulated { get; }

    public ulong Revision { get; }

    public PaidAccessStatus Status { get; }

    public long? LeaseMs { get; }

    public PaidAccessReason? Reason { get; }

    /// <summary>
    /// The lease is clamped into 1..MaxLeaseMs, so 0 becomes 1 and 500000 becomes 120000, and the
    /// result always passes IsConsistent. The revision is passed through unchanged, and both
    /// factories set simulated to true.
    /// </summary>
    public static PaidAccessState Granted(ulong revision, long leaseMs)
        => new(CurrentVersion, true, revision, PaidAccessStatus.Granted, System.Math.Clamp(leaseMs, 1, MaxLeaseMs), null);

    public static PaidAccessState Locked(ulong revision, PaidAccessReason reason)
        => new(CurrentVersion, true, revision, PaidAccessStatus.Locked, null, reason);

    /// <summary>
    /// Lease and reason go through the optional writers because each is null in one of the two
    /// statuses.
    /// </summary>
    internal JObject ToJson() => new JObject()
        .Int("version", Version).Bool("simulated", Simulated).UInt("revision", Revision)
        .Enum("status", Status).OptInt("leaseMs", LeaseMs).OptEnum("reason", Reason);

    internal static PaidAccessState FromJson(JsonElement e)
    {
        WireRead.Object(e);
        // Missing keys are allowed here. Only a name outside AllNames fails at this step.
        if (!WireRead.Keys(e).IsSubsetOf(AllNames))
        {
            throw new WireDecodeFailure("Unknown paid access field");
        }
        var state = new PaidAccessState(
            WireRead.Int(e, "version"),
            WireRead.Bool(e, "simulated"),
            WireRead.UInt(e, "revision"),
            WireRead.Enum<PaidAccessStatus>(e, "status"),
            WireRead.OptInt(e, "leaseMs"),
            WireRead.OptEnum<PaidAccessReason>(e, "reason"));
        // For example, a granted state with leaseMs 0 or 200000, or one carrying a reason, is
        // rejected even though every field read succeeded.
        return state.IsConsistent ? state : throw new WireDecodeFailure("Inconsistent paid access state");
    }
}

public sealed partial record HostAccessState
{
    /// <summary>A known version, a minted revision, and a reason exactly when locked.</summary>
    internal bool IsConsistent =>
        Version == CurrentVersion
        && Revision >= 1
        && (State == HostAccessAvailability.Locked) == (Reason is not null);
}

public sealed partial record PaidAccessState
{
    /// <summary>A known version; a granted state carries a bounded lease and no reason, a locked one a
    /// reason and no lease.</summary>
    internal bool IsConsistent =>
        Version == CurrentVersion
        && (Status == PaidAccessStatus.Granted
            ? LeaseMs is >= 1 and <= MaxLeaseMs && Reason is null
            : LeaseMs is null && Reason is not null);
}
