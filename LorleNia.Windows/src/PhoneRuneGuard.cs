namespace LorleNia.Windows;

/// <summary>
/// Projects the app availability status onto the phone's availability: Disabled when the status
/// is disabled, Available otherwise.
/// </summary>
public static class PhoneAppAvailabilityMap
{
    public static LorleNia.Windows.Phone.Runtime.PhoneAppAvailability From(
        SelroTro.Domain.Availability.AppAvailability.Status status)
        => status is SelroTro.Domain.Availability.AppAvailability.Status.DisabledStatus
            ? LorleNia.Windows.Phone.Runtime.PhoneAppAvailability.Disabled
            : LorleNia.Windows.Phone.Runtime.PhoneAppAvailability.Available;
}

/// <summary>
/// Evaluates the rune-change guard, failing closed when the guard cannot be read.
/// </summary>
public static class PhoneAppRuneGuard
{
    /// <summary>
    /// With a runtime guard, its value (true when it throws); without one, the saved opt-in value.
    /// </summary>
    public static bool Evaluate(Func<bool>? runtimeGuard, bool savedOptIn)
        => runtimeGuard is null ? savedOptIn : ReadGuardFailClosed(runtimeGuard);

    /// <summary>
    /// Fail closed: a guard that throws counts as an unconfirmed change, so callers block rather
    /// than allow.
    /// </summary>
    private static bool ReadGuardFailClosed(Func<bool> guard)
    {
        try
        {
            return guard();
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Whether a request must be refused: GET is never refused; every other method is refused when
    /// the guard is set or cannot be read.
    /// </summary>
    public static bool MutationRefused(string method, Func<bool> guard)
    {
        // The comparison is ordinal and case-sensitive, so only the exact upper-case "GET" skips
        // the guard.
        if (string.Equals(method, "GET", StringComparison.Ordinal))
            return false;
        try
        {
            return guard();
        }
        catch (Exception)
        {
            // An unreadable guard refuses the mutation.
            return true;
        }
    }
}
