/*
 * Maps origins to and from frame fractions and clamps origins inside a frame; Fraction and Origin
 * invert each other for a frame of positive size.
 */
namespace SelroTro.Domain.Positioning;

public static class OverlayGeometry
{
    public static Point2D Fraction(Point2D origin, Rect2D frame)
    {
        // An empty or negative-size frame yields (0,0) instead of dividing by zero.
        if (frame.Width <= 0 || frame.Height <= 0) return Point2D.Zero;
        return new Point2D((origin.X - frame.MinX) / frame.Width, (origin.Y - frame.MinY) / frame.Height);
    }

    public static Point2D Origin(Point2D fraction, Rect2D frame) =>
        new(frame.MinX + fraction.X * frame.Width, frame.MinY + fraction.Y * frame.Height);

    public static Point2D Clamp(Point2D origin, Size2D size, Rect2D frame)
    {
        // Clamps the origin so the panel (size) stays 8px inside the frame.
        var x = Math.Min(Math.Max(origin.X, frame.MinX + 8), Math.Max(frame.MinX + 8, frame.MaxX - size.Width - 8));
        // In a frame 100 tall, a 90-tall panel pushes the upper bound below MinY+8, so the top
        // margin wins.
        var y = Math.Min(Math.Max(origin.Y, frame.MinY + 8), Math.Max(frame.MinY + 8, frame.MaxY - size.Height - 8));
        return new Point2D(x, y);
    }
}
