namespace SelroTro.Domain.Positioning;

/// <summary>
/// Pure decision functions for the drag-to-reposition gesture. No Win32/WPF — the gesture
/// measures, the policy (and its unit tests) decide.
/// </summary>
public static class OverlayDragPolicy
{
    /// <summary>Device-pixel movement below which a recognized press is still treated as a click.</summary>
    public const double ThresholdPx = 3.0;

    /// <summary>Extra tolerance (device px) added to <see cref="ThresholdPx"/> when the anchor has no
    /// fresh pixel (stale/partial frame), so we never strand a gesture.</summary>
    public const double StaleFrameTolerancePx = 6.0;

    /// <summary>
    /// The drag gesture is not modifier-gated: a left-press on the grip is enough to move the
    /// panel. Kept as a property so the bootstrap call-site and its boundary test stay stable.
    /// </summary>
    public static bool IsRequested => true;

    /// <summary>
    /// Kept for source compatibility with existing callers/tests. Modifier state is no longer
    /// required to move the overlay.
    /// </summary>
    public static bool ModifierAllowsGesture(Func<bool>? tabHeld = null) => true;
}
