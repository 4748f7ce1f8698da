/*
 * Immutable records that describe the host: the result of initialization with a problem message
 * for each area, whether host access is available and why, and a full status snapshot that
 * includes that access status.
 */
using System.Collections.Generic;
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public sealed record HostInitializeResult(
    bool Ready,
    string? IdentityProblem,
    string? LedgerProblem,
    string? JournalProblem,
    string? PresetAckProblem);

public sealed record HostAccessStatus(
    bool Available,
    HostAccessReason? Reason,
    ulong Revision,
    string Title,
    string Detail);

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record HostStatus(
    HostLifecycle Lifecycle,
    string Summary,
    IReadOnlyList<DeviceStatus> Devices,
    IReadOnlyList<IntentStatus> Intents,
    IReadOnlyList<string> UnresolvedMarkerIDs,
    IReadOnlyList<RuneLatchStatus> Latches,
    bool PhoneAccessActive,
    PairingStatus Pairing,
    HostAccessStatus HostAccess,
    PresetSyncStatus PresetSync,
    string? StoreProblem,
    bool HasUnconfirmedRuneChange);
