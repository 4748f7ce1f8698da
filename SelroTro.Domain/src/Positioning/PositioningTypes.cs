/*
 * Declares the overlay positioning enums: drag phases and the reasons a drag is cancelled, link
 * actions, screen zones, panel ids and the per-map reposition mode.
 */
namespace SelroTro.Domain.Positioning;

public enum OverlayDragCancelReason
{
    /// <summary>
    /// None is the first member, so a default value reads as None.
    /// </summary>
    None,
    ModeChanged,
    FrameLost,
    FrameChanged,
    Requested,
    ForegroundLost,
    GameChanged,
    NotLive,
}

public enum OverlayDragLinkAction
{
    None,
    FollowMatchup,
    Unlink,
}

public enum OverlayDragPhase
{
    Idle,
    Pressed,
    Dragging,
}

public enum OverlayZone
{
    TopLeft,
    BottomCenter,
    HudRight,
    RightCenter,
    LeftCenter,
    RightUpper,
    RightLower,
}

public enum PanelId
{
    Combos,
    Cooldowns,
    PopularBuild,
    Matchup,
    GoldTracker,
    FarmBenchmark,
}

public enum RepositionMode
{
    SummonersRift,
    Aram,
    Arena,
}
