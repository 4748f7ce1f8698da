namespace SelroTro.Domain.Positioning;

/// <summary>Mode-aware overlay placement math. Sizes are passed in — the caller resolves
/// sizes from the live UI tree before calling, never reads a global.</summary>
public static class RepositionMath
{
    // A fixed clear gap between Popular Build and the linked Matchup panel below it.
    public const double LinkedBuildGap = 12;

    /// Clamp a chip center so the chip body stays fully within the game frame.
    public static Point2D ClampCenter(Point2D center, Size2D chipSize, Size2D gameSize)
    {
        // This uses a 0-based game size, not a frame origin, and has no margin, unlike
        // OverlayGeometry.Clamp.
        var x = Math.Min(Math.Max(center.X, chipSize.Width / 2), gameSize.Width - chipSize.Width / 2);
        var y = Math.Min(Math.Max(center.Y, chipSize.Height / 2), gameSize.Height - chipSize.Height / 2);
        return new Point2D(x, y);
    }

    public static Point2D LinkedMatchupCenter(
        Point2D popularBuildCenter, Size2D popularBuildSize, Size2D matchupSize) =>
        new(
            popularBuildCenter.X,
            popularBuildCenter.Y + popularBuildSize.Height / 2 + LinkedBuildGap + matchupSize.Height / 2);

    /// Conservative pre-seed when no real size has been reported yet. Scales with the
    /// live game height against the 1440 reference height.
    public static Size2D EstimatedChipSize(PanelId id, double gameHeight)
    {
        // Example: a game height of 1080 gives a scale of 0.75, so the PopularBuild estimate is
        // 165 by 285.
        var tallReferenceScale = gameHeight / 1440;
        return id switch
        {
            PanelId.PopularBuild => new Size2D(220 * tallReferenceScale, 380 * tallReferenceScale),
            PanelId.Matchup      => new Size2D(220 * tallReferenceScale, 280 * tallReferenceScale),
            PanelId.Combos       => new Size2D(180 * tallReferenceScale, 120 * tallReferenceScale),
            PanelId.Cooldowns    => new Size2D(220 * tallReferenceScale, 280 * tallReferenceScale),
            PanelId.GoldTracker  => new Size2D(234 * tallReferenceScale, 260 * tallReferenceScale),
            PanelId.FarmBenchmark=> new Size2D(200 * tallReferenceScale, 110 * tallReferenceScale),
            _ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
        };
    }

    /// Live size when reported (>50px), estimate otherwise; both upper panels (PopularBuild,
    /// Matchup) share the larger of their live widths and the Popular Build estimate.
    public static Dictionary<PanelId, Size2D> ComputeChipSizes(
        IReadOnlyDictionary<PanelId, Size2D> liveSizes, double gameHeight)
    {
        double LiveWidthOrZero(PanelId id) =>
            liveSizes.TryGetValue(id, out var live) && live.Width > 50 ? live.Width : 0;

        var upperPanelWidth = Math.Max(
            LiveWidthOrZero(PanelId.PopularBuild),
            LiveWidthOrZero(PanelId.Matchup));
        var upperFallbackWidth = Math.Max(
            upperPanelWidth,
            EstimatedChipSize(PanelId.PopularBuild, gameHeight).Width);

        var result = new Dictionary<PanelId, Size2D>();
        foreach (var panel in PanelIdExtensions.AllCases)
        {
            // A miss carries "not queried yet"; hits carry the reported client size.
            var live = liveSizes.TryGetValue(panel, out var hit) ? hit : (Size2D?)null;
            var estimate = EstimatedChipSize(panel, gameHeight);
            // Never report an unreported or tiny chip size; the estimate sizes it.
            var width = live is { Width: > 50 } ? live.Value.Width : estimate.Width;
            var height = live is { Height: > 50 } ? live.Value.Height : estimate.Height;

            // Keep the visual pair ALIGNED: both upper panels adopt the shared column width.
            if (panel is PanelId.PopularBuild or PanelId.Matchup)
            {
                // Both upper panels get the shared width even when their own live width is
                // smaller; their heights stay separate.
                width = upperFallbackWidth;
            }

            result[panel] = new Size2D(width, height);
        }
        return result;
    }

    /// Default chip origin, as a fraction of the game frame, per panel.
    public static Point2D DefaultChipOriginFraction(PanelId id) => id switch
    {
        PanelId.PopularBuild => new Point2D(0.808, 0.147),
        PanelId.Matchup      => new Point2D(0.808, 0.372),
        PanelId.Combos       => new Point2D(0.006, 0.011),
        PanelId.Cooldowns    => new Point2D(0.006, 0.417),
        PanelId.GoldTracker  => new Point2D(0.469, 0.806),
        PanelId.FarmBenchmark=> new Point2D(0.68, 0.952),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
    };

    /// Default CENTER for a chip this tick: chip origin fraction + (real or estimated)
    /// size, converted to a design-px center.
    public static Point2D DefaultChipCenter(PanelId id, Size2D gameSize, Size2D chipSize)
    {
        var origin = DefaultChipOriginFraction(id);
        // The fraction places the chip's top-left corner, and half the chip size moves it to the
        // center.
        return new Point2D(
            origin.X * gameSize.Width + chipSize.Width / 2,
            origin.Y * gameSize.Height + chipSize.Height / 2);
    }

    public static Point2D CenterToFraction(Point2D center, Size2D gameSize) =>
        OverlayGeometry.Fraction(center, new Rect2D(0, 0, gameSize.Width, gameSize.Height));

    public static Point2D FractionToCenter(Point2D fraction, Size2D gameSize) =>
        OverlayGeometry.Origin(fraction, new Rect2D(0, 0, gameSize.Width, gameSize.Height));

    /// Fallback default chip size: 120x60 design px.
    public static readonly Size2D DefaultChipSize = new(120, 60);
}
