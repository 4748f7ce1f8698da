/*
 * Immutable record of a subscription's status, paid-through value and end-of-period cancellation
 * flag.
 */
namespace SelroTro.Domain.Account;

public sealed record RcSubscription(RcSubscriptionStatus Status, long? PaidThrough, bool CancelAtPeriodEnd);
