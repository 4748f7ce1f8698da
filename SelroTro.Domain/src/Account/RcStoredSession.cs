namespace SelroTro.Domain.Account;


/// <summary>A refresh token bound to the account it was issued for.</summary>
public sealed record RcStoredSession(string Environment, RcAccountIdentity Account, string RefreshToken)
{
    /// <summary>
    /// Leaves RefreshToken out so logging a session never prints the token.
    /// </summary>
    public override string ToString() => $"RcStoredSession({Environment}, {Account})";
}
