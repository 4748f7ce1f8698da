/*
 * Holds a mutable scale factor that defaults to 1.
 */
namespace LorleNia.Windows.Overlay;

public sealed class OverlayScale
{
    public double Scale { get; set; } = 1d;
}
