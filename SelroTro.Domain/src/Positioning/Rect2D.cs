namespace SelroTro.Domain.Positioning;

/// <summary>
/// Immutable axis-aligned rectangle. Pure value type — no Win32, WPF, or XAML
/// dependencies. Min/Max are derived from X/Y + Width/Height.
/// </summary>
public readonly record struct Rect2D(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// A zero-size rectangle at the origin, the same shape Intersect returns for no overlap when a
    /// sits there.
    /// </summary>
    public static readonly Rect2D Zero = new(0, 0, 0, 0);

    public double MinX => X;
    public double MinY => Y;
    /// <summary>
    /// Max values are derived, so a negative Width or Height gives Max below Min and Contains then
    /// matches nothing.
    /// </summary>
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
}
