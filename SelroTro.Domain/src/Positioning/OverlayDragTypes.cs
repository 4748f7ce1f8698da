namespace SelroTro.Domain.Positioning;

/// <summary>
/// The one-shot snapshot taken on mouse-down: the starting origin and the game
/// frame are what every subsequent move is measured against; the mode is the client's DETECTED
/// mode (never the toolbar's UI preference); foreground/identity/InGame gate whether a drag may
/// begin at all.
/// </summary>
public readonly record struct OverlayDragSnapshot(
    Rect2D? Frame,
    RepositionMode Mode,
    bool GameForeground,
    long GameId = 0,
    bool InGame = true);

/// <summary>The terminal payload a completed drag hands to <c>RepositionService.CommitDrag</c>.</summary>
public readonly record struct OverlayDragCommit(
    PanelId Panel,
    RepositionMode Mode,
    Point2D CenterFraction,
    Point2D Origin);

/// <summary>Result of one move step: whether it crossed the threshold plus the (possibly clamped) origin.</summary>
public readonly record struct OverlayDragMove(
    bool Moved,
    Point2D Origin,
    OverlayDragCancelReason Cancelled);

/// <summary>Result of a release step: the commit payload (null when click/cancelled) plus the cancel reason.</summary>
public readonly record struct OverlayDragRelease(
    OverlayDragCommit? Commit,
    OverlayDragCancelReason Cancelled);
