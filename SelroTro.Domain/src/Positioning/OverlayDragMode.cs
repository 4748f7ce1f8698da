using SelroTro.Domain.Builds;

namespace SelroTro.Domain.Positioning;

/// <summary>
/// Drag/persist uses the client's detected <see cref="MetaModeRoute"/>, not the toolbar's
/// preferred mode.
/// </summary>
public static class OverlayDragMode
{
    /// <summary>
    /// The mapping from route to mode lives in the extension method, so both stay in step.
    /// </summary>
    public static RepositionMode FromDetected(MetaModeRoute route) => RepositionModeExtensions.FromRoute(route);
}
