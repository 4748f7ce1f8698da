using System;

namespace SelroTro.Domain.Account;

/// <summary>
/// Who the server says this account is.
///
/// Both values are ours to keep: the id is the stable handle every later
/// request is judged by, and the email is what a person is shown.
/// Nothing here is a secret.
/// </summary>
public sealed record RcAccountIdentity(string Id, string Email)
{
    /// <summary>
    /// The one-character-plus-domain form, for places that name an account
    /// back to the person already verified with them.
    ///
    /// Shorter is not better here; <see cref="Email"/> is the full address.
    /// A masked value exists so a log or a screenshot is not an account
    /// disclosure, which is why <see cref="ToString"/> uses it.
    /// </summary>
    public string MaskedEmail
    {
        get
        {
            var at = Email.IndexOf('@', StringComparison.Ordinal);
            return at > 0 ? $"{Email[0]}•••{Email[at..]}" : "•••";
        }
    }

    /// <summary>
    /// Routes the record's text form through the mask so interpolating an identity never prints the
    /// full address.
    /// </summary>
    public override string ToString() => $"RcAccountIdentity({MaskedEmail})";
}
