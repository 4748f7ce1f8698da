/*
 * Phone app forward outcomes, launch kinds and send attempts, each with a fixed value.
 */
namespace LorleNia.Windows;

public enum PhoneAppForwardOutcome
{
    Delivered = 0,
    NotDelivered = 1,
}

public enum PhoneAppLaunchKind
{
    Ordinary = 0,
    ShowOnly = 1,
    Callback = 2,
}

/// <summary>
/// Same members and values as AccountActivationSendResult.
/// </summary>
public enum PhoneAppSendAttempt
{
    Delivered = 0,
    Refused = 1,
    NoListener = 2,
    Failed = 3,
}
