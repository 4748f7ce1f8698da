/*
 * Result of a host access check, tagged with a generation. Granted adds a millisecond deadline;
 * Denied adds a reason.
 */
using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

public abstract record HostAccessDecision(long Generation)
{
    public sealed record Granted(long Generation, long DeadlineMs)
        : HostAccessDecision(Generation);

    public sealed record Denied(
        long Generation,
        HostAccessReason Reason
    ) : HostAccessDecision(Generation);
}
