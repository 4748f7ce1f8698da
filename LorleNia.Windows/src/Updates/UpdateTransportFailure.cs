/*
 * Carries an update transfer failure's kind, an optional retry delay and a deferral flag, thrown
 * inside UpdateTransportException.
 */
using SelroTro.Domain.Updates;

namespace LorleNia.Windows.Updates;

public sealed record UpdateTransportFailure(
    UpdateFailureKind Kind,
    TimeSpan? RetryAfter = null,
    bool Deferred = false);

public sealed class UpdateTransportException(UpdateTransportFailure failure)
    : Exception($"Update transfer failed: {failure.Kind}")
{
    public UpdateTransportFailure Failure { get; } = failure;
}
