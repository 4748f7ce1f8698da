/*
 * Represents the outcome of an update download: a ready file path, a deferral, or a failure with
 * its kind and an optional retry delay.
 */
namespace SelroTro.Domain.Updates;

public abstract record UpdateDownloadResult
{
    /// <summary>
    /// The private constructor limits derivation to the three nested records.
    /// </summary>
    private UpdateDownloadResult() { }

    /// <summary>
    /// DeferredResult carries no data, so one shared instance serves every deferral.
    /// </summary>
    public static readonly UpdateDownloadResult Deferred = new DeferredResult();
    public static UpdateDownloadResult Ready(string path) => new ReadyResult(path);
    public static UpdateDownloadResult Failed(UpdateFailureKind kind, TimeSpan? retryAfter = null) =>
        new FailedResult(kind, retryAfter);

    public sealed record ReadyResult(string Path) : UpdateDownloadResult;
    public sealed record FailedResult(UpdateFailureKind Kind, TimeSpan? RetryAfter) : UpdateDownloadResult;
    public sealed record DeferredResult : UpdateDownloadResult;
}
