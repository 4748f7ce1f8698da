/*
 * Defines the result types for applying a rune page. RuneApplyFailure is a kind plus an optional
 * message. RuneApplyTicket ties an id and puuid to an intent. RuneApplyOutcome is a closed set:
 * created, updated, refused or failed.
 */
namespace SelroTro.Domain.PublicActions;

public sealed record RuneApplyFailure(RuneFailureKind Kind, string? Message = null)
{
    /// <summary>
    /// These shared instances carry no message. Records compare by value, so a new instance with
    /// the same kind is still equal to them.
    /// </summary>
    public static readonly RuneApplyFailure CreationOutcomeUnknown = new(RuneFailureKind.CreationOutcomeUnknown);
    public static readonly RuneApplyFailure PageNameFinalizationFailed = new(RuneFailureKind.PageNameFinalizationFailed);
    public static readonly RuneApplyFailure PageReadBackMismatch = new(RuneFailureKind.PageReadBackMismatch);
    public static readonly RuneApplyFailure CurrentSelectionMismatch = new(RuneFailureKind.CurrentSelectionMismatch);
    public static RuneApplyFailure ClientMessage(string message) => new(RuneFailureKind.ClientMessage, message);
}

public sealed class RuneApplyTicket
{
    /// <summary>
    /// The internal constructor and members mean only this assembly can issue a ticket or read its
    /// id and puuid.
    /// </summary>
    internal RuneApplyTicket(Guid id, string puuid, RuneApplyIntent intent) { Id = id; Puuid = puuid; Intent = intent; }
    internal Guid Id { get; }
    internal string Puuid { get; }
    public RuneApplyIntent Intent { get; }
}

public abstract record RuneApplyOutcome
{
    /// <summary>
    /// The private constructor means only the four nested records can derive from RuneApplyOutcome.
    /// </summary>
    private RuneApplyOutcome() { }

    public sealed record Created(int PageId) : RuneApplyOutcome;
    public sealed record Updated(int PageId) : RuneApplyOutcome;
    public sealed record Refused(RuneRefusalReason Reason) : RuneApplyOutcome;
    public sealed record Failed(RuneApplyFailure Failure) : RuneApplyOutcome;
}
