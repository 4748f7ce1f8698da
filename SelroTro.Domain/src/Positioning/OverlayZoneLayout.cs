namespace SelroTro.Domain.Positioning;

/// <summary>Pure zone → origin math. No WPF/DPI/window concepts: the caller resolves
/// sizes and saved fractions first, then calls these.</summary>
public static class OverlayZoneLayout
{
    /// Hud zones park above the game's HUD strip.
    public const double HudBottomOffset = 200;

    /// One column for both upper/lower panels of the right stack.
    public const double RightPanelWidth = 274;

    public static Point2D Origin(Rect2D gameFrame, Size2D panelSize, OverlayZone zone, RightStackLayout layout)
    {
        // All zones use 16px insets except HudRight, which sits 4px above the bottom edge; Clamp
        // then enforces at least 8px.
        var raw = zone switch
        {
            OverlayZone.TopLeft => new Point2D(gameFrame.MinX + 16, gameFrame.MinY + 16),
            OverlayZone.BottomCenter =>
                new Point2D(gameFrame.MidX - panelSize.Width / 2, gameFrame.MaxY - HudBottomOffset - panelSize.Height),
            OverlayZone.HudRight =>
                new Point2D(gameFrame.MinX + gameFrame.Width * 0.68 + 8, gameFrame.MaxY - 4 - panelSize.Height),
            // Anchored against the right edge, vertically centered, then clamped.
            OverlayZone.RightCenter =>
                new Point2D(gameFrame.MaxX - panelSize.Width - 16, gameFrame.MidY - panelSize.Height / 2),
            OverlayZone.LeftCenter => new Point2D(gameFrame.MinX + 16, gameFrame.MidY - panelSize.Height / 2),
            OverlayZone.RightUpper => RightStackOrigin(gameFrame, panelSize, layout, upper: true),
            OverlayZone.RightLower => RightStackOrigin(gameFrame, panelSize, layout, upper: false),
            _ => throw new ArgumentOutOfRangeException(nameof(zone), zone, null),
        };
        // Clamping after the zone math keeps panels that are too large for a small frame within
        // the 8px margin.
        return OverlayGeometry.Clamp(raw, panelSize, gameFrame);
    }

    private static Point2D RightStackOrigin(Rect2D gameFrame, Size2D panelSize, RightStackLayout layout, bool upper)
    {
        var rightInset = gameFrame.Width * layout.InsetFraction;
        // Adding the gap moves the column right, toward the inset edge.
        var x = gameFrame.MaxX - rightInset - RightPanelWidth + layout.Gap;
        // Example: a frame from 0 to 1080 with RaiseFraction 0.1 and Gap 6 gives a center of 540 -
        // 108 - 12 = 420.
        var centerY = gameFrame.MidY - gameFrame.Height * layout.RaiseFraction - 2 * layout.Gap;
        // The upper panel ends Gap above the center line and the lower panel starts Gap below it,
        // so the pair is two Gaps apart.
        var y = upper ? centerY - layout.Gap - panelSize.Height : centerY + layout.Gap;
        return new Point2D(x, y);
    }

    /// When the pair's combined stack fits the frame's vertical room, the pair keeps the
    /// upper anchor's top (clamped so the whole stack stays within the margin) and both
    /// panels shift together horizontally to stay on-canvas. ONLY when the stack cannot
    /// fit does the fallback clamp each panel's top separately, with a group shift.
    public static (Point2D upper, Point2D lower) PairOrigins(
        Rect2D gameFrame, Size2D upperSize, Size2D lowerSize, RightStackLayout layout)
    {
        var upper = RightStackOrigin(gameFrame, upperSize, layout, upper: true);
        var lower = RightStackOrigin(gameFrame, lowerSize, layout, upper: false);
        var twoGap = 2 * layout.Gap;
        var combinedHeight = upperSize.Height + twoGap + lowerSize.Height;
        // The 16 is the 8px margin at the top plus 8px at the bottom.
        var verticalRoom = gameFrame.Height - 16;
        const double margin = 8;

        if (combinedHeight <= verticalRoom)
        {
            // Common case — the stack's top is clamped as a whole, and the pair's common
            // horizontal extent is shifted as one group.
            var minTop = gameFrame.MinY + margin;
            // When the stack exactly fills the vertical room, minTop equals maxTop, so the Min/Max
            // pair stays well ordered.
            var maxTop = gameFrame.MaxY - margin - combinedHeight;
            var y = Math.Min(Math.Max(upper.Y, minTop), maxTop);
            var pairLeft = Math.Min(upper.X, lower.X);
            var pairWidth = Math.Max(upper.X + upperSize.Width, lower.X + lowerSize.Width) - pairLeft;
            var pairShift = ClampGroupShift(pairLeft, pairWidth, gameFrame, margin);
            // The lower panel is placed from the clamped top, not its own anchor, so the two-Gap
            // spacing holds after clamping.
            return (new Point2D(upper.X + pairShift, y), new Point2D(lower.X + pairShift, y + upperSize.Height + twoGap));
        }
        // Fallback only — the pair cannot fit the frame's vertical room.
        var groupLeft  = lower.X - upperSize.Width - layout.Gap;
        var groupWidth = lower.X + lowerSize.Width - groupLeft;
        var groupShift = ClampGroupShift(groupLeft, groupWidth, gameFrame, margin);
        var upperY = ClampY(upper.Y, upperSize.Height, gameFrame, margin);
        // Both panels start from the upper anchor's top, so they stay level in the side-by-side
        // layout.
        var lowerY = ClampY(upper.Y, lowerSize.Height, gameFrame, margin);
        return (new Point2D(groupLeft + groupShift, upperY), new Point2D(lower.X + groupShift, lowerY));
    }

    private static double ClampGroupShift(double left, double width, Rect2D frame, double margin)
    {
        // Min is applied before Max, so for a group wider than the frame the left margin wins.
        var shifted = Math.Max(Math.Min(left, frame.MaxX - margin - width), frame.MinX + margin);
        return shifted - left;
    }

    private static double ClampY(double top, double height, Rect2D frame, double margin) =>
        Math.Max(Math.Min(top, frame.MaxY - margin - height), frame.MinY + margin);

    /// A saved center fraction wins over the zone default.
    public static Point2D ResolveOrigin(
        Rect2D gameFrame, Size2D panelSize, OverlayZone zone, RightStackLayout layout, Point2D? savedCenterFraction)
    {
        // A saved center fraction is turned into a top-left origin by subtracting half the panel
        // size, then clamped.
        if (savedCenterFraction is { } saved)
        {
            var center = OverlayGeometry.Origin(saved, gameFrame);
            return OverlayGeometry.Clamp(new Point2D(center.X - panelSize.Width / 2, center.Y - panelSize.Height / 2), panelSize, gameFrame);
        }
        return Origin(gameFrame, panelSize, zone, layout);
    }

}
