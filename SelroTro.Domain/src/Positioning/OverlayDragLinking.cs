/*
 * Decides what a drag does to the panel link, based on which panel moved and whether the panels
 * are linked.
 */
namespace SelroTro.Domain.Positioning;

public static class OverlayDragLinking
{
    /// <summary>
    /// Unlinked drags, and linked drags of any other panel, fall through to None.
    /// </summary>
    public static OverlayDragLinkAction ActionFor(PanelId dragged, bool linked) =>
        (dragged, linked) switch
        {
            (PanelId.PopularBuild, true) => OverlayDragLinkAction.FollowMatchup,
            (PanelId.Matchup, true) => OverlayDragLinkAction.Unlink,
            _ => OverlayDragLinkAction.None,
        };
}
