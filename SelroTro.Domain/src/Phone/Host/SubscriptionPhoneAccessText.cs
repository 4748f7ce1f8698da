using SelroTro.Domain.Phone.Protocol;

namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Desktop-owned wording for the one centralized iPhone subscription gate. Single
/// owner for the title, per-reason body, and the desktop lock detail.
/// </summary>
public static class SubscriptionPhoneAccessText
{
    /// <summary>
    /// This title is fixed text and takes no reason, so it reads the same for every gate state.
    /// </summary>
    public const string Title = "iPhone subscription";

    /// <summary>Update remediation; also the body for any unlisted reason.</summary>
    public const string UpdateRequiredReason =
        "Update LorleNia on your iPhone to use iPhone features with this PC.";

    /// <summary>
    /// Returns the per-reason body; each body is one full sentence, which LockDetail relies on when
    /// it appends more text after it.
    /// </summary>
    public static string Reason(HostAccessReason reason)
    {
        // The discard arm sends any reason not listed, including values added later to
        // HostAccessReason, to the update wording rather than throwing.
        return reason switch
        {
            HostAccessReason.Checking => "Checking your iPhone subscription on this PC…",
            HostAccessReason.SignedOut => "Sign in to LorleNia on this PC to use iPhone features.",
            HostAccessReason.NotSubscribed =>
                "iPhone features need an active LorleNia iPhone subscription. Manage it in LorleNia on this PC.",
            HostAccessReason.Expired =>
                "Your iPhone subscription has ended or needs to be confirmed again. This PC checks again on its own.",
            HostAccessReason.Unavailable =>
                "This PC couldn't confirm your iPhone subscription right now. It retries on its own.",
            _ => UpdateRequiredReason
        };
    }

    /// <summary>Desktop lock detail for a subscription-blocked attempt.</summary>
    public static string LockDetail(HostAccessReason reason) =>
        "iPhone subscription: " + Reason(reason) + " Allowing this iPhone on this PC doesn't unlock it.";
}
