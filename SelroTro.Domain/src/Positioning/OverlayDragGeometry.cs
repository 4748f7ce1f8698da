namespace SelroTro.Domain.Positioning;

/// <summary>
/// Pure DIP→device-px geometry for the overlay's drag grip and hit-testing. WPF
/// action windows measure in *device* pixels (bitmap space) but WPF layout is in DIPs, so every
/// hit-area conversion multiplies by the window's per-monitor-v2 scale. Pure, no Win32/WPF.
/// </summary>
public static class OverlayDragGeometry
{
    // Grip footprint + inset/slop, in DIPs.
    public const double HandleWidthDip = 44;
    public const double HandleHeightDip = 14;
    public const double HandleTopMarginDip = 2;
    public const double HitSlopDip = 4;

    /// <summary>DIPs → device pixels.</summary>
    public static double ToPhysical(double dip, double pixelsPerDip) => dip * pixelsPerDip;

    /// <summary>Device pixels → DIPs (guards a degenerate ≤0 scale to the identity).</summary>
    public static double ToDip(double physical, double pixelsPerDip) =>
        physical / (pixelsPerDip > 0 ? pixelsPerDip : 1.0);

    /// <summary>
    /// The grip rectangle in device pixels: horizontally centered on the panel, inset from the
    /// top. Independent of which mode is active.
    /// </summary>
    public static Rect2D HandleRect(Rect2D panelPhysical, double pixelsPerDip)
    {
        // The grip keeps a fixed DIP size at any scale; at 1.5 px/DIP it is 66 × 21 device px,
        // inset 3 px from the panel top.
        var w = ToPhysical(HandleWidthDip, pixelsPerDip);
        var h = ToPhysical(HandleHeightDip, pixelsPerDip);
        // A panel narrower than the grip gives a negative offset, so the grip overhangs both sides
        // equally.
        var x = panelPhysical.MinX + (panelPhysical.Width - w) / 2.0;
        var y = panelPhysical.MinY + ToPhysical(HandleTopMarginDip, pixelsPerDip);
        return new Rect2D(x, y, w, h);
    }

    /// <summary>The grip rectangle expanded by <see cref="HitSlopDip"/> on every side (device px).</summary>
    public static Rect2D HandleHitRect(Rect2D panelPhysical, double pixelsPerDip)
    {
        var r = HandleRect(panelPhysical, pixelsPerDip);
        var slop = ToPhysical(HitSlopDip, pixelsPerDip);
        // Slop is added on all four sides, so width and height each grow by twice the slop; at 1.5
        // px/DIP, 66 becomes 78.
        return new Rect2D(r.X - slop, r.Y - slop, r.Width + 2 * slop, r.Height + 2 * slop);
    }

    /// <summary>Half-open containment (<c>Min ≤ p &lt; Max</c>) so adjacent rects never double-claim a point.</summary>
    public static bool Contains(Rect2D rect, Point2D p) =>
        p.X >= rect.MinX && p.X < rect.MaxX && p.Y >= rect.MinY && p.Y < rect.MaxY;

    /// <summary>
    /// True when the (slop-expanded) grip or any of the extra interactive rectangles contains
    /// the cursor.
    /// </summary>
    public static bool IsInteractiveAt(
        Point2D cursor,
        Rect2D panelPhysical,
        double pixelsPerDip,
        IReadOnlyList<Rect2D>? extraRegions)
    {
        // The grip is tested before the extra regions, so a point in both counts through the grip.
        if (Contains(HandleHitRect(panelPhysical, pixelsPerDip), cursor))
        {
            return true;
        }

        // A null region list means only the grip is interactive.
        if (extraRegions is null)
        {
            return false;
        }

        foreach (var r in extraRegions)
        {
            if (Contains(r, cursor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Intersection of two rectangles (WPF glass visual rect ∩ HWND client rect → the island
    /// clip). May be empty, with Width/Height ≤ 0 when they don't overlap. Pure device-px math.
    /// </summary>
    public static Rect2D Intersect(Rect2D a, Rect2D b)
    {
        var x = Math.Max(a.MinX, b.MinX);
        var y = Math.Max(a.MinY, b.MinY);
        var right = Math.Min(a.MaxX, b.MaxX);
        var bottom = Math.Min(a.MaxY, b.MaxY);

        // Touching edges count as no overlap, matching half-open containment; the empty result
        // keeps a's origin with zero size.
        return right <= x || bottom <= y
            ? new Rect2D(a.MinX, a.MinY, 0, 0)
            : new Rect2D(x, y, right - x, bottom - y);
    }

    /// <summary>The grip island = the grip's hit rectangle ∩ the panel (device px), for the window-reshape clip calculation.</summary>
    public static Rect2D GripIslandRect(Rect2D panelPhysical, double pixelsPerDip) =>
        Intersect(HandleHitRect(panelPhysical, pixelsPerDip), panelPhysical);

    /// <summary>A card-bar button island = its rectangle ∩ the panel (device px), for the overlay window-reshape clip.</summary>
    public static Rect2D ButtonIslandRect(Rect2D panelPhysical, Rect2D buttonPhysical) =>
        Intersect(buttonPhysical, panelPhysical);

    /// <summary>
    /// Unpacks a Win32 <c>POINTS</c> (low word = screen X, high word = screen Y, device px) into a
    /// <see cref="Point2D"/>. Treats each word as SIGNED so a cursor on a monitor left of or above
    /// the primary (negative virtual-desktop coordinates) stays correct.
    /// </summary>
    public static Point2D ScreenPointFromPacked(uint packed) =>
        new((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF));

    /// <summary>
    /// Measures the panel centre rather than its top-left corner, so the stored fraction is
    /// relative to the game frame, not the panel size.
    /// </summary>
    public static Point2D OriginToCenterFraction(Point2D origin, Size2D panelSize, Rect2D gameFrame) =>
        OverlayGeometry.Fraction(
            new Point2D(origin.X + panelSize.Width / 2.0, origin.Y + panelSize.Height / 2.0),
            gameFrame);

    /// <summary>
    /// Centres the matchup panel under the popular panel with a 12-unit gap scaled by scale; a
    /// 300-wide popular panel and 200-wide matchup panel give an x offset of 50.
    /// </summary>
    public static Point2D LinkedMatchupOrigin(
        Point2D popularOrigin,
        Size2D popularSize,
        Size2D matchupSize,
        double scale = 1.0) =>
        new(
            popularOrigin.X + popularSize.Width / 2.0 - matchupSize.Width / 2.0,
            popularOrigin.Y + popularSize.Height + RepositionMath.LinkedBuildGap * scale);
}
