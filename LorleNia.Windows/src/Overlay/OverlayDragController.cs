/*
 * Turns grip press, move, release and capture-loss events from overlay panel windows into one
 * shared move session, and keeps handle emphasis in step with it. Attach records each window by id
 * and routes its grip events to OnPressed, OnMoved, OnReleased and OnCaptureLost. Those handlers
 * feed cursor points, game frames and snapshots into the single OverlayDragSession, then act on
 * its answers by moving a window, saving a commit to the store, or aborting the gesture. Poll runs
 * separately to light the handle under the cursor, and every finished gesture clears emphasis
 * through FinishVisuals, which raises GestureEnded.
 */
using System;
using System.Collections.Generic;
using LorleNia.Windows.Interop;
using SelroTro.Domain.Positioning;

namespace LorleNia.Windows.Overlay;

/// <summary>
/// The native overlay's repositioning adapter: the owner of move-session state for the
/// overlay panel windows.
///
/// All decision logic lives in the shared <see cref="OverlayDragSession"/>,
/// <see cref="OverlayDragGeometry"/> and <see cref="OverlayDragPersistence"/>; this class
/// only gathers OS inputs (cursor, game frame, panel rectangles) and applies the decisions.
/// </summary>
public sealed class OverlayDragController
{
    /// <summary>
    /// Enumerated on every Poll to decide which handles to light; only these are visited, while
    /// _windows holds every attached window.
    /// </summary>
    private readonly Func<IEnumerable<KeyValuePair<PanelId, OverlayPanelWindow>>> _visiblePanels;
    /// <summary>
    /// Read on each move so the session sees the current game rectangle, which may be null.
    /// </summary>
    private readonly Func<Rect2D?> _gameFrame;
    /// <summary>
    /// Called on press and again on release, so both decisions rest on fresh state rather than the
    /// last poll.
    /// </summary>
    private readonly Func<OverlayDragSnapshot> _freshSnapshot;
    private readonly Func<RepositionMode> _detectedMode;
    private readonly PanelPositionStore _store;
    private readonly Func<Point2D> _readCursor;

    /// <summary>
    /// One session serves all panels, so at most one gesture is tracked at a time.
    /// </summary>
    private readonly OverlayDragSession _session = new();
    /// <summary>
    /// Filled only by Attach; attaching the same id again replaces the stored window.
    /// </summary>
    private readonly Dictionary<PanelId, OverlayPanelWindow> _windows = new();

    public OverlayDragController(
        Func<IEnumerable<KeyValuePair<PanelId, OverlayPanelWindow>>> visiblePanels,
        Func<Rect2D?> gameFrame,
        Func<OverlayDragSnapshot> freshSnapshot,
        Func<RepositionMode> detectedMode,
        PanelPositionStore store,
        Func<Point2D>? readCursor = null)
    {
        _visiblePanels = visiblePanels;
        _gameFrame = gameFrame;
        _freshSnapshot = freshSnapshot;
        _detectedMode = detectedMode;
        _store = store;
        // A caller can supply its own cursor source; otherwise the Win32 cursor position is read
        // on every Poll.
        _readCursor = readCursor ?? ReadWin32Cursor;
    }

    /// <summary>Whether a grip gesture is in flight.</summary>
    public bool IsDragging => _session.IsActive;

    /// <summary>The panel a gesture targets; null when idle.</summary>
    public PanelId? DraggingPanel => _session.Panel;

    /// <summary>The mode the session pinned on press; null when idle.</summary>
    public RepositionMode? DraggingMode => _session.IsActive ? _session.Mode : null;

    /// <summary>True while the panel is the one a move is targeting.</summary>
    public bool IsHeld(PanelId id) => _session.IsActive && _session.Panel == id;

    private static Point2D ReadWin32Cursor()
    {
        Win32Ex.GetCursorPos(out var pt);
        return new Point2D(pt.X, pt.Y);
    }

    /// <summary>
    /// Registers a panel window and wires its grip events. The controller subscribes for the
    /// life of the window; <see cref="OverlayPanelWindow"/> itself owns no policy.
    /// </summary>
    public void Attach(PanelId id, OverlayPanelWindow window)
    {
        _windows[id] = window;
        // Each handler captures id, so every event arrives already tagged with the panel it came
        // from.
        window.GripPressed += cursor => OnPressed(id, cursor);
        window.GripMoved += cursor => OnMoved(id, cursor);
        window.GripReleased += cursor => OnReleased(id, cursor);
        window.GripCaptureLost += () => OnCaptureLost(id);
    }

