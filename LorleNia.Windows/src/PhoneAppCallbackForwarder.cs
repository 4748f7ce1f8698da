namespace LorleNia.Windows;

/// <summary>
/// The transport's result for one forwarding attempt.
/// </summary>
public enum PhoneAppSendAttempt
{
    /// <summary>The running instance accepted the callback text. Terminal success.</summary>
    Delivered,

    /// <summary>A running instance was reached but refused the callback.</summary>
    Refused,

    /// <summary>Nothing listening yet.</summary>
    NoListener,

    /// <summary>Any other failure.</summary>
    Failed,
}

/// <summary>
/// The launch-time callback forwarder's outcome.
/// </summary>
public enum PhoneAppForwardOutcome
{
    /// <summary>The running instance accepted the callback.</summary>
    Delivered,

    /// <summary>The running instance exists but refused the callback.</summary>
    IncumbentRefused,

    /// <summary>
    /// The callback was not delivered within the attempt budget. The caller shows the application
    /// with <see cref="PhoneAppCallbackForwarder.NotDeliveredText"/>.
    /// </summary>
    NotDelivered,
}

/// <summary>
/// Forwards a launch-time callback to a running instance with a bounded number of attempts.
/// </summary>
public static class PhoneAppCallbackForwarder
{
    /// <summary>
    /// With a 1000 ms attempt timeout and a 400 ms delay, six attempts take at most about 6 × 1000
    /// + 5 × 400 = 8000 ms before the sender gives up.
    /// </summary>
    public const int MaxAttempts = 6;

    public const string NotDeliveredText = "LorleNia is already running but didn't receive the sign-in link. Open LorleNia and try the link again, or enter the code from the email on the Account page.";

    public static readonly TimeSpan AttemptTimeout = TimeSpan.FromMilliseconds(1000);

    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Tries <paramref name="send"/> up to <see cref="MaxAttempts"/> times, waiting
    /// <see cref="RetryDelay"/> between attempts, until one is delivered.
    /// </summary>
    public static PhoneAppForwardOutcome Forward(Func<TimeSpan, PhoneAppSendAttempt> send, Action<TimeSpan> wait)
    {
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(wait);

        // Refused and NoListener are retried like Failed, so this loop never returns
        // IncumbentRefused; only Delivered ends it early.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            PhoneAppSendAttempt result;
            try
            {
                result = send(AttemptTimeout);
            }
            catch (Exception)
            {
                // A throwing transport counts as one failed attempt and uses up part of the budget
                // instead of ending the launch.
                result = PhoneAppSendAttempt.Failed;
            }

            if (result == PhoneAppSendAttempt.Delivered)
                return PhoneAppForwardOutcome.Delivered;

            // No wait follows the last attempt, so a failed forward returns NotDelivered without a
            // trailing delay.
            if (attempt + 1 < MaxAttempts)
            {
                try
                {
                    wait(RetryDelay);
                }
                catch (Exception)
                {
                    // A failed wait only shortens the pause before the next attempt.
                }
            }
        }

        return PhoneAppForwardOutcome.NotDelivered;
    }
}
