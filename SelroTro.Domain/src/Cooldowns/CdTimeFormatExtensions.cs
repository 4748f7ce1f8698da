using System.Globalization;

namespace SelroTro.Domain.Cooldowns;

/// <summary>
/// The single owner of spell-cooldown text rendering: <see cref="CdTimeFormat.MinutesSeconds"/>
/// ("m:ss": floored seconds, plain decimal minutes, two-digit zero-padded seconds),
/// <see cref="CdTimeFormat.Seconds"/> (floored total seconds, plain decimal),
/// <see cref="CdTimeFormat.Minutes"/> (ceiling of the remaining minutes, at least 1, then "m").
/// </summary>
public static class CdTimeFormatExtensions
{
    /// <summary>The persisted wire value of a format.</summary>
    public static string RawValue(this CdTimeFormat format) => format switch
    {
        CdTimeFormat.MinutesSeconds => "m:ss",
        CdTimeFormat.Seconds => "seconds",
        CdTimeFormat.Minutes => "minutes",
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>Inverse of <see cref="RawValue"/>; null for anything else (the caller
    /// decides the fallback).</summary>
    public static CdTimeFormat? FromRawValue(string raw) => raw switch
    {
        "m:ss" => CdTimeFormat.MinutesSeconds,
        "seconds" => CdTimeFormat.Seconds,
        "minutes" => CdTimeFormat.Minutes,
        _ => null,
    };

    /// <summary>This mode's label for a settings-menu item.</summary>
    public static string MenuTitle(this CdTimeFormat format) => format.RawValue();

    /// <summary>Renders remaining seconds in this mode.</summary>
    public static string ToDisplayString(this CdTimeFormat format, double remaining)
    {
        // Negative and fractional inputs floor to a whole, non-negative second count; for example,
        // 125.7 becomes 125, shown as "2:05" or "125".
        int seconds = (int)Math.Max(0, Math.Floor(remaining));
        // Minutes mode rounds up from the raw remaining value and never shows 0; for example, 61 s
        // gives "2m" and 0.4 s gives "1m".
        return format switch
        {
            CdTimeFormat.Seconds => seconds.ToString(CultureInfo.InvariantCulture),
            CdTimeFormat.MinutesSeconds =>
                $"{seconds / 60}:{(seconds % 60).ToString("D2", CultureInfo.InvariantCulture)}",
            CdTimeFormat.Minutes => $"{Math.Max(1, (int)Math.Ceiling(remaining / 60.0))}m",
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
    }

    /// <summary>Maps game.cfg's NumericCooldownFormat value to a format: 0 →
    /// <see cref="CdTimeFormat.MinutesSeconds"/>, 2 → <see cref="CdTimeFormat.Minutes"/>,
    /// any other value → <see cref="CdTimeFormat.Seconds"/>.</summary>
    public static CdTimeFormat FromNumericCooldownFormat(int value) => value switch
    {
        0 => CdTimeFormat.MinutesSeconds,
        2 => CdTimeFormat.Minutes,
        _ => CdTimeFormat.Seconds,
    };

    /// <summary>
    /// The order follows the enum's declaration order.
    /// </summary>
    public static readonly IReadOnlyList<CdTimeFormat> AllCases = Enum.GetValues<CdTimeFormat>();
}