    /// <summary>
    /// Aborts any gesture: restores every grip's drag state and emphasis, even when capture
    /// is still with the handle.
    /// </summary>
    public void CancelAll()
    {
        if (_session.IsActive)
        {
            _session.Cancel(OverlayDragCancelReason.Requested);
        }

        // Runs even when no session was active, so every attached window drops its grip state and
        // emphasis.
        foreach (var window in _windows.Values)
        {
            window.AbortGripGesture();
            window.SetHandleEmphasis(false);
        }
    }

    /// <summary>
    /// Hover convenience for handle emphasis only.
    /// Grip enablement is decided at press from a fresh snapshot, never from a cached poll.
    /// </summary>
    public void Poll()
    {
        var cursor = _readCursor();
        foreach (var (id, window) in _visiblePanels())
        {
            bool over;
            // During a gesture, emphasis follows the held panel rather than the cursor, so the
            // dragged handle stays lit even if the cursor outruns it.
            if (_session.IsActive)
            {
                over = _session.Panel == id;
            }
            else
            {
                var rect = window.GripRect();
                // A window with no grip rectangle yields null and is never emphasized.
                over = rect is Rect2D r && OverlayDragGeometry.Contains(r, cursor);
            }

            window.SetHandleEmphasis(over);
        }
    }

    private void OnPressed(PanelId id, Point2D cursor)
    {
        // A new press always replaces an earlier session, which keeps only one panel held.
        if (_session.IsActive)
        {
            _session.Cancel(OverlayDragCancelReason.Requested);
        }

        if (!_windows.TryGetValue(id, out var window))
        {
            return;
        }

        var snap = _freshSnapshot();
        // The press is refused when out of game, when the game id is zero, or when there is no
        // frame; aborting keeps the grip from staying in drag state.
        if (!snap.InGame || snap.GameId == 0 || snap.Frame is not Rect2D gameFrame)
        {
            window.AbortGripGesture();
            return;
        }

        if (window.PhysicalRect() is not Rect2D physical)
        {
            window.AbortGripGesture();
            return;
        }

        // The session records the start cursor, the window's top-left corner and size, the frame
        // and the game id, and resolves later moves against them.
        _session.Begin(
            id,
            snap.Mode,
            cursor,
            new Point2D(physical.MinX, physical.MinY),
            new Size2D(physical.Width, physical.Height),
            gameFrame,
            snap.GameId);
        window.SetHandleEmphasis(true);
    }

    private void OnMoved(PanelId id, Point2D cursor)
    {
        // Moves from a panel other than the held one, or moves after the session ended, are
        // ignored.
        if (!_session.IsActive || _session.Panel != id || !_windows.TryGetValue(id, out var window))
        {
            return;
        }

        var gameRect = _gameFrame();
        // The session receives the current frame and detected mode and decides whether the move
        // stands or the gesture is cancelled.
        var result = _session.Move(cursor, gameRect, _detectedMode());

        if (result.Cancelled != OverlayDragCancelReason.None)
        {
            window.AbortGripGesture();
            FinishVisuals();
            return;
        }

        if (!result.Moved)
        {
            return;
        }

        // Origins are fractional and are rounded to whole pixels with Math.Round's default to-even
        // rule: 120.5 becomes 120 and 121.5 becomes 122.
        window.MoveTo((int)Math.Round(result.Origin.X), (int)Math.Round(result.Origin.Y));
    }

    private void OnReleased(PanelId id, Point2D cursor)
    {
        if (!_session.IsActive || _session.Panel != id)
        {
            return;
        }

        var snap = _freshSnapshot();
        var result = _session.Release(cursor, snap);
        // A commit is applied only when the release snapshot still has a frame; otherwise nothing
        // moves or saves, but visuals are still cleared.
        if (result.Commit is { } commit && snap.Frame.HasValue)
        {
            if (_windows.TryGetValue(id, out var w))
            {
                w.MoveTo((int)Math.Round(commit.Origin.X), (int)Math.Round(commit.Origin.Y));
            }

            // Saved after the move, so the stored origin matches where the window now sits.
            OverlayDragPersistence.Save(_store, commit);
        }

        FinishVisuals();
    }

    private void OnCaptureLost(PanelId id)
    {
        // Capture loss on a panel that is not held leaves the session untouched.
        if (_session.IsActive && _session.Panel == id)
        {
            _session.Cancel(OverlayDragCancelReason.Requested);
            FinishVisuals();
        }
    }

    private void FinishVisuals()
    {
        foreach (var w in _windows.Values)
        {
            w.SetHandleEmphasis(false);
        }

        // Raised on release, on a move-driven cancel and on capture loss; CancelAll and the cancel
        // inside OnPressed do not raise it.
        GestureEnded?.Invoke();
    }

    /// <summary>Raised when a gesture ends (success or cancel) so UI can clear.</summary>
    public event Action? GestureEnded;
}
