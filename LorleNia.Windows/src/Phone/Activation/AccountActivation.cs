/*
 * Represents an activation as one of two shapes: a shared Show instance, or a Callback that
 * carries the raw text. The constructor is private, so a Callback can only come from TryCallback,
 * and only for text that RcCallback.TryParse accepted.
 */
using SelroTro.Domain.Account;

namespace LorleNia.Windows.Phone.Activation;

/// <summary>
/// A cold or forwarded account activation. Non-account arguments are deliberately ignored.
/// </summary>
public sealed class AccountActivation
{
    public static AccountActivation Show { get; } = new AccountActivation(AccountActivationKind.Show, null);

    private AccountActivation(AccountActivationKind kind, string callbackText)
    {
        Kind = kind;
        CallbackText = callbackText;
    }

    public AccountActivationKind Kind { get; }

    public string CallbackText { get; }

    public static AccountActivation TryCallback(string text)
    {
        RcCallback callback = RcCallback.TryParse(text);
        // A failed parse yields null rather than falling back to Show, so each caller chooses its
        // own fallback.
        return callback is null ? null : new AccountActivation(AccountActivationKind.Callback, text);
    }

    public override string ToString() => nameof(AccountActivation) + "." + Kind;
}
