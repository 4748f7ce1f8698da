namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Host-owned account latch status. PageID supplies useful page context when it is
/// known without becoming a foreign DbState dependency from this domain type.
/// </summary>
public sealed record RuneLatchStatus(
    string AccountKey,
    string Reason,
    long? PageID,
    bool IsCurrentAccount);
