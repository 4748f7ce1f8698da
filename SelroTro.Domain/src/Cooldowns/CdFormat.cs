namespace SelroTro.Domain.Cooldowns;

/// <summary>Cooldown cell text.</summary>
public static class CdFormat
{
    /// <summary>The remaining time in the chosen format; empty while the spell is up (null).</summary>
    public static string FormatRemaining(double? remaining, CdTimeFormat format) =>
        remaining is { } seconds ? format.ToDisplayString(seconds) : "";
}
