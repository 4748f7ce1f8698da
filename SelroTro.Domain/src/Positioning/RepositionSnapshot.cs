/*
 * Holds one undo step: each chip's center as a fraction of the game size.
 */
namespace SelroTro.Domain.Positioning;

public sealed class RepositionSnapshot
{
    public IReadOnlyDictionary<PanelId, Point2D> CenterFractions { get; }

    public RepositionSnapshot(IReadOnlyDictionary<PanelId, Point2D> centerFractions)
    {
        CenterFractions = centerFractions;
    }
}
