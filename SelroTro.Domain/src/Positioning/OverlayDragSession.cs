using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Positioning;

/// <summary>Drag-overlay UX — live drag with edge clamp. State machine: Idle → Pressed →
/// Dragging (cursor − grab offset) → commit re-resolve (foreground + frame match, else
/// cancel) → Idle. Any gate change cancels; never applies a stale geometry.</summary>
public sealed class OverlayDragSession
{
    public OverlayDragPhase Phase { get; private set; } = OverlayDragPhase.Idle;
    public PanelId? Panel { get; private set; }
    public RepositionMode? Mode { get; private set; }

    /// <summary>Grab offset = cursor − panel origin at press; the panel keeps that offset.</summary>
    private Point2D _grabOffset;

    /// <summary>Press position — the actual-movement test is cursor distance ≥3px.</summary>
    private Point2D _pressCursor;
    private Size2D _size;
    /// <summary>Frame captured at Begin; the drag aborts when the game frame resizes or
    /// moves mid-drag so the grab offset can't desync in the new space.</summary>
    private Rect2D _beginFrame;
    private long _gameId;
    public Point2D Origin { get; private set; }

    public bool IsActive => Phase != OverlayDragPhase.Idle;

    public void Begin(PanelId panel, RepositionMode detectedMode, Point2D cursor,
        Point2D panelOrigin, Size2D panelSize, Rect2D gameFrame, long gameId = 0)
    {
        _gameId = gameId;
        Panel = panel;
        Mode = detectedMode;
        _pressCursor = cursor;
        _grabOffset = new Point2D(cursor.X - panelOrigin.X, cursor.Y - panelOrigin.Y);
        _size = panelSize;
        _beginFrame = gameFrame;
        Origin = panelOrigin;
        Phase = OverlayDragPhase.Pressed;
    }

    /// <summary>One cursor tick: gate re-check FIRST (mode, frame, frame drift), then
    /// move = cursor − grab offset, clamped to the frame.</summary>
    public OverlayDragMove Move(Point2D cursor, Rect2D? gameFrame, RepositionMode liveMode)
    {
        // A session that is already Idle reports no movement and keeps the last origin, so a late
        // cursor tick does nothing.
        if (Phase == OverlayDragPhase.Idle)
            return new OverlayDragMove(false, Origin, OverlayDragCancelReason.None);

        // Gates run before the 3px threshold, so even a press that never became a drag is
        // cancelled when mode or frame changes.
        if (liveMode != Mode)
            return Cancel(OverlayDragCancelReason.ModeChanged);

        if (gameFrame is not { } frame)
            return Cancel(OverlayDragCancelReason.FrameLost);

        // Foreground alone isn't enough: the client can resize or MOVE underneath a grabbed
        // panel mid-drag and the grab offset desyncs silently.
        if (FrameDrifted(frame))
            return Cancel(OverlayDragCancelReason.FrameChanged);

        // Phase moves to Dragging only once the cursor has travelled 3px or more from the press
        // point; below that a click does not move the panel.
        if (Phase == OverlayDragPhase.Pressed)
        {
            // Example: moving 2px right and 2px down is about 2.83px, so the phase stays Pressed.
            var moved = Math.Sqrt(Math.Pow(cursor.X - _pressCursor.X, 2) +
                                  Math.Pow(cursor.Y - _pressCursor.Y, 2));
            if (moved < OverlayDragPolicy.ThresholdPx) return new OverlayDragMove(false, Origin, OverlayDragCancelReason.None);
            Phase = OverlayDragPhase.Dragging;
        }

        // Subtracting the grab offset keeps the same point of the panel under the cursor instead
        // of snapping the origin to the cursor.
        var unclamped = new Point2D(cursor.X - _grabOffset.X, cursor.Y - _grabOffset.Y);
        Origin = OverlayGeometry.Clamp(unclamped, _size, frame);
        return new OverlayDragMove(true, Origin, OverlayDragCancelReason.None);
    }

    /// <summary>
    /// Each of width, height, MinX and MinY may differ by up to 6px from the frame captured at
    /// Begin; a 7px change in any one cancels the drag.
    /// </summary>
    private bool FrameDrifted(Rect2D frame) =>
        Math.Abs(frame.Width  - _beginFrame.Width)  > 6 ||
        Math.Abs(frame.Height - _beginFrame.Height) > 6 ||
        Math.Abs(frame.MinX   - _beginFrame.MinX)   > 6 ||
        Math.Abs(frame.MinY   - _beginFrame.MinY)   > 6;

