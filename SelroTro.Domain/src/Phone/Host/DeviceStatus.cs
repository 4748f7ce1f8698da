using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Host-owned status for one paired iPhone, including the current-account
/// execution boundary.
/// </summary>
public sealed record DeviceStatus(
    string DeviceID,
    string Name,
    DateTimeOffset PairedAt,
    bool Connected,
    bool AllowedForCurrentAccount,
    bool RemovalPending = false);
