namespace SelroTro.Domain.Account;

// A grant is one of exactly three fixed shapes; omitted, unspecified and extra
// fields cannot be represented, so no runtime exhaustiveness is needed.
public abstract record RcGrant
{
    /// <summary>
    /// The private constructor means only the three nested records can derive from RcGrant.
    /// </summary>
    private RcGrant() { }

    /// <summary>
    /// Prints only the case name, so codes, verifiers and tokens never reach logs through ToString.
    /// </summary>
    public sealed override string ToString() => "RcGrant." + GetType().Name;

    public sealed record EmailCode(string FlowId, string Code, string Verifier) : RcGrant;
    public sealed record EmailLink(string FlowId, string LinkToken, string Verifier) : RcGrant;
    public sealed record Refresh(string RefreshToken) : RcGrant;
}
