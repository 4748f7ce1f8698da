namespace SelroTro.Domain.Phone.Host;

/// <summary>Caller-side vocabulary: the three shapes, split by how they fail.</summary>
public abstract record WriteResponse
{
    /// <summary>The client applied the LCU's verdict.</summary>
    public sealed record Accepted(long? CreatedID = null) : WriteResponse;

    /// <summary>Authoritative: the LCU was reachable and said no.</summary>
    public sealed record Refused(int Status, string Message) : WriteResponse;

    /// <summary>The call did not complete.</summary>
    public sealed record Lost(string Detail) : WriteResponse;

    /// <summary>
    /// The private constructor keeps the set of responses closed: only the nested Accepted, Refused
    /// and Lost records can derive, so a switch over those three covers every case.
    /// </summary>
    private WriteResponse() { }
}

/// <summary>
/// THE REQUEST ACCOUNT — a write either never reached the boundary or did, and if it did
/// there's a response. These were never the same case.
/// </summary>
public abstract record WriteAttempt
{
    /// <summary>The host processor refused before sending.</summary>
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
