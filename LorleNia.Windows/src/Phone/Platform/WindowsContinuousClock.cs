namespace LorleNia.Windows.Phone.Platform;

/// <summary>
/// Milliseconds since boot from the Windows continuous clock (<c>GetTickCount64</c>):
/// monotonic and free-running across suspend.
/// </summary>
public static class WindowsContinuousClock
{
    public static readonly Func<long> Source = NowMilliseconds;

    public static long NowMilliseconds()
    {
        ulong value = PhonePlatformNative.GetTickCount64();
        // Unsigned ticks above long.MaxValue cannot be represented; this throws rather than
        // wrapping to a negative time.
        if (value > long.MaxValue)
        {
            throw new OverflowException("Continuous clock value is out of range.");
        }

        return (long)value;
    }
}
