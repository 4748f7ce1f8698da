namespace SelroTro.Domain.Account;

/// <summary>
/// An in-flight email-code flow: the <c>email</c> the window holds between passes, the
/// flow id the code endpoints dispatch on, and the two deadlines the pending countdown
/// runs against. Its text form shows only the deadlines, never the email or the flow id.
/// </summary>
public sealed record RcPendingFlow(string Email, string FlowId, long ExpiresAtMs, long ResendAtMs)
{
    /// <summary>
    /// Overridden so logs and debugger output show only the two deadlines; the record's generated
    /// form would print Email and FlowId as well.
    /// </summary>
    public override string ToString() =>
        "RcPendingFlow(expiresAt: " + ExpiresAtMs.ToString() + ", resendAt: " + ResendAtMs.ToString() + ")";
}
