namespace SelroTro.Domain.Account;

/// <summary>
/// What the server answered when a sign-in flow was opened.
///
/// The text form carries the wait lengths only; the flow id stays out of it.
/// </summary>
public sealed record RcStartedFlow(string FlowId, int ExpiresIn, int ResendAfter)
{
    /// <summary>
    /// Replaces the generated record text form, which would print every positional member, FlowId
    /// included.
    /// </summary>
    public override string ToString() =>
        $"RcStartedFlow(expiresIn: {ExpiresIn}, resendAfter: {ResendAfter})";
}
