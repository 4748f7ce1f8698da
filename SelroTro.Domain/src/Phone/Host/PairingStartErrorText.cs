namespace SelroTro.Domain.Phone.Host;

/// <summary>
/// Host-owned descriptions for failures to start pairing. The local UI renders
/// these, so no phone-visible prose or raw reason codes are needed.
/// </summary>
public static class PairingStartErrorText
{
    /// <summary>
    /// Every error value maps to the same sentence; the argument is never read, so new error cases
    /// need no change here.
    /// </summary>
    public static string Description(PairingStartError error) =>
        "This PC isn't ready to accept iPhone connections yet. Try again in a moment.";
}
