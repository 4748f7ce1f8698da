namespace SelroTro.Domain.Account;

/// <summary>
/// The answer to a finished sign-in: a short-lived token for every API
/// request, paired with the credential that renews it.
///
/// Both tokens are secrets. Keep them in protected storage and never log
/// a value.
/// </summary>
public sealed record RcTokenGrant(
    string AccessToken,
    int ExpiresIn,
    string RefreshToken,
    RcAccountIdentity Account)
{
    /// <summary>
    /// Replacing the generated text form keeps both tokens out of logs; the account prints masked
    /// through its own text form.
    /// </summary>
    public override string ToString() => $"RcTokenGrant({Account}, expiresIn: {ExpiresIn})";
}