    /// <summary>Release = commit re-resolve: the previewed geometry applies ONLY
    /// if the game is still live and foreground and the live frame still matches the
    /// captured one; otherwise NOTHING applies. Always Idle after.</summary>
    public OverlayDragRelease Release(Point2D finalCursor, OverlayDragSnapshot fresh)
    {
        if (Phase == OverlayDragPhase.Idle)
            return new OverlayDragRelease(null, OverlayDragCancelReason.None);

        var panel = Panel!.Value;
        var mode = Mode!.Value;
        // A quick flick can pass 3px between ticks without a Move call, so the release cursor is
        // measured again here.
        var wasDragging = Phase == OverlayDragPhase.Dragging ||
                          Distance(finalCursor, _pressCursor) >= OverlayDragPolicy.ThresholdPx;

        // Checks run in this order, and the first failing one sets the reported reason; for
        // example, a lost game wins over a lost foreground.
        var cancel = !fresh.InGame                                   ? OverlayDragCancelReason.NotLive
                   : fresh.GameId != _gameId                         ? OverlayDragCancelReason.GameChanged
                   : !fresh.GameForeground                           ? OverlayDragCancelReason.ForegroundLost
                   : fresh.Mode != mode                              ? OverlayDragCancelReason.ModeChanged
                   : fresh.Frame is not { } live                     ? OverlayDragCancelReason.FrameLost
                   : FrameDrifted(live)                              ? OverlayDragCancelReason.FrameChanged
                   : (OverlayDragCancelReason?)null;

        if (cancel is { } reason)
        {
            Reset();
            return new OverlayDragRelease(null, reason);
        }

        // Size and grab offset are copied before Reset; Reset clears only phase, panel and mode,
        // but this keeps the commit free of session state.
        var frame = fresh.Frame!.Value;
        var size = _size;
        var grab = _grabOffset;
        Reset();

        // A press-and-release under 3px ends the session without a commit, so a plain click never
        // saves a position.
        if (!wasDragging)
            return new OverlayDragRelease(null, OverlayDragCancelReason.None);

        // Commit geometry is the LIVE frame: compute the origin fresh from the final
        // cursor rather than reusing a snapshot from a frame that moved mid-drag.
        var commitOrigin = OverlayGeometry.Clamp(
            new Point2D(finalCursor.X - grab.X, finalCursor.Y - grab.Y), size, frame);
        // Persisted as a center fraction rather than pixels, so the saved position follows the
        // frame when the resolution changes.
        var fraction = OverlayDragGeometry.OriginToCenterFraction(commitOrigin, size, frame);
        return new OverlayDragRelease(
            new OverlayDragCommit(panel, mode, fraction, commitOrigin),
            OverlayDragCancelReason.None);
    }

    private static double Distance(Point2D a, Point2D b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>Panel size captured at Begin.</summary>
    public Size2D PanelSize => _size;

    /// <summary>Cancel = back to Idle, persists nothing; reports the last origin. Also the
    /// safe path when a cancel signal arrives late.</summary>
    public OverlayDragMove Cancel(OverlayDragCancelReason reason = OverlayDragCancelReason.Requested)
    {
        // Origin is not reset, so the returned move still reports the last previewed origin.
        Reset();
        return new OverlayDragMove(false, Origin, reason);
    }

    private void Reset()
    {
        Phase = OverlayDragPhase.Idle;
        Panel = null;
        Mode = null;
    }
}

/// <summary>Only a committed drag persists; restore reads the saved center fraction for
/// the detected mode.</summary>
public static class OverlayDragPersistence
{
    public static void Save(PanelPositionStore store, OverlayDragCommit commit)
    {
        // Only the commit path writes to the store; cancels never reach here.
        store.SetFraction(commit.CenterFraction, commit.Panel, commit.Mode);
        SelroTro.Domain.Telemetry.UsageTelemetryHooks.Feature(
            SelroTro.Domain.Telemetry.TelemetryFeature.PanelDrag);
    }

    /// <summary>
    /// The detected route is mapped to a drag mode first, so restore reads the same key the save
    /// wrote.
    /// </summary>
    public static Point2D? Restore(PanelPositionStore store, PanelId panel, MetaModeRoute detectedRoute) =>
        store.Fraction(panel, OverlayDragMode.FromDetected(detectedRoute));
}
