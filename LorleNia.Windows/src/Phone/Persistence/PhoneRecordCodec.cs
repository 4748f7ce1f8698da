using System.IO.Compression;
using SelroTro.Domain.Phone.Host;

namespace LorleNia.Windows.Phone.Persistence;

/// <summary>Fail-closed result for a point-in-time decode of one phone host-message record.</summary>
/// <typeparam name="T">The accepted host-message value.</typeparam>
/// <param name="Error">The closed reason the record could not be accepted. None means success.</param>
/// <param name="Value">The decoded value on success; null on any failure.</param>
public readonly record struct PhoneRecordResult<T>(PhoneRecordError Error, T? Value) where T : class
{
    /// <summary>
    /// Whether this result holds an accepted host message. A null value alongside a success code also yields
    /// false so the negative branch is always usable.
    /// </summary>
    public bool IsOk => Error == PhoneRecordError.None && Value is not null;

    /// <summary>A success carrying one accepted host-message record.</summary>
    /// <param name="value">The fully validated host message.</param>
    internal static PhoneRecordResult<T> Ok(T value) =>
        new(PhoneRecordError.None, value);

    /// <summary>A fail-closed rejection carrying only the bounded reason.</summary>
    /// <param name="error">The specific unacceptable condition.</param>
    internal static PhoneRecordResult<T> Fail(PhoneRecordError error) =>
        new(error, null);
}

/// <summary>
/// Thrown when a host-message record cannot be encoded. Its message carries only the closed error code: no
/// envelope fields, chart bytes, or file paths reach the exception payload.
/// </summary>
public sealed class PhoneRecordCodecException : Exception
{
    /// <summary>The closed, content-free bucket describing why encoding was refused.</summary>
    public PhoneRecordError Error { get; }

    /// <summary>
    /// Only the error enum value reaches the message text, so the exception can be logged or shown
    /// without exposing record contents. Error keeps the same value for callers that branch on the
    /// reason instead of parsing the message.
    /// </summary>
    public PhoneRecordCodecException(PhoneRecordError error)
        : base($"The phone host record could not be encoded ({error}).") =>
        Error = error;
}

/// <summary>A host-recorded acknowledgement of one checked copy operation.</summary>
/// <param name="OperationID">The accepted copy operation identifier, without paths or title content.</param>
/// <param name="UserCheckedLeagueAt">
/// The exact timestamp supplied when the source phone marked the operation checked; it is not a system clock read.
/// </param>
/// <param name="RecordedAt">The exact timestamp supplied when the host recorded the acknowledgement.</param>
public sealed record PhoneJournalAcknowledgement(
    string OperationID,
    DateTimeOffset UserCheckedLeagueAt,
    DateTimeOffset RecordedAt);

/// <param name="BackupRecordName">The host's own deterministic backup record name, never a path or title content.</param>
/// <param name="UserCheckedLeagueAt">The exact timestamp supplied when the source phone marked recovery checked.</param>
/// <param name="RecordedAt">The exact timestamp supplied when the host recorded the acknowledgement.</param>
public sealed record PhoneJournalRecoveryAcknowledgement(
    string BackupRecordName,
    DateTimeOffset UserCheckedLeagueAt,
    DateTimeOffset RecordedAt);

/// <summary>
/// A phone host-message record's accepted contents: any still-unresolved live-write handoffs, any
/// acknowledgement operations, and at most one host-recorded recovery acknowledgement.
/// </summary>
public sealed record PhoneJournalRecord(
    IReadOnlyList<LiveWriteMarker> Pending,
    IReadOnlyList<PhoneJournalAcknowledgement> Acknowledgements)
{
    /// <summary>A fresh record with no pending handoff and no acknowledgements.</summary>
    public static PhoneJournalRecord Empty { get; } =
        new([], []);

    /// <summary>
    /// Kept as an init property outside the positional parameters, so Empty and any other
    /// two-argument construction leave it null, meaning no recovery backup has been acknowledged.
    /// Because it is not a constructor parameter, positional deconstruction does not yield it; set
    /// it with an object initializer or a with-expression. It still takes part in record equality,
    /// so two records with the same lists but different recovery acknowledgements compare unequal.
    /// </summary>
    public PhoneJournalRecoveryAcknowledgement? RecoveryAcknowledgement { get; init; }
}
