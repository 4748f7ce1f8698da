namespace SelroTro.Domain.Account;

/// <summary>
/// Fail-closed gate for phone entitlement restore after sign-out. A positive GrantDeadlineMs from
/// signOut stalls granted until a terminal/indeterminate signOut observation; on timeout the consumer clears to revoked.
/// </summary>
public sealed partial record RcPhoneAccessFence(long Serial, long? GrantDeadlineMs)
{
    /// <summary>
    /// Serial -1 with no deadline marks the gate as never opened and holding no pending grant.
    /// </summary>
    public static readonly RcPhoneAccessFence Closed = new RcPhoneAccessFence(-1, null);
}
