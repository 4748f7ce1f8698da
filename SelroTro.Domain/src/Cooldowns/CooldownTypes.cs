/*
 * Declares cooldown time formats and the ultimate-cooldowns flag.
 */
namespace SelroTro.Domain.Cooldowns;

public enum CdTimeFormat
{
    MinutesSeconds,
    Seconds,
    Minutes,
}

public static class UltCooldownsGate
{
    /// <summary>
    /// It has no initializer and the class has no static constructor, so it is always false.
    /// </summary>
    public static readonly bool UltCooldownsEnabled;
}
