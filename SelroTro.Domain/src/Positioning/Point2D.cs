namespace SelroTro.Domain.Positioning;

/// <summary>
/// Immutable 2D point. Pure value type — no Win32 or WinUI dependencies.
/// </summary>
public readonly record struct Point2D(double X, double Y)
{
    /// <summary>
    /// Shared origin value; the record struct is immutable, so sharing it is harmless.
    /// </summary>
    public static readonly Point2D Zero = new(0, 0);
}
