/*
 * Maps each of the six listed panels to its own default overlay zone; any other PanelId value
 * throws ArgumentOutOfRangeException.
 */
namespace SelroTro.Domain.Positioning;

/// <summary>The default overlay zone of each panel.</summary>
public static class PanelZones
{
    public static OverlayZone DefaultZone(PanelId id) => id switch
    {
        PanelId.GoldTracker   => OverlayZone.BottomCenter,
        PanelId.PopularBuild  => OverlayZone.RightUpper,
        PanelId.Matchup       => OverlayZone.RightLower,
        PanelId.FarmBenchmark => OverlayZone.HudRight,
        PanelId.Combos        => OverlayZone.TopLeft,
        PanelId.Cooldowns     => OverlayZone.LeftCenter,
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null),
    };
}
