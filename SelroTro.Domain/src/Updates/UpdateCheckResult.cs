/*
 * Represents the outcome of one update check as a closed set: up to date, an available candidate,
 * or a failure with its kind and an optional retry delay.
 */
namespace SelroTro.Domain.Updates;

public abstract record UpdateCheckResult
{
    /// <summary>
    /// The private constructor limits derivation to the nested records below.
    /// </summary>
    private UpdateCheckResult() { }

    public static readonly UpdateCheckResult UpToDate = new UpToDateResult();
    public static UpdateCheckResult Available(UpdateCandidate candidate) => new AvailableResult(candidate);
    public static UpdateCheckResult Failed(UpdateFailureKind kind, TimeSpan? retryAfter = null) =>
        new FailedResult(kind, retryAfter);

    public sealed record UpToDateResult : UpdateCheckResult;
    public sealed record AvailableResult(UpdateCandidate Candidate) : UpdateCheckResult;
    public sealed record FailedResult(UpdateFailureKind Kind, TimeSpan? RetryAfter) : UpdateCheckResult;
}
