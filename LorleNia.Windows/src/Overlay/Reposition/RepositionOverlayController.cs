/*
 * Opens the reposition overlay: it builds a RepositionSession from the live panel sizes, the
 * stored positions and the linked-build setting, then shows and activates a
 * RepositionOverlayWindow over the game frame. The window reports either finished positions with a
 * mode, or an abort. Each callback drops the controller's reference before calling out, so a later
 * Dismiss does nothing.
 */
using SelroTro.Domain.Positioning;
using SelroTro.Domain.Settings;

namespace LorleNia.Windows.Overlay.Reposition;

public sealed class RepositionOverlayController
{
    private RepositionOverlayWindow? _window;

    public void Show(
        Rect2D gameFrame,
        Rect2D gameFramePhysical,
        IReadOnlyDictionary<PanelId, Size2D> liveSizes,
        PanelPositionStore positionStore,
        OverlaySettingsStore settings,
        Action<IReadOnlyDictionary<PanelId, Point2D>, RepositionMode> onDone,
        Action onAborted)
    {
        // Chip sizes are derived from the live panel sizes and the game frame height.
        var chipSizes = RepositionMath.ComputeChipSizes(liveSizes, gameFrame.Height);
        // Each session starts in SummonersRift mode and uses the game frame's size.
        var session = new RepositionSession(
            positionStore, new Size2D(gameFrame.Width, gameFrame.Height), chipSizes,
            settings.TwoBuildLinked, RepositionMode.SummonersRift);
        _window = new RepositionOverlayWindow(session, gameFrame, gameFramePhysical, settings, (positions, mode) =>
        {
            _window = null;
            onDone(positions, mode);
        }, () =>
        {
            _window = null;
            onAborted();
        });
        // Unlike the non-activating panels, this window is activated after it is shown.
        _window.Show();
        _window.Activate();
    }

    public void Dismiss()
    {
        // Closes any open window without saving positions; it does nothing when no window is open.
        _window?.DismissWithoutSaving();
        _window = null;
    }
}
