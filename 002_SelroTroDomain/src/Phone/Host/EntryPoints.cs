namespace SelroTro.Domain.Phone.Host;

/// <summary>Caller-side vocabulary: the three shapes, split by how they fail.</summary>
public abstract record WriteResponse
{
    /// <summary>MO-3/4 step 9 — the client applied the LCU's verdict.</summary>
    public sealed record Accepted(long? CreatedID = null) : WriteResponse;

    /// <summary>MO-3/4 step 9 — authoritative: the LCU was reachable and said no.</summary>
    public sealed record Refused(int Status, string Message) : WriteResponse;

    /// <summary>MO-3/4 error 3001 — the call did not complete (DESIGN_85 requirement 2/8).</summary>
    public sealed record Lost(string Detail) : WriteResponse;

    /// <summary>
    /// The private constructor keeps the set of responses closed: only the nested Accepted, Refused
    /// and Lost records can derive, so a switch over those three covers every case.
    /// </summary>
    private WriteResponse() { }
}

/// <summary>
/// THE REQUEST ACCOUNT — the fact <c>PF-W2</c> exists to prove, slotted exactly where
/// <see cref="Semantics.AttemptClause.Attempted"/> sits in the MO-1 account. A write either
/// never reached the boundary or did, and if it did there's a response. These were never the
/// same case (decision-94's erratum records the collapse that needed two unanswered doors).
/// </summary>
public abstract record WriteAttempt
{
    /// <summary>The host processor refused before sending (DESIGN_85 requirement 9).</summary>
    public sealed record NotSubmitted(
        SelroTro.Domain.Phone.Protocol.RefusalCode Code,
        string Message) : WriteAttempt;

    /// <summary>Submitted; `Response` is how the call ended.</summary>
    public sealed record Sent(WriteResponse Response) : WriteAttempt;

    /// <summary>
    /// Private so NotSubmitted and Sent stay the only attempts; code reading one can rely on a
    /// write having either never left the host or ended in exactly one response.
    /// </summary>
    private WriteAttempt() { }
}
