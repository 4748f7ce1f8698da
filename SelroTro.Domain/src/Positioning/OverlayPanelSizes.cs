namespace SelroTro.Domain.Positioning;

/// <summary>Mirrors the desktop WPF panels' authored widths (client px at a 1080p height),
/// so the pure domain math can size a panel <b>before</b> it is realized.</summary>
public static class OverlayPanelSizes
{
    /// <summary>
    /// Same value as OverlayZoneLayout.RightPanelWidth and Matchup; these must change together to
    /// keep the right stack aligned.
    /// </summary>
    public const double RightStackWidth = 274;
    public const double GoldTracker    = 260;
    public const double FarmBenchmark  = 226;
    public const double PopularBuild   = 256;
    // Companion panels (Matchup/Combos/Cooldowns).
    public const double Matchup  = 274;
    public const double Combos   = 242;
    public const double Cooldowns = 150;

    /// <summary>
    /// RightStackWidth has no PanelId case; every PanelId must be listed here or it throws.
    /// </summary>
    public static double BaselineWidth(PanelId id) => id switch
    {
        PanelId.GoldTracker   => OverlayPanelSizes.GoldTracker,
        PanelId.FarmBenchmark => OverlayPanelSizes.FarmBenchmark,
        PanelId.PopularBuild  => OverlayPanelSizes.PopularBuild,
        PanelId.Matchup       => Matchup,
        PanelId.Combos        => Combos,
        PanelId.Cooldowns     => Cooldowns,
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
    };
}
