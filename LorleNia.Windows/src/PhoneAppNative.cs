using LorleNia.Windows.Phone.Activation;

namespace LorleNia.Windows;

/// <summary>
/// Default OS-backed collaborators for forwarding a launch-time callback to a running instance.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class PhoneAppNative
{
    /// <summary>
    /// Forwards a callback to a running LorleNia: up to
    /// <see cref="PhoneAppCallbackForwarder.MaxAttempts"/> attempts, each bounded by
    /// <see cref="PhoneAppCallbackForwarder.AttemptTimeout"/>, a
    /// <see cref="PhoneAppCallbackForwarder.RetryDelay"/> apart.
    /// </summary>
    public static PhoneAppForwardOutcome ForwardCallback(AccountActivation activation)
        => PhoneAppCallbackForwarder.Forward(timeout => MapAttempt(
                AccountActivationPipeClient.TrySend(activation, timeout)),
            delay => System.Threading.Thread.Sleep(delay));

    /// <summary>
    /// Every send result not named here, including any added later, maps to Failed, which the
    /// forwarder retries like a missing listener.
    /// </summary>
    private static PhoneAppSendAttempt MapAttempt(AccountActivationSendResult result) => result switch
    {
        AccountActivationSendResult.Delivered => PhoneAppSendAttempt.Delivered,
        AccountActivationSendResult.Refused => PhoneAppSendAttempt.Refused,
        AccountActivationSendResult.NoListener => PhoneAppSendAttempt.NoListener,
        _ => PhoneAppSendAttempt.Failed,
    };
}
