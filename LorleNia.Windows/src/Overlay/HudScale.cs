/*
 * Exposes OverlayDragScale's baseline height and its resolution factor under HUD-scale names.
 */
using SelroTro.Domain.Positioning;

namespace LorleNia.Windows.Overlay;

public static class HudScale
{
    public const double BaselineHeight = OverlayDragScale.BaselineHeight;

    public static double ForWindowHeight(double height)
    {
        return OverlayDragScale.ResolutionFactor(height);
    }
}
