namespace SelroTro.Domain.Positioning;

/// <summary>Drag-overlay single-panel scale: widen the TEXT column without inflating
/// the whole panel. Returns a TEXT-only multiplier composed of the user's manual step
/// times a resolution factor; the overlay panel FRAME stays untouched. Pure math only;
/// UI/client-rect probing stays in SelroTro.Desktop.</summary>
public static class OverlayDragScale
{
    /// <summary>Manual text-column scale steps, kept small so the panel remains a desktop
    /// HUD rather than an in-game UI replacement.</summary>
    public static readonly IReadOnlyList<double> TextScales = [1.0, 1.10, 1.20, 1.30];

    /// <summary>
    /// An out-of-range index is clamped: -1 gives 1.0 and 9 gives 1.30.
    /// </summary>
    public static double TextScale(int index) => TextScales[Math.Min(Math.Max(index, 0), TextScales.Count - 1)];

    /// <summary>Resolution factor: a fraction of the baseline height, NOT an absolute
    /// logical height, clamped to [0.85, 2.0] so in-game overlay content stays readable.</summary>
    public const double BaselineHeight = 1080;
    /// <summary>
    /// Example: a 720px-high frame gives 0.667, which is raised to 0.85; a 1440px-high frame gives
    /// 1.333 unchanged.
    /// </summary>
    public const double MinResolutionFactor = 0.85;
    public const double MaxResolutionFactor = 2.0;

    /// <summary>1.0 for a height at or below 1; otherwise height / <see cref="BaselineHeight"/>,
    /// clamped to [<see cref="MinResolutionFactor"/> (0.85),
    /// <see cref="MaxResolutionFactor"/> (2.0)].</summary>
    public static double ResolutionFactor(double logicalHeight) =>
        logicalHeight > 1 ? Math.Min(MaxResolutionFactor, Math.Max(MinResolutionFactor, logicalHeight / BaselineHeight)) : 1.0;

    /// <summary>Logical-pixel height the user perceives, from the PHYSICAL frame height and
    /// the containing monitor DPI scale (divide by scale, unclamped). At 100% Windows scale
    /// (DPI factor 1.0 ⇒ logical == physical, 2160 → 2.0 after the clamp); at 150%
    /// (factor 1.5) a physical 2160 is 1440 logical → factor 1.333. A non-positive scale
    /// falls back to no scaling.</summary>
    public static double LogicalHeight(double physicalHeight, double monitorDpiScale)
    {
        // A zero or negative scale would divide by zero or flip the sign, so the physical height
        // is returned unchanged.
        return monitorDpiScale > 0 ? physicalHeight / monitorDpiScale : physicalHeight;
    }

    /// <summary>The factor for a game of <paramref name="physicalFrameHeight"/> physical
    /// pixels on a monitor with <paramref name="monitorDpiScale"/> (1.0 == 100% Windows
    /// scale): text scale × resolution factor of the <see cref="LogicalHeight"/>.</summary>
    public static double Compute(double physicalFrameHeight, double monitorDpiScale, int textSizeIndex)
        => TextScale(textSizeIndex) * ResolutionFactor(LogicalHeight(physicalFrameHeight, monitorDpiScale));
}
